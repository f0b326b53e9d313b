/*
 * An ordered list of particles that belongs to one implication and passes particle changes up to
 * it. With takeOwnership the constructor sets each particle's Owner to this conjunction; without
 * it each particle keeps its owner. OnRemove passes removal on to each particle, and later calls
 * do nothing. Equality and hashing go item by item in order.
 */
using System.Collections.Generic;
using System.Linq;

namespace BrainBuilder.Common.Data
{
    public class Conjunction
    {
        public Implication Owner;
        private bool _removed;

        private readonly List<Particle> _particles = new List<Particle>();

        public Conjunction(IEnumerable<Particle> particles, bool takeOwnership)
        {
            // Copies the sequence into its own list, so later changes to the source collection do
            // not reach this conjunction.
            _particles.AddRange(particles);

            if (!takeOwnership)
            {
                return;
            }

            foreach (var particle in _particles)
            {
                particle.Owner = this;
            }
        }

        public IEnumerable<Particle> Particles
        {
            get { return _particles; }
        }

        public void OnParticleModified(Particle particle)
        {
            // Owner has to be set, usually by an Implication that takes ownership, or this throws
            // NullReferenceException.
            Owner.OnParticleModified(particle);
        }

        public void OnRemove()
        {
            // Makes a second removal a no-op, so particles are never told twice.
            if (_removed)
            {
                return;
            }

            _removed = true;

            foreach (var particle in _particles)
            {
                particle.OnRemove();
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Checks the exact type, so an instance of a derived class never equals a Conjunction.
            if (obj.GetType() != typeof (Conjunction)) return false;
            return Equals((Conjunction) obj);
        }

        public bool Equals(Conjunction other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // Lists must match in length and in order: [a,b] equals [a,b] but not [b,a] or [a].
            return _particles.Count == other._particles.Count && _particles.Select((p, i) => p.Equals(other._particles[i])).All(b => b);
        }

        public override int GetHashCode()
        {
            // Combines the particles' hashes in order, so equal conjunctions hash alike.
            return _particles.Aggregate(0, (current, p) => (current * 397) ^ p.GetHashCode());
        }
    }
}
