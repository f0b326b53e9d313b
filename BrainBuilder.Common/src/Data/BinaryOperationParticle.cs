/*
 * A node joining two operand particles with an operator kind; its children are left, then right.
 * Its native type is copied from the left operand. Replace rewrites either side in place and calls
 * OnModified for each side it swaps. Structural equality and hashing compare only the operator at
 * this level.
 */
using System;
using System.Collections.Generic;

namespace BrainBuilder.Common.Data
{
    public class BinaryOperationParticle : Particle
    {
        public Particle Left;
        public Particle Right;
        public readonly BinaryOperationKind Operation;

        public BinaryOperationParticle(Particle left, Particle right, BinaryOperationKind operation)
        {
            Left = left;
            Right = right;
            Operation = operation;

            OnPostInitialization();
        }

        public override ParticleKind Kind
        {
            get { return ParticleKind.BinaryOperation; }
        }

        public override Type NativeType
        {
            // Only the left side is consulted; with an int on the left and a float on the right
            // this reports int.
            get { return Left.NativeType; }
        }

        public override bool HasChildren
        {
            get { return true; }
        }

        public override IList<Particle> Children
        {
            // A new array on each call; changing its items does not change Left or Right.
            get { return new[] {Left, Right}; }
        }

        public override T Accept<T>(IParticleVisitor<T> visitor)
        {
            return visitor.Visit(this);
        }

        /// <summary>
        /// Each side is replaced when it matches and searched recursively when it does not.
        /// </summary>
        public override void Replace(Func<Particle, bool> old, Func<Particle, Particle> replacement)
        {
            if (old(Left))
            {
                Left = replacement(Left);
                // The replacement is not searched further, so matches inside the new subtree are
                // left alone.
                OnModified(this);
            }
            else
            {
                Left.Replace(old, replacement);
            }

            if (old(Right))
            {
                Right = replacement(Right);
                OnModified(this);
            }
            else
            {
                Right.Replace(old, replacement);
            }

            // Called once after both sides are handled, even if neither changed.
            PostReplace();
        }

        protected override bool OwnStructureEquals(Particle other)
        {
            // Only the operator kind is compared, so two nodes with the same operator match at
            // this level whatever their operands.
            return Operation == other.AsBinaryOperation.Operation;
        }

        protected override int GetOwnStructureHashCode()
        {
            // Nodes that match here have the same operator and therefore the same hash.
            return Operation.GetHashCode();
        }
    }
}
