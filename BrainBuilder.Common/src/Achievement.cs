/*
 * Keeps a static list of achievements and passes completion changes to one shared store.
 * SetCompleted returns at once while SharedInstance is null. Otherwise it hands the change to the
 * concrete store, then finds the achievement by identifier and clears its cached completion flag.
 */
using System.Linq;

namespace BrainBuilder.Common
{
    public class Achievement
    {
        public readonly string Identifier;
        public readonly string Name;
        public readonly string UrlSuffix;

        /// <summary>
        /// Cached completion state; ResetCompleted sets it back to null after every change made
        /// through the store.
        /// </summary>
        private bool? _completed;

        internal void ResetCompleted()
        {
            _completed = null;
        }
    }

    public abstract class AchievementStore
    {
        protected static AchievementStore SharedInstance;

        public static Achievement[] AllAchievements;

        protected abstract void InternalSetCompleted(string identifier, bool completed);

        public static Achievement AchievementById(string id)
        {
            // Single throws when no achievement, or more than one, has this identifier, so
            // AllAchievements must be filled first.
            return AllAchievements.Single(a => a.Identifier == id);
        }

        public static void SetCompleted(string identifier)
        {
            SetCompleted(identifier, true);
        }

        public static void SetCompleted(string identifier, bool completed)
        {
            if (SharedInstance == null) return;
            SharedInstance.InternalSetCompleted(identifier, completed);
            // Runs after the store call, so the cache is cleared only once the store has been
            // told.
            AchievementById(identifier).ResetCompleted();
        }
    }
}
