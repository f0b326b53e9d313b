/*
 * A leaf particle naming a literal with a type that can be changed, reported as its native type.
 * Renaming through LiteralName calls OnModified. GetAssignmentParticle climbs to the tree's root,
 * goes from there to its conjunction and then its implication, and looks for a predicate at the
 * top of that implication that has this literal on one side.
 */
using System;

namespace BrainBuilder.Common.Data
{
    public class LiteralParticle : Particle
    {
        private string _literalName;
        public Type LiteralType;

        public LiteralParticle(string name, Type type)
        {
            // The name setter calls OnModified while LiteralType is still unset.
            LiteralName = name;
            LiteralType = type;

            OnPostInitialization();
        }

        public override ParticleKind Kind
        {
            get { return ParticleKind.Literal; }
        }

        public string LiteralName
        {
            get { return _literalName; }

            set
            {
                _literalName = value;
                OnModified(this);
            }
        }

        public override Type NativeType
        {
            get { return LiteralType; }
        }

        public override bool HasChildren
        {
            get { return false; }
        }

        public override T Accept<T>(IParticleVisitor<T> visitor)
        {
            return visitor.Visit(this);
        }

        /// <summary>
        /// Returns the first predicate, in conjunction order, whose left or right side matches this
        /// literal structurally; returns null when none does.
        /// </summary>
        public PredicateParticle GetAssignmentParticle()
        {
            // The root's Owner is the conjunction and that conjunction's Owner is the implication;
            // if either link is null, the literal is not attached to a formula and the method
            // returns null.
            if (this.TopmostParent().Owner == null || this.TopmostParent().Owner.Owner == null)
            {
                return null;
            }

            foreach (var particle in this.TopmostParent().Owner.Owner.Particles)
            {
                if (particle.Kind == ParticleKind.Predicate)
                {
                    // Only the predicate's direct sides are compared, so a literal nested deeper
                    // inside a side is not found.
                    if (particle.AsPredicate.Left.StructureEquals(this) || particle.AsPredicate.Right.StructureEquals(this))
                    {
                        return particle.AsPredicate;
                    }
                }
            }

            return null;
        }

        protected override bool OwnStructureEquals(Particle other)
        {
            // Matches by name only; LiteralType is not compared.
            return _literalName.Equals(other.AsLiteral._literalName);
        }

        protected override int GetOwnStructureHashCode()
        {
            return (_literalName != null ? 397 * _literalName.GetHashCode() : 0);
        }
    }
}
