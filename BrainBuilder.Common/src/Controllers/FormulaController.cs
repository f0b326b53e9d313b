/*
 * Holds static event sources for formulas being added, deleted or modified and for particle
 * changes, plus a list of implications and a link to a particle controller. Because the event
 * sources are static, one subscription hears every controller instance, and the sender argument
 * tells which one raised the event.
 */
using System.Collections.Generic;
using BrainBuilder.Common.Data;

namespace BrainBuilder.Common.Controllers
{
    public class FormulaController
    {
        public static readonly EventSource<FormulaController, Implication> FormulaModified = new EventSource<FormulaController, Implication>();
        public static readonly EventSource<FormulaController, Implication> FormulaDeleted = new EventSource<FormulaController, Implication>();
        public static readonly EventSource<FormulaController, Implication> FormulaAdded = new EventSource<FormulaController, Implication>();
        public static readonly EventSource<FormulaController, Particle, Implication> ParticleModified = new EventSource<FormulaController, Particle, Implication>();

        public ParticleController ParticleController;

        private bool _removed;

        private readonly List<Implication> _formulas = new List<Implication>();
        private Particle _lastTestSubparticleSnap;
        private bool _lastTestSubparticleSnapResult;

        /// <summary>
        /// Reached from Implication.OnParticleModified, which passes itself along with the changed
        /// particle, so listeners get this controller, the particle and its implication.
        /// </summary>
        public void OnParticleModified(Particle particle, Implication implication) {
            ParticleModified.Emit(this, particle, implication);
        }
    }
}
