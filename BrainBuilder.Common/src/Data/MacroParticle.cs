/*
 * An abstract base for macro particles that sets Kind to Macro. At this level, two macros match
 * only when they are the same concrete class.
 */
namespace BrainBuilder.Common.Data
{
    public abstract class MacroParticle : Particle
    {
        protected MacroParticle()
        {
        }

        public override ParticleKind Kind
        {
            get { return ParticleKind.Macro; }
        }

        protected override bool OwnStructureEquals(Particle other)
        {
            return GetType() == other.GetType();
        }
    }
}
