/*
 * Caches, per materialization scope, the slot set found for each particle, the predicate particle
 * built for each value definition and the implication list built for each brain data. Push opens a
 * scope here and in MaterializerCache, and Pop closes one in both. While no scope is open, the Add
 * methods store nothing. Entries stay in the shared dictionaries until the outermost scope is
 * popped, and then all three are cleared, so inner scopes see what outer ones cached. Callers
 * check a Has method before the matching Get.
 */
using System.Collections.Generic;

using BrainBuilder.Common;
using BrainBuilder.Common.Data;
using BrainBuilder.Common.Storage;
using BrainBuilder.Unity.Model;

namespace BrainBuilder.Unity.Storage {
    public static class UnityMaterializerCache {
        /// <summary>
        /// Lookups here use the keys' own equality, while the per-scope sets below compare by
        /// identity.
        /// </summary>
        private static readonly Dictionary<Particle, HashSet<SlotReference>> CachedSlots = new Dictionary<Particle, HashSet<SlotReference>>();
        private static readonly Dictionary<ValueDefinition, PredicateParticle> CachedDefinitions = new Dictionary<ValueDefinition, PredicateParticle>();
        private static readonly Dictionary<BrainData, List<Implication>> CachedBrainDatas = new Dictionary<BrainData, List<Implication>>();

        /// <summary>
        /// One set per open scope records which keys that scope added; the stack depth is the
        /// nesting depth.
        /// </summary>
        private static readonly Stack<HashSet<Particle>> ParticleStack = new Stack<HashSet<Particle>>();
        private static readonly Stack<HashSet<ValueDefinition>> ValueDefinitionStack = new Stack<HashSet<ValueDefinition>>();
        private static readonly Stack<HashSet<BrainData>> BrainDataStack = new Stack<HashSet<BrainData>>();

        public static void Push() {
            ParticleStack.Push(new HashSet<Particle>(new IdentityComparer<Particle>()));
            ValueDefinitionStack.Push(new HashSet<ValueDefinition>(new IdentityComparer<ValueDefinition>()));
            BrainDataStack.Push(new HashSet<BrainData>(new IdentityComparer<BrainData>()));
            MaterializerCache.Push();
        }

        public static void Pop() {
            ParticleStack.Pop();
            ValueDefinitionStack.Pop();
            BrainDataStack.Pop();
            MaterializerCache.Pop();
            // For example, Push, Push, AddCachedSlots, Pop leaves the entry in place at depth 1;
            // the next Pop reaches depth 0 and empties every cache.
            if (Count() == 0) {
                CachedSlots.Clear();
                CachedDefinitions.Clear();
                CachedBrainDatas.Clear();
            }
        }

        public static int Count() {
            return ValueDefinitionStack.Count;
        }

        public static bool HasCachedSlots(Particle p) {
            return CachedSlots.ContainsKey(p);
        }

        public static HashSet<SlotReference> GetCachedSlots(Particle p) {
            // Throws KeyNotFoundException when nothing is cached for the key, hence the Has check
            // first.
            return CachedSlots[p];
        }

        public static void AddCachedSlots(Particle p, HashSet<SlotReference> slots) {
            if (Count() == 0) return;
            // The first value stored for a key wins; later adds for the same key, even from inner
            // scopes, are ignored.
            if (!CachedSlots.ContainsKey(p)) {
                ParticleStack.Peek().Add(p);
                CachedSlots[p] = slots;
            }
        }

        public static bool HasCachedDefinition(ValueDefinition p) {
            return CachedDefinitions.ContainsKey(p);
        }

        public static PredicateParticle GetCachedDefinition(ValueDefinition p) {
            return CachedDefinitions[p];
        }

        public static void AddCachedDefinition(ValueDefinition p, PredicateParticle def) {
            if (Count() == 0) return;
            if (!CachedDefinitions.ContainsKey(p)) {
                ValueDefinitionStack.Peek().Add(p);
                CachedDefinitions[p] = def;
            }
        }

        public static bool HasCachedBrainData(BrainData bd) {
            return CachedBrainDatas.ContainsKey(bd);
        }

        public static List<Implication> GetCachedBrainData(BrainData bd) {
            return CachedBrainDatas[bd];
        }
        
        public static void AddCachedBrainData(BrainData bd, List<Implication> impls) {
            if (Count() == 0) return;
            if (!CachedBrainDatas.ContainsKey(bd)) {
                BrainDataStack.Peek().Add(bd);
                CachedBrainDatas[bd] = impls;
            }
        }
    }
}
