/*
 * Extends the shared particle visitor with one Visit overload per Unity-side macro particle, each
 * returning T.
 */
using BrainBuilder.Common.Data;
using BrainBuilder.Unity.Macros;

namespace BrainBuilder.Unity.Interfaces
{
public interface IUnityParticleVisitor<T> : IParticleVisitor<T>
{
    T Visit(EventMacroParticle p);

    T Visit(ExternalSlotMacroParticle p);

    T Visit(PrefabMacroParticle p);

    T Visit(SlotMacroParticle p);

    T Visit(UnknownReferenceParticle p);

    T Visit(ValueDefinitionMacroParticle p);
}

}
