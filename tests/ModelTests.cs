/*
 * Tests the rule editor's particle model directly: text flattening with precedence and
 * placeholders, layout sizes, structural equality and replacement, literal renaming, finding
 * definitions, notifications, storage, member and type serializers, deep copies, the
 * literal-definition visitor and the type-constraint visitor. Each test instance builds a fresh
 * Player asset and registers it through EditingTests.Editing, so slot, block and value macros
 * resolve against it. Small helpers build particles, and EveryKind supplies one particle of each
 * kind, which the flattening, storage and copy tests all reuse. Owned puts conjunctions into an
 * Implication with a FormulaController owner, and the definition and assignment lookups search
 * within that rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrainBuilder.Common;
using BrainBuilder.Common.Controllers;
using BrainBuilder.Common.Data;
using BrainBuilder.Common.Storage;
using BrainBuilder.Common.Visitors;
using BrainBuilder.Unity;
using BrainBuilder.Unity.Macros;
using BrainBuilder.Unity.Model;
using BrainBuilder.Unity.Storage;
using UnityEngine;
using Xunit;
using Rect = BrainBuilder.Common.Data.Rect;

namespace Tests
{
    /// <summary>
    /// The generic method Pick&lt;T&gt; gives the serializer tests a generic method and a method
    /// type parameter.
    /// </summary>
    public class Gen
    {
        public T Pick<T>(T a, int b) => a;
    }

    /// <summary>
    /// The rule editor's model: particles, their layout, storage, notifications and visitors, through
    /// the Unity edition as UnityIntegration.Init joins it.
    /// </summary>
    public class ModelTests
    {
        /// <summary>
        /// A field initializer, so every test gets its own asset before the constructor registers
        /// it.
        /// </summary>
        private readonly BrainData _player = BrainTests.Player();

        public ModelTests()
        {
            EditingTests.Editing(_player);
        }

        private static LiteralParticle Lit(string name, Type type = null) => new LiteralParticle(name, type ?? typeof(int));
        private static Particle Int(int value) => new IntegerConstantParticle(value);
        private static Particle Op(Particle l, BinaryOperationKind op, Particle r) => new BinaryOperationParticle(l, r, op);
        /// <summary>
        /// A null parameter list means a property looked up by name; otherwise it is the method
        /// with those parameter types. The first argument is the receiver of an instance member, as
        /// in "s.Length".
        /// </summary>
        private static Particle Call(Type type, string name, Type[] parameters, params Particle[] args) =>
            new NativeFunctionParticle(parameters == null ? (System.Reflection.MemberInfo)type.GetProperty(name) : type.GetMethod(name, parameters), args);
        private static Particle This => new ConstantParticle("this", typeof(GameObject));
        private static Particle Log(Particle p) => Call(typeof(Debug), "Log", new[] { typeof(object) }, p);

        private Particle Slot(string name) => new SlotMacroParticle(_player, _player.SlotWithName(name));

        private static Implication Owned(params Particle[][] conjunctions) =>
            new Implication(conjunctions.Select(c => new Conjunction(c, true)), true) { Owner = new FormulaController() };

        /// <summary>
        /// Index 9, the OnJointBreak event with its "force" argument, is picked out by the
        /// literal-definition test.
        /// </summary>
        private Particle[] EveryKind() => new[]
        {
            new AssignmentParticle(Lit("x"), Int(1)),
            Op(new FloatConstantParticle(1.5f), BinaryOperationKind.Modulo, Int(2)),
            new NegationParticle(new ConstantParticle("true", typeof(bool))),
            new NullTestParticle(Lit("o", typeof(object))),
            new PredicateParticle(Lit("x"), Int(3), PredicateKind.GreaterThanEqualTo),
            Log(new StringConstantParticle("hi")),
            new UnaryMinusParticle(Int(4)),
            new DefaultStructConstructorParticle(typeof(Vector3)),
            new DowncastParticle(This, new TypeParticle(typeof(GameObject))),
            new EventMacroParticle(UnityGameEvent.AllEvents.Single(e => e.Name == "OnJointBreak"), new Particle[] { Lit("force", typeof(float)) }),
            new ExternalSlotMacroParticle(_player, _player.SlotWithName("hits"), This),
            new PrefabMacroParticle(_player, _player.PrefabWithName("Shout (%1)"), new[] { Lit("x") }),
            Slot("speed"),
            new UnknownReferenceParticle(ReferenceKind.Method, new[] { Int(5) }),
            new ValueDefinitionMacroParticle(_player, _player.ValueDefinitionWithName("Twice (%1)"), new[] { Slot("hits") }),
        };

        [Fact]
        public void EveryParticleKindFlattensToItsText()
        {
            // String constants are shown quoted, literals and slots by bare name, external slots
            // as "this's hits", and custom blocks with their arguments put into the placeholder.
            Assert.Equal(new[]
            {
                "Set x to 1", "1.5 modulo 2", "Not true", "o is null", "x >= 3", "Log(\"hi\")", "-4", "new Vector3", "Cast this to GameObject",
                "OnJointBreak(force)", "this's hits", "Shout (x)", "speed", "Unknown method(5)", "Twice (hits)"
            }, EveryKind().Select(p => p.FlattenedString()));

            var a = Lit("a"); var b = Lit("b"); var c = Lit("c");
            // Parentheses appear only where needed: a lower-precedence child of a
            // higher-precedence parent, the right side of a subtraction, modulo under
            // multiplication, and a binary operand of unary minus.
            Assert.Equal("(a + b) * c", Op(Op(a, BinaryOperationKind.Addition, b), BinaryOperationKind.Multiplication, c).FlattenedString());
            Assert.Equal("a * b - c", Op(Op(Lit("a"), BinaryOperationKind.Multiplication, Lit("b")), BinaryOperationKind.Subtraction, Lit("c")).FlattenedString());
            Assert.Equal("-(a + b)", new UnaryMinusParticle(Op(Lit("a"), BinaryOperationKind.Addition, Lit("b"))).FlattenedString());
            Assert.Equal("a - (b - c)", Op(Lit("a"), BinaryOperationKind.Subtraction, Op(Lit("b"), BinaryOperationKind.Subtraction, Lit("c"))).FlattenedString());
            Assert.Equal("a * (b modulo c)", Op(Lit("a"), BinaryOperationKind.Multiplication, Op(Lit("b"), BinaryOperationKind.Modulo, Lit("c"))).FlattenedString());
            // The indexer property Item flattens as "list[0]", methods with a receiver as
            // "s.Replace(a,b)", constructors as "new Vector3(1,2,3)", and a TypeParticle argument
            // to GetComponent as "<Brain>".
            Assert.Equal("list[0]", Call(typeof(List<int>), "Item", null, Lit("list", typeof(List<int>)), Int(0)).FlattenedString());
            Assert.Equal("s.Replace(a,b)", Call(typeof(string), "Replace", new[] { typeof(string), typeof(string) }, Lit("s", typeof(string)), Lit("a", typeof(string)), Lit("b", typeof(string))).FlattenedString());
            Assert.Equal("s.Length", Call(typeof(string), "Length", null, Lit("s", typeof(string))).FlattenedString());
            Assert.Equal("new Vector3(1,2,3)", new NativeFunctionParticle(typeof(Vector3).GetConstructor(new[] { typeof(float), typeof(float), typeof(float) }), new[] { Int(1), Int(2), Int(3) }).FlattenedString());
            Assert.Equal("this.GetComponent<Brain>", new NativeFunctionParticle(typeof(GameObject).GetMethod("GetComponent"), new[] { This, new TypeParticle(typeof(Brain)) }).FlattenedString());
            // "%%" stands for a literal percent sign and %1 and %2 take the arguments' text,
            // giving "100% sure of 1 and 2!".
            var sure = new Prefab { Name = "100%% sure of %1 and %2!", ArgTypes = new[] { typeof(int), typeof(int) } };
            Assert.Equal("100% sure of 1 and 2!", new PrefabMacroParticle(_player, sure, new[] { Int(1), Int(2) }).FlattenedString());
            // A name with no placeholders keeps its single percent signs as written.
            Assert.Equal("Boost 50% or 60%", new PrefabMacroParticle(_player, new Prefab { Name = "Boost 50% or 60%", ArgTypes = new Type[0] }, new Particle[0]).FlattenedString());
        }

        [Fact]
        public void LayoutMeasuresWithTheLayoutManagerAndPadsTheRoot()
        {
            var x = Lit("x");
            var five = Int(5);
            var set = new AssignmentParticle(x, five);
            // Width of one character: 12 × 0.65 = 7.8.
            const float Character = 12 * 0.65f;
            // "Set x to 5" has 10 characters, so 10 × 7.8 + 26 = 104, which is 13 of padding on
            // each side of the root.
            Assert.Equal(10 * Character + 26, set.Rect.Size.Width, 3);
            Assert.Equal(32, set.Rect.Size.Height);
            // The literal "x" is one character wide (7.8). It starts after the padding and "Set "
            // (13 + 31.2 = 44.2), and the 5 starts after "Set x to " (13 + 70.2 = 83.2).
            Assert.Equal((Character, 13 + 4 * Character, 13 + 9 * Character), (x.Rect.Size.Width, x.Rect.Origin.X, five.Rect.Origin.X));
        }

        [Fact]
        public void ParticlesCompareByStructureReplaceAndTraverse()
        {
            Particle Sum() => Op(Lit("x"), BinaryOperationKind.Addition, Int(1));
            var sum = Sum();
            Assert.True(sum.StructureEquals(Sum()));
            Assert.Equal(Sum().GetStructureHashCode(), sum.GetStructureHashCode());
            Assert.False(sum.StructureEquals(Op(Lit("x"), BinaryOperationKind.Subtraction, Int(1))));
            Assert.False(sum.StructureEquals(Op(Lit("y"), BinaryOperationKind.Addition, Int(1))));
            var moved = Sum();
            moved.Rect.Origin.X = 40;
            // Moving a child's rect leaves StructureEquals true but makes Equals false, while an
            // unmoved fresh copy is Equals too.
            Assert.True(moved.StructureEquals(sum) && !moved.Equals(sum) && Sum().Equals(sum));
            var minus = new UnaryMinusParticle(Sum());
            var movedMinus = new UnaryMinusParticle(Sum());
            movedMinus.Operand.Rect.Origin.X = 40;
            // The structure hash also ignores the layout of a nested operand.
            Assert.True(minus.StructureEquals(movedMinus) && minus.GetStructureHashCode() == movedMinus.GetStructureHashCode());
            Implication Rule() => new Implication(new[] { new Conjunction(new[] { Sum() }, false) }, false);
            // Implications and conjunctions built alike are found in hash sets, so their equality
            // and hash follow their contents.
            Assert.Contains(Rule(), new HashSet<Implication> { Rule() });
            Assert.Contains(Rule().Conjunctions.Single(), new HashSet<Conjunction>(Rule().Conjunctions));

            var both = new PredicateParticle(Lit("x"), Op(Lit("x"), BinaryOperationKind.Addition, Lit("x")), PredicateKind.Equality);
            // Each of the three literals matches and is swapped for its own new literal "y".
            both.Replace(p => p.Kind == ParticleKind.Literal, p => Lit("y"));
            Assert.Equal("y is y + y", both.FlattenedString());

            var twelve = Int(12);
            sum.Replace(sum.Children[1], twelve);
            // The replacement gets the sum as its parent, and the text becomes "x + 12".
            Assert.Equal(("x + 12", sum), (sum.FlattenedString(), twelve.Parent));
            // The layout is measured again for the new text: 6 characters give 6 × 7.8 + 26 =
            // 72.8.
            Assert.Equal(6 * 12 * 0.65f + 26, sum.Rect.Size.Width, 3);
            // Preorder visits a parent before its left and then its right child.
            Assert.Equal(new[] { "x + 12", "x", "12" }, sum.PreorderTraversal().Select(p => p.FlattenedString()));
        }

        [Fact]
        public void LiteralsAreRenamedAndFindTheirAssignment()
        {
            var x = Lit("x");
            var definition = new PredicateParticle(x, Int(5), PredicateKind.Equality);
            var used = Lit("x");
            var rule = Owned(new Particle[] { definition }, new[] { Log(used) });
            // The used "x" is in another conjunction of the same rule, and it finds the equality
            // predicate that introduces x. A literal outside any rule finds nothing.
            Assert.Same(definition, used.GetAssignmentParticle());
            Assert.Null(Lit("x").GetAssignmentParticle());

            // Renaming the defining literal also renames its use in the rule.
            rule.RenameLiteral(x, "y");
            Assert.Equal(("y", "y"), (x.LiteralName, used.LiteralName));
        }

        [Fact]
        public void CustomBlockDefinitionsAndCustomValueDefinitionsAreFound()
        {
            var shout = _player.PrefabWithName("Shout (%1)");
            var first = new PrefabMacroParticle(_player, shout, new[] { Lit("x") });
            var second = new PrefabMacroParticle(_player, shout, new[] { Lit("x") });
            Owned(new Particle[] { first }, new Particle[] { second });
            var single = new PrefabMacroParticle(_player, shout, new[] { Lit("x") });
            Owned(new Particle[] { single });
            // Only the first use in a rule with two conjunctions is the definition; the later use,
            // and a block in a one-conjunction rule, are not.
            Assert.Equal((true, false, false), (first.IsDefinition(), second.IsDefinition(), single.IsDefinition()));

            var twice = _player.ValueDefinitionWithName("Twice (%1)");
            // The lookup finds the value's defining rule in the player's rules, whose left side
            // refers to the same ValueDefinition object.
            var definition = new ValueDefinitionMacroParticle(_player, twice, new[] { Slot("hits") }).GetDefinitionParticle();
            Assert.Equal("Twice (x) is x * 2", definition.FlattenedString());
            Assert.Same(twice, ((ValueDefinitionMacroParticle)definition.Left).Definition);
        }

        private class Receiver
        {
            public readonly List<string> Heard = new List<string>();
            public void Hear(object sender, string what) => Heard.Add(what);
        }

        [Fact]
        public void NotificationCenterDeliversToRegisteredReceiversOnce()
        {
            var source = new EventSource<object, string>();
            var other = new EventSource<object, string>();
            var sender = new object();
            var receiver = new Receiver();
            // The second identical registration adds no second delivery.
            NotificationCenter.Register(source, sender, receiver.Hear);
            NotificationCenter.Register(source, sender, receiver.Hear);
            source.Emit(sender, "one");
            other.Emit(sender, "other source");
            source.Emit(new object(), "other sender");
            // Unregistering is by receiver object, the target of the registered Hear delegate. The
            // later emit and the ones from another source or sender are not heard, leaving only
            // "one".
            NotificationCenter.UnregisterReceiver(receiver);
            source.Emit(sender, "after");
            Assert.Equal(new[] { "one" }, receiver.Heard);
        }

        [Fact]
        public void ChangedCustomBlocksAndSlotsReachTheParticlesThatShowThem()
        {
            var greet = new Prefab { Name = "Greet (%1)", ArgTypes = new[] { typeof(object) } };
            var block = new PrefabMacroParticle(_player, greet, new Particle[] { Lit("object", typeof(object)) });
            var said = Lit("object", typeof(object));
            var slot = Slot("speed");
            Owned(new Particle[] { block }, new[] { Log(said), slot });

            // Adding an argument type gives the block a new argument literal named after the type,
            // "int".
            greet.ArgTypes = new[] { typeof(object), typeof(int) };
            Assert.Equal(new[] { "object", "int" }, block.Arguments.Select(a => a.FlattenedString()));
            greet.SetArgName(0, "who");
            // Renaming argument 0 also renames the same-named literal used elsewhere in the rule.
            Assert.Equal(("who", "who"), (block.Arguments[0].FlattenedString(), said.LiteralName));
            greet.ArgTypes = new[] { typeof(object) };
            Assert.Equal("Greet (who)", block.FlattenedString());

            _player.SlotWithName("speed").Name = "velocity";
            Assert.Equal("velocity", slot.FlattenedString());
            // The slot's text and layout follow the new name: 8 characters give 8 × 7.8 + 26 =
            // 88.4.
            Assert.Equal(8 * 12 * 0.65f + 26, slot.Rect.Size.Width, 3);
        }

        [Fact]
        public void EveryParticleKindSurvivesStorage()
        {
            foreach (var particle in EveryKind())
            {
                // A non-zero origin shows that the rect position is stored along with the
                // structure.
                particle.Rect.Origin.X = 7;
                var stored = EditingTests.Materialize(_player, particle);
                Assert.True(particle.StructureEquals(stored), particle.FlattenedString());
                Assert.Equal(7, stored.Rect.Origin.X);
            }
        }

        [Fact]
        public void MembersAndTypesSurviveTheirSerializers()
        {
            var members = new System.Reflection.MemberInfo[]
            {
                typeof(Vector3).GetField("x"), typeof(UnityEngine.Object).GetProperty("name"), typeof(List<int>).GetProperty("Item"),
                typeof(string).GetMethod("Replace", new[] { typeof(string), typeof(string) }), typeof(Vector3).GetConstructor(new[] { typeof(float), typeof(float), typeof(float) }),
                typeof(GameObject).GetMethod("GetComponent"), typeof(Gen).GetMethod("Pick")
            };
            // Each member is read back through its declaring type and must be the same member,
            // including an indexer, a constructor and a generic method.
            foreach (var member in members)
                Assert.Equal(member, MemberSerializer.Deserialize(member.DeclaringType, MemberSerializer.Serialize(member)));

            // Types include the method type parameter of Pick and the open type parameters of
            // List<> and HashSet<>.
            foreach (var type in new[] { typeof(Vector3), typeof(Brain), typeof(Gen).GetMethod("Pick").GetGenericArguments()[0], typeof(List<>).GetGenericArguments()[0], typeof(HashSet<>).GetGenericArguments()[0] })
                Assert.Equal(type, TypeSerializer.Deserialize(TypeSerializer.Serialize(type)));
        }

        [Fact]
        public void DeepCopiesAreEqualInStructureAndIndependent()
        {
            foreach (var particle in EveryKind())
            {
                var copy = particle.Accept(DeepCopyParticleVisitor.Create());
                // The copy matches the original in structure but is a different object, and each
                // direct child differs from the original's.
                Assert.True(copy.StructureEquals(particle) && copy != particle, particle.FlattenedString());
                Assert.True(!copy.HasChildren || copy.Children.Zip(particle.Children, (a, b) => a != b).All(d => d));
            }
            var x = Lit("x");
            var copied = new NegationParticle(new NullTestParticle(x)).Accept(DeepCopyParticleVisitor.Create());
            // Renaming the copied literal leaves the original's name as it was.
            copied.PreorderTraversal().OfType<LiteralParticle>().Single().LiteralName = "y";
            Assert.Equal("x", x.LiteralName);
        }

        [Fact]
        public void LiteralDefinitionsAreTheLiteralsARuleIntroduces()
        {
            // The visitor returns the literals a particle introduces, skipping those in the known
            // set.
            IEnumerable<string> Defined(Particle p, params LiteralParticle[] known) =>
                p.Accept(LiteralDefinitionVisitor.Create(new HashSet<LiteralParticle>(known))).Select(l => l.LiteralName);
            var x = Lit("x");
            Assert.Equal(new[] { "x" }, Defined(new PredicateParticle(x, Op(Slot("hits"), BinaryOperationKind.Multiplication, Int(2)), PredicateKind.Equality)));
            var y = Lit("y");
            // With y known, the unknown x on the right side of the equality is still the one
            // introduced.
            Assert.Equal(new[] { "x" }, Defined(new PredicateParticle(y, Lit("x"), PredicateKind.Equality), y));
            Assert.Equal(new[] { "list" }, Defined(Call(typeof(List<int>), "Item", null, Lit("list", typeof(List<int>)), Int(0))));
            Assert.Equal(new[] { "force" }, Defined(EveryKind()[9]));

            var block = new PrefabMacroParticle(_player, _player.PrefabWithName("Shout (%1)"), new[] { Lit("message") });
            var used = new PrefabMacroParticle(_player, _player.PrefabWithName("Shout (%1)"), new[] { Lit("message") });
            Owned(new Particle[] { block }, new Particle[] { used });
            // The definition's argument introduces "message"; the later use of the block
            // introduces nothing.
            Assert.Equal(new[] { "message" }, Defined(block));
            Assert.Empty(Defined(used));
        }

        /// <summary>
        /// The caller's side of type inference: records each constraint by the particles' text.
        /// </summary>
        private class Recorded : ITypeConstraintCollection
        {
            private readonly Dictionary<TypeReference, string> _names = new Dictionary<TypeReference, string>(new IdentityComparer<TypeReference>());
            public readonly List<string> Constraints = new List<string>();
            private int _variables;

            public TypeReference MakeUniqueTypeVariable() => Named("T" + ++_variables);
            public TypeReference ReferenceForParticle(Particle particle) => Named(particle.FlattenedString());
            public void AddConstraint(TypeReference left, TypeConstraintKind constraint, TypeReference right) =>
                Constraints.Add($"{Name(left)} {(constraint == TypeConstraintKind.Equal ? "=" : "<=")} {Name(right)}");
            public void RegisterOperator(Particle particle) => Constraints.Add("operator " + particle.FlattenedString());
            public void EnterScope() => Constraints.Add("{");
            public void ExitScope() => Constraints.Add("}");

            private TypeReference Named(string name)
            {
                var reference = new TypeReference(typeof(object));
                _names[reference] = name;
                return reference;
            }

            /// <summary>
            /// References the visitor makes itself, such as known types, fall back to their
            /// ToString, for example "Boolean" or "Int32".
            /// </summary>
            private string Name(TypeReference reference) => _names.TryGetValue(reference, out var name) ? name : reference.ToString();
        }

        [Fact]
        public void TypeConstraintsGoToTheCallersCollection()
        {
            var recorded = new Recorded();
            var rule = new PredicateParticle(Slot("speed"), Op(new ValueDefinitionMacroParticle(_player, _player.ValueDefinitionWithName("Twice (%1)"), new[] { Slot("hits") }), BinaryOperationKind.Addition, Int(1)), PredicateKind.GreaterThan);
            // The visitor runs between Push and Pop of the materializer cache.
            UnityMaterializerCache.Push();
            rule.Accept(TypeConstraintVisitor.Create(recorded, new Dictionary<Particle, Particle>()));
            UnityMaterializerCache.Pop();
            // The custom value's defining rule is visited inside braces with its own variable T2.
            // After the braces, the call's argument hits is tied to the parameter x and the macro
            // is tied to its definition.
            Assert.Equal(new[]
            {
                "speed > Twice (hits) + 1 = Boolean", "speed <= T1", "Twice (hits) + 1 <= T1", "speed <= Single", "operator Twice (hits) + 1",
                "{", "Twice (x) is x * 2 = Boolean", "Twice (x) <= T2", "x * 2 <= T2", "operator x * 2", "2 = Int32", "}",
                "hits <= x", "Twice (hits) <= Twice (x)", "hits <= Int32", "1 = Int32"
            }, recorded.Constraints);
        }
    }
}
