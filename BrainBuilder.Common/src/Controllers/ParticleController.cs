/*
 * Holds a private particle list and a static event source for particle deletions that every
 * instance shares.
 */
using System.Collections.Generic;
using BrainBuilder.Common.Data;

namespace BrainBuilder.Common.Controllers
{
    public class ParticleController
    {
        public static readonly EventSource<ParticleController, Particle> ParticleDeleted = new EventSource<ParticleController, Particle>();

        private readonly List<Particle> _particles;
    }
}
