/*
 * Extends the shared deep copy to the six Unity macro particle kinds; each Visit builds a new
 * particle of the same kind and hands original and copy to PostDeepCopy.
 */
using BrainBuilder.Common;
using BrainBuilder.Common.Data;
using BrainBuilder.Common.Visitors;
using BrainBuilder.Unity.Interfaces;
using BrainBuilder.Unity.Macros;
using BrainBuilder.Unity.Storage;

namespace BrainBuilder.Unity.Visitors {
    public class UnityDeepCopyParticleVisitor : DeepCopyParticleVisitor, IUnityParticleVisitor<Particle> {
        /// <summary>
        /// Outside code gets instances through the factory that Init installs.
        /// </summary>
        protected UnityDeepCopyParticleVisitor() {}

        internal static void Init() {
            DeepCopyParticleVisitor.CurrentFactory = () => new UnityDeepCopyParticleVisitor();
        }

        public Particle Visit(EventMacroParticle p) {
            // Arguments are copied through CopyArguments, while the event and the other referenced
            // objects (brain data, slot, prefab, definition) are passed to the copy as they are,
            // so original and copy share them.
            return PostDeepCopy(p, new EventMacroParticle(p.Event, CopyArguments(p.Arguments)));
        }

        public Particle Visit(ExternalSlotMacroParticle p) {
            // The operand is a child particle, so it is copied by recursing with this visitor.
            return PostDeepCopy(p, new ExternalSlotMacroParticle(p.BrainData, p.Slot, p.Operand.Accept(this)));
        }

        public Particle Visit(PrefabMacroParticle p) {
            return PostDeepCopy(p, new PrefabMacroParticle(p.BrainData, p.Prefab, CopyArguments(p.Arguments)));
        }

        public Particle Visit(SlotMacroParticle p) {
            return PostDeepCopy(p, new SlotMacroParticle(p.BrainData, p.Slot));
        }

        public Particle Visit(UnknownReferenceParticle p) {
            return PostDeepCopy(p, new UnknownReferenceParticle(p.ReferenceKind, CopyArguments(p.Arguments)));
        }

        public Particle Visit(ValueDefinitionMacroParticle p) {
            return PostDeepCopy(p, new ValueDefinitionMacroParticle(p.BrainData, p.Definition, CopyArguments(p.Arguments)));
        }
    }
}
