/*
 * An ordered list of conjunctions that belongs to a formula controller. It reports particle
 * changes upward with itself attached. Particles flattens all conjunctions into one sequence,
 * which RenameLiteral searches through every nested particle. OnRemove passes removal on to each
 * conjunction once. Equality and hashing compare conjunctions in order.
 */
using System.Collections.Generic;
using System.Linq;
using BrainBuilder.Common.Controllers;

namespace BrainBuilder.Common.Data
{
    public class Implication
    {
        public FormulaController Owner;
        private bool _removed;

        private readonly List<Conjunction> _conjunctions = new List<Conjunction>();

        public Implication(IEnumerable<Conjunction> conjunctions, bool takeOwnership)
        {
            // Copies the sequence, so later changes to the caller's collection do not reach this
            // implication.
            _conjunctions.AddRange(conjunctions);

            if (!takeOwnership)
            {
                return;
            }

            foreach (var conj in _conjunctions)
            {
                conj.Owner = this;
            }
        }

        public IEnumerable<Particle> Particles
        {
            // Evaluated lazily in conjunction order, so it reflects the list as it stands when
            // enumerated.
            get { return _conjunctions.SelectMany(conj => conj.Particles); }
        }

        public IEnumerable<Conjunction> Conjunctions
        {
            get { return _conjunctions; }
        }

        public void OnParticleModified(Particle particle)
        {
            // Owner must already be set, or this throws NullReferenceException.
            Owner.OnParticleModified(particle, this);
        }

        /// <summary>
        /// Gives the new name to every literal in this implication whose name matches lit's current
        /// name, including lit itself when it is part of this tree. Each renamed literal calls
        /// OnModified.
        /// </summary>
        public void RenameLiteral(LiteralParticle lit, string name)
        {
            // Saved before the loop because lit may be renamed inside it, after which its name
            // would no longer match the others still waiting.
            var oldName = lit.LiteralName;

            // The filter checks each literal just before it is renamed, so renaming the earlier
            // ones does not upset the search.
            foreach (var l in Particles
                .SelectMany(p => p.PreorderTraversal())
                .OfType<LiteralParticle>()
                .Where(l => l.LiteralName == oldName))
            {
                l.LiteralName = name;
            }
        }

        public void OnRemove()
        {
            if (_removed)
            {
                return;
            }

            // Set before the loop, so a second call returns at once and conjunctions are never
            // told twice.
            _removed = true;

            foreach (var conj in _conjunctions)
            {
                conj.OnRemove();
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Checks the exact type, so a derived class never compares equal.
            if (obj.GetType() != typeof (Implication)) return false;
            return Equals((Implication) obj);
        }

        public bool Equals(Implication other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // Conjunction lists must match in length and in order, each pair equal by
            // Conjunction.Equals.
            return _conjunctions.Count == other._conjunctions.Count && _conjunctions.Select((p, i) => p.Equals(other._conjunctions[i])).All(b => b);
        }

        public override int GetHashCode()
        {
            // Combines the conjunctions' hashes in order, so equal implications hash alike.
            return _conjunctions.Aggregate(0, (current, c) => (current * 397) ^ c.GetHashCode());
        }
    }
}
