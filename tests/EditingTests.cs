/*
 * Exercises the editing calls a Brain makes on its BrainData assets: building the slot table,
 * adding, removing and renaming slots, custom blocks and custom values, finding where they are
 * used, and reading stored rules back. Each test builds assets through BrainTests.Player or Other
 * and passes them to Editing, which registers them with a Host and puts them on a Brain component.
 * Tests then change the assets and call RefreshSlotValues or a rename hook before checking the
 * table. Rules are stored as JSON strings made by Rule and read back through Materializer with a
 * MaterializerContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrainBuilder.Common;
using BrainBuilder.Common.Data;
using BrainBuilder.Common.Storage;
using BrainBuilder.Common.Visitors;
using BrainBuilder.Unity;
using BrainBuilder.Unity.Macros;
using BrainBuilder.Unity.Model;
using BrainBuilder.Unity.Storage;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The calls the rule editor makes on a Brain and its BrainData assets.
    /// </summary>
    public class EditingTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so UnityIntegration.Init runs before each
        /// one.
        /// </summary>
        public EditingTests()
        {
            UnityIntegration.Init();
        }

        /// <summary>
        /// A Brain as the editor holds it: on a GameObject, with its BrainDatas in the repository.
        /// </summary>
        internal static Brain Editing(params BrainData[] brainDatas)
        {
            // The Host is built only for what its constructor does; the instance is dropped. Later
            // asserts show the repository then lists these assets in the order given and holds the
            // same array as brain.BrainDatas.
            new Host(brainDatas);
            var brain = new GameObject("Editor").AddComponent<Brain>();
            brain.BrainDatas = brainDatas;
            // The slot table (SlotNameMap, SlotOwners) and the typed value arrays are read only
            // after this call, and tests call it again whenever BrainDatas or an asset's rules
            // change.
            brain.RefreshSlotValues();
            return brain;
        }

        /// <summary>
        /// Each argument array becomes one conjunction, and each particle is written by a fresh
        /// ParticleSerializerVisitor, so the result is a JSON array of arrays. This is the string
        /// form kept in BrainData.Implications.
        /// </summary>
        internal static string Rule(params Particle[][] conjunctions) =>
            JsonConvert.SerializeObject(conjunctions.Select(c => c.Select(p => p.Accept(ParticleSerializerVisitor.Create()))));

        /// <summary>
        /// Round-trips one particle: it is stored as a one-conjunction rule and read back against
        /// the given asset. Single throws unless exactly one particle comes back.
        /// </summary>
        internal static Particle Materialize(BrainData context, Particle particle) =>
            Materializer<MaterializerContext>.Materialize(Rule(new[] { particle }), new MaterializerContext(context)).Particles.Single();

        /// <summary>
        /// One entry per table position, pairing SlotNameMap[i] with SlotOwners[i] as "owner asset
        /// name/slot name", for example "Player/hits".
        /// </summary>
        private static string[] Table(Brain brain) => brain.SlotNameMap.Select((n, i) => brain.SlotOwners[i].Name + "/" + n).ToArray();

        /// <summary>
        /// A second asset whose custom block "Boost" and custom value "Ally" read its slot "ally".
        /// </summary>
        internal static BrainData Other()
        {
            // Slot 0 "ally" is read by both rules, and "unused" is read by neither.
            var other = ScriptableObject.CreateInstance<BrainData>();
            other.name = "Other";
            other.GameObjectSlots = new[] { new GameObjectSlot { Name = "ally" }, new GameObjectSlot { Name = "unused" } };
            other.ParticlePrefabs = new[] { new Prefab { Name = "Boost", ArgTypes = new Type[0] } };
            other.ValueDefinitions = new[] { new ValueDefinition { Name = "Ally", ArgTypes = new Type[0] } };
            // Implications are set after the slot, prefab and value arrays because the particles
            // refer to other.GameObjectSlots[0], ParticlePrefabs[0] and ValueDefinitions[0]. The
            // first rule has Boost as its first conjunction and a null test on ally as its second.
            // The second rule says Ally equals ally.
            other.Implications = new[]
            {
                Rule(new[] { Boost(other) }, new Particle[] { new NullTestParticle(new SlotMacroParticle(other, other.GameObjectSlots[0])) }),
                Rule(new Particle[] { new PredicateParticle(Ally(other), new SlotMacroParticle(other, other.GameObjectSlots[0]), PredicateKind.Equality) })
            };
            // A later test expects a Brain that holds this asset to report a LastModified close to
            // the current UTC time.
            other.Touch();
            return other;
        }

        /// <summary>
        /// No arguments are passed, matching the empty ArgTypes set in Other; the same holds for
        /// Ally below.
        /// </summary>
        private static Particle Boost(BrainData other) => new PrefabMacroParticle(other, other.ParticlePrefabs[0], new Particle[0]);

        private static Particle Ally(BrainData other) => new ValueDefinitionMacroParticle(other, other.ValueDefinitions[0], new Particle[0]);

        [Fact]
        public void SlotTableFollowsAddRemoveAndRename()
        {
            var player = BrainTests.Player();
            var brain = Editing(player);
            // The table is sorted by slot name, not by asset order: the asset stores speed, hits,
            // alive, label, target.
            Assert.Equal(new[] { "Player/alive", "Player/hits", "Player/label", "Player/speed", "Player/target" }, Table(brain));
            // Each typed array is indexed by table position, so the asset's defaults land at alive
            // 0, hits 1, label 2 and speed 3.
            Assert.Equal((true, 0, "hero", 1.5f), (brain.SlotBooleanValues[0], brain.SlotInt32Values[1], brain.SlotStringValues[2], brain.SlotSingleValues[3]));
            // Speed gets a non-default value so the rename below can show that values move with
            // their slots when the table is sorted again.
            brain.SlotSingleValues[brain.IndexOfSlot(player, "speed")] = 9;

            var removed = new List<GameObjectSlot>();
            NotificationCenter.Register(BrainData.DidRemoveGameObjectSlot, player, (bd, s) => removed.Add(s));
            // "hits" is already taken, so the new slot is named "hits 2". It sorts straight after
            // "hits", at index 2.
            var spare = brain.AddSlot(player, "hits");
            Assert.Equal("hits 2", spare.Name);
            Assert.Equal("Player/hits 2", Table(brain)[2]);
            // The removal is announced on DidRemoveGameObjectSlot with the owning asset as sender,
            // which is the only registration the list receives.
            brain.RemoveSlot(spare);
            Assert.Equal(new[] { spare }, removed);

            var label = player.SlotWithName("label");
            label.Name = "zlabel";
            // The slot's Name is changed first and the old name is passed in. The table is then
            // sorted again, so "zlabel" moves to the end with its value "hero", and speed's 9
            // follows it from index 3 to 2.
            brain.DidRenameSlot(player, label, "label");
            Assert.Equal(new[] { "Player/alive", "Player/hits", "Player/speed", "Player/target", "Player/zlabel" }, Table(brain));
            Assert.Equal(("hero", 9f), (brain.SlotStringValues[4], brain.SlotSingleValues[brain.IndexOfSlot(player, "speed")]));
            label.Name = "blabel";
            // This hook gets the same arguments, but the entry stays at index 4 even though
            // "blabel" would sort before "hits", and its value stays with it.
            brain.OnSlotRename(player, label, "zlabel");
            Assert.Equal(("Player/blabel", "hero"), (Table(brain)[4], brain.SlotStringValues[4]));
        }

        [Fact]
        public void SlotsReachedThroughAnotherAssetsCustomItemsJoinTheTableWhileUsed()
        {
            var player = BrainTests.Player();
            var other = Other();
            // On-start condition: the first Unity game event, with no arguments.
            var onStart = new Particle[] { new EventMacroParticle(UnityGameEvent.AllEvents[0], new Particle[0]) };
            var rules = player.Implications;
            // Two rules are added: on start do Boost, and on start test Ally for null. Each one
            // reaches the other asset's slot "ally" through that asset's rules.
            player.Implications = rules.Concat(new[] { Rule(onStart, new[] { Boost(other) }), Rule(onStart, new Particle[] { new NullTestParticle(Ally(other)) }) }).ToArray();
            var brain = Editing(player, other);
            // Both assets are in the repository, but the Brain holds only the player asset, so
            // "Other/ally" can join the table only through the custom items the player uses. It
            // sorts first because "Other" comes before "Player".
            brain.BrainDatas = new[] { player };
            brain.RefreshSlotValues();
            Assert.Equal("Other/ally", Table(brain)[0]);
            // The stored Boost reference, read back as a formula, points to the registered Other
            // asset itself.
            Assert.Same(other, ((PrefabMacroParticle)player.Formulas.ElementAt(rules.Length).Conjunctions.Last().Particles.Single()).BrainData);

            // Drops the Boost rule (index rules.Length) and keeps the Ally rule, so ally is still
            // reached through the custom value alone.
            player.Implications = rules.Concat(player.Implications.Skip(rules.Length + 1)).ToArray();
            brain.RefreshSlotValues();
            Assert.Equal("Other/ally", Table(brain)[0]);
            player.Implications = rules;
            brain.RefreshSlotValues();
            // With both added rules gone, only the player's five own slots remain.
            Assert.Equal(5, Table(brain).Length);
        }

        [Fact]
        public void PrimitiveValuesMaterializeFromJsonOrDefault()
        {
            // Each value is JSON text read into the given type, and Unity structs come from
            // objects keyed by their field names.
            Assert.Equal(true, PrimitiveValue.Materialize(typeof(bool), "true"));
            Assert.Equal("hero", PrimitiveValue.Materialize(typeof(string), "\"hero\""));
            Assert.Equal(1.5f, PrimitiveValue.Materialize(typeof(float), "1.5"));
            Assert.Equal(7, PrimitiveValue.Materialize(typeof(int), "7"));
            Assert.Equal(new Vector2(1, 2), PrimitiveValue.Materialize(typeof(Vector2), "{\"x\":1,\"y\":2}"));
            Assert.Equal(new Vector3(1, 2, 3), PrimitiveValue.Materialize(typeof(Vector3), "{\"x\":1,\"y\":2,\"z\":3}"));
            Assert.Equal(new Vector4(1, 2, 3, 4), PrimitiveValue.Materialize(typeof(Vector4), "{\"x\":1,\"y\":2,\"z\":3,\"w\":4}"));
            Assert.Equal(new UnityEngine.Rect(1, 2, 3, 4), PrimitiveValue.Materialize(typeof(UnityEngine.Rect), "{\"x\":1,\"y\":2,\"width\":3,\"height\":4}"));
            Assert.Equal(new Color(0.5f, 1, 0, 1), PrimitiveValue.Materialize(typeof(Color), "{\"r\":0.5,\"g\":1,\"b\":0,\"a\":1}"));
            // An empty string reads as an empty string, a null reads as the type's default, and
            // GameObject yields null even for "{}".
            Assert.Equal(string.Empty, PrimitiveValue.Materialize(typeof(string), ""));
            Assert.Equal(default(Color), PrimitiveValue.Materialize(typeof(Color), null));
            Assert.Null(PrimitiveValue.Materialize(typeof(GameObject), "{}"));
        }

        [Fact]
        public void CustomItemsGetUniqueNamesAndAreFoundWhereUsed()
        {
            var player = BrainTests.Player();
            var brain = Editing(player);
            var heat = brain.AddSlot(player, "heat");
            // Heat is used only through an external slot on "this", which still counts as
            // instantiated and keeps heat through the cleanup below.
            player.Implications = player.Implications.Concat(new[] { Rule(new Particle[] { new NullTestParticle(new ExternalSlotMacroParticle(player, heat, new ConstantParticle("this", typeof(GameObject)))) }) }).ToArray();
            var jump = brain.AddParticlePrefab(player, "Jump", 2);
            // A placeholder "%n" is added for each argument. A repeated name gets " 2" before the
            // placeholders, not after them.
            Assert.Equal(("Jump (%1,%2)", "Jump 2 (%1,%2)"), (jump.Name, brain.AddParticlePrefab(player, "Jump", 2).Name));
            var gap = brain.AddValueDefinition(player, "Gap", 1);
            Assert.Equal("Gap (%1)", gap.Name);

            Assert.True(brain.IsPrefabInstantiated(player.PrefabWithName("Shout (%1)")));
            // The predicate limits which assets are searched, so Shout's only use is inside the
            // player's own rules.
            Assert.False(brain.IsPrefabInstantiated(player.PrefabWithName("Shout (%1)"), bd => bd != player));
            Assert.False(brain.IsPrefabInstantiated(jump));
            Assert.True(brain.IsSlotInstantiated(player.SlotWithName("target")));
            Assert.False(brain.IsSlotInstantiated(brain.AddSlot(player, "spare")));
            Assert.True(brain.IsSlotInstantiated(heat));
            Assert.True(brain.IsValueDefinitionInstantiated(player.ValueDefinitionWithName("Hurt (%1)")));
            Assert.False(brain.IsValueDefinitionInstantiated(gap));
            // True only if the predicate holds for every particle in the brain's rules: there are
            // no downcasts, but there is at least one event macro.
            Assert.True(brain.AllParticles(p => p.Kind != ParticleKind.Downcast));
            Assert.False(brain.AllParticles(p => !(p is EventMacroParticle)));

            var removed = new List<object>();
            NotificationCenter.Register(BrainData.DidRemovePrefab, player, (bd, p) => removed.Add(p));
            NotificationCenter.Register(BrainData.DidRemoveValueDefinition, player, (bd, d) => removed.Add(d));
            brain.RemovePrefab(jump);
            brain.RemoveValueDefinition(gap);
            // The notifications arrive in the order of the remove calls, each with the removed
            // item.
            Assert.Equal(new object[] { jump, gap }, removed);

            // Afterwards the unused "spare" slot and the second "Jump 2" block are gone. The lists
            // below are the remaining items in their stored order.
            brain.RemoveUnusedBrainDataItems();
            Assert.Equal(new[] { "speed", "hits", "alive", "label", "target", "heat" }, player.GameObjectSlots.Select(s => s.Name));
            Assert.Equal(new[] { "Shout (%1)", "Fast", "Echo (%1)" }, player.ParticlePrefabs.Select(p => p.Name));
            Assert.Equal(new[] { "Twice (%1)", "Hurt (%1)" }, player.ValueDefinitions.Select(d => d.Name));
        }

        [Fact]
        public void BrainDataLooksUpItsItemsAndTheRepositoryItsAssets()
        {
            var player = BrainTests.Player();
            // With only the player asset, LastModified is the asset's stored time.
            Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0), Editing(player).LastModified);
            var other = Other();
            var brain = Editing(player, other);
            Assert.InRange(brain.LastModified, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
            Assert.Equal(player.Implications.Length, player.Formulas.Count());
            // These indexes are positions in the asset's own arrays (hits 1, Echo 2, Hurt 1), not
            // in the Brain's sorted table.
            Assert.Equal((1, 2, 1), (player.IndexOfSlot(player.SlotWithName("hits")), player.IndexOfPrefab(player.PrefabWithName("Echo (%1)")), player.IndexOfValueDefinition(player.ValueDefinitionWithName("Hurt (%1)"))));
            Assert.Null(player.SlotWithName("nope"));

            // The repository lists assets in the order Editing received them, and ByIndex and
            // IndexOf use that same order.
            Assert.Equal(new[] { "Player", "Other" }, BrainDataRepository.Names);
            Assert.Same(other, BrainDataRepository.ByName("Other"));
            Assert.Same(player, BrainDataRepository.ByIndex(0));
            Assert.Equal(1, BrainDataRepository.IndexOf(other));
            Assert.Same(brain.BrainDatas, BrainDataRepository.Instance.BrainDatas);
        }

        [Fact]
        public void UnknownReferencesBecomeUnknownReferenceParticles()
        {
            var player = BrainTests.Player();
            Editing(player);
            // Five references to the player asset are stored: two slot references, an external
            // slot, a custom block and a custom value with one argument.
            var stored = JsonConvert.SerializeObject(new[] { new[] {
                new SlotMacroParticle(player, player.SlotWithName("hits")),
                new SlotMacroParticle(player, player.SlotWithName("hits")),
                new ExternalSlotMacroParticle(player, player.SlotWithName("hits"), new ConstantParticle("this", typeof(GameObject))),
                (Particle)new PrefabMacroParticle(player, player.PrefabWithName("Fast"), new Particle[0]),
                new ValueDefinitionMacroParticle(player, player.ValueDefinitionWithName("Twice (%1)"), new Particle[] { new IntegerConstantParticle(1) }) }
                .Select(p => p.Accept(ParticleSerializerVisitor.Create())).ToArray() });
            // Renames the slot, block and value in the stored text so none of them resolve.
            stored = stored.Replace("\"hits\"", "\"nope\"").Replace("\"Fast\"", "\"Slow\"").Replace("Twice (%1)", "Thrice (%1)");
            var first = stored.IndexOf("\"Player\"");
            // Only the first "Player" is replaced, so the first particle names an unknown asset
            // while the others name the player with an unknown item.
            stored = stored.Substring(0, first) + "\"Nobody\"" + stored.Substring(first + "\"Player\"".Length);

            // Cast throws if any particle is not an UnknownReferenceParticle, so this checks that
            // every one failed to resolve.
            var particles = Materializer<MaterializerContext>.Materialize(stored, new MaterializerContext(player)).Particles.Cast<UnknownReferenceParticle>();
            Assert.Equal(new[] { ReferenceKind.Slot, ReferenceKind.Slot, ReferenceKind.Slot, ReferenceKind.Prefab, ReferenceKind.ValueDefinition }, particles.Select(p => p.ReferenceKind).ToArray());
            // The unknown custom value keeps its argument, and flattens as "Unknown custom
            // value(1)".
            Assert.Equal("Unknown custom value(1)", particles.Last().FlattenedString());
        }
    }
}
