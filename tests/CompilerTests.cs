/*
 * Compiles formula trees with SynoTor's Frontend and runs them against a Subject, checking
 * constraints, connectives, quantifiers, terms, assignments, actions and the EventQueue. Each Run
 * wraps formulas in a Problem, compiles them into a new type and invokes the method with a
 * RuntimeInfo from Ticks and a Subject standing for constant S. Effects show in Subject.Calls and
 * its fields, and timed work waits in RuntimeInfo.EventQueue until a test calls Advance. Parallel
 * runs are disabled for the whole assembly: BrainTests swaps the process-wide Console.Out and the
 * UnityEngine stub keeps one static object list, so simultaneous tests would mix them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SynoTor.Common;
using SynoTor.Common.Data;
using SynoTor.Compiler;
using SynoTor.Unity;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Its == compares Cents, so two separately made Money(5) count as identical under
    /// IdentityEquality.
    /// </summary>
    public class Money
    {
        public readonly int Cents;
        public Money(int cents) { Cents = cents; }
        public static Money operator +(Money a, Money b) => new Money(a.Cents + b.Cents);
        /// <summary>
        /// ReferenceEquals handles the null cases without calling == again: two nulls are equal,
        /// one null is not.
        /// </summary>
        public static bool operator ==(Money a, Money b) => ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && !ReferenceEquals(b, null) && a.Cents == b.Cents);
        public static bool operator !=(Money a, Money b) => !(a == b);
        public override bool Equals(object o) => o is Money m && m.Cents == Cents;
        public override int GetHashCode() => Cents;
    }

    public struct Pair
    {
        public int A, B;
    }

    public class Subject
    {
        public int Count;
        public float Speed;
        public object Any;
        public Money Wallet;
        /// <summary>
        /// Starts as A = 1, B = 2; the Count rule reads B as 2.
        /// </summary>
        public Pair Pair = new Pair { A = 1, B = 2 };
        public int[] Items = { 10, 20, 30 };
        /// <summary>
        /// float elements let an int value be written and read back as 7f.
        /// </summary>
        public float[] Weights = { 0f, 0f };
        /// <summary>
        /// object elements receive boxed values.
        /// </summary>
        public object[] Bag = new object[2];
        public readonly List<string> Calls = new List<string>();
        public int Value { get; set; }

        /// <summary>
        /// Records its argument and returns true, so it can act as a premise and reveal when and in
        /// what order premises are evaluated.
        /// </summary>
        public bool Mark(string s) { Calls.Add(s); return true; }
        public void Act(string s) { Calls.Add(s); }
        public void Move(float by) { Calls.Add("move " + by); }
        public void Keep(object o) { Calls.Add("keep " + o); }
        public int Twice(int x) => 2 * x;
        public static int Sum(int a, int b) => a + b;

        /// <summary>
        /// Adds s0, s1, ... and yields after each; with n = 2 it finishes on the third MoveNext.
        /// </summary>
        public IEnumerator Steps(string s, int n)
        {
            for (var i = 0; i < n; i++)
            {
                Calls.Add(s + i);
                yield return null;
            }
        }
    }

    public class Evaluator : IConstantEvaluator
    {
        /// <summary>
        /// Every constant evaluates to 42; the cast through object succeeds only when T is int.
        /// </summary>
        public T ObjectForConstant<T>(Constant constant) => (T)(object)42;
    }

    public class Sets : Dictionary<SynoTor.Common.Data.Set, IEnumerable>, IEnvironment
    {
        /// <summary>
        /// The set is a dictionary key; a set never added throws, and members are cast to T.
        /// </summary>
        public IEnumerable<T> ObjectsInSet<T>(SynoTor.Common.Data.Set set) => this[set].Cast<T>();
    }

    /// <summary>
    /// Being a Component, each instance joins the stub's list of made objects, where
    /// UnityEnvironment is expected to find it.
    /// </summary>
    public class Flagged : UnityEngine.Component
    {
        public bool Flag;
    }

    public class CompilerTests
    {
        internal static readonly Constant S = new Constant("s", typeof(Subject));
        internal static readonly ITermNode Self = new ConstantTermNode(S);
        /// <summary>
        /// The first index counts quantifiers outward and the second picks a variable within one:
        /// (0, 0) is the innermost quantifier's first variable, the timepoint under Rule.
        /// </summary>
        internal static readonly ITermNode Now = new VariableTermNode(0, 0);
        static readonly VariableInfo Timepoint = new VariableInfo(VariableTypeKind.Timepoint, typeof(float), null);

        internal static ITermNode Int(int v) => new IntegerConstantTermNode(v);
        internal static ITermNode Float(float v) => new FloatConstantTermNode(v);
        internal static ITermNode Str(string v) => new StringConstantTermNode(v);
        internal static MemberInfo M(string name) => typeof(Subject).GetMember(name)[0];
        internal static ITermNode Fn(MemberInfo m, params ITermNode[] args) => new FunctionApplicationTermNode(m, args);
        internal static ITermNode Get(string name) => Fn(M(name), Self);
        /// <summary>
        /// Equality with true makes Mark's side effect run whenever the formula is evaluated.
        /// </summary>
        internal static IFormulaNode Mark(string s) => new ConstraintFormulaNode(ConstraintKind.Equality, Fn(M("Mark"), Self, Str(s)), new BooleanConstantTermNode(true));
        internal static IFormulaNode Act(ITermNode at, string s) => new AtomicActionOccurrenceFormulaNode(at, Fn(M("Act"), Self, Str(s)));
        internal static IFormulaNode Assign(ITermNode at, string member, ITermNode value) => new AssignmentFormulaNode(at, M(member), new[] { Self }, value);
        internal static IFormulaNode And(IFormulaNode a, IFormulaNode b) => new BinaryConnectiveFormulaNode(BinaryConnectiveKind.Conjunction, a, b);
        internal static IFormulaNode Then(IFormulaNode a, IFormulaNode b) => new BinaryConnectiveFormulaNode(BinaryConnectiveKind.Implication, a, b);
        internal static ITermNode Plus(ITermNode a, ITermNode b) => new BinaryOperationTermNode(BinaryOperationKind.Addition, a, b);

        /// <summary>
        /// A rule as the converter makes it: a universal quantifier whose variable 0 is "now".
        /// </summary>
        internal static IFormulaNode Rule(IFormulaNode body, params VariableInfo[] more) =>
            new QuantifierFormulaNode(QuantifierKind.Universal, body, new[] { Timepoint }.Concat(more).ToArray());

        /// <summary>
        /// CurrentTick is set to the previous tick, then the current one; tests expect a time t
        /// with last &lt; t &lt;= current to count as now: at3 fires under Ticks(2.5, 3) but not
        /// under Ticks(3, 3.5).
        /// </summary>
        internal static RuntimeInfo Ticks(float last, float current, Constant[] constants = null, IConstantEvaluator evaluator = null, SynoTor.Common.Data.Set[] sets = null, IEnvironment environment = null)
        {
            var ri = new RuntimeInfo(constants ?? new Constant[0], evaluator, sets ?? new SynoTor.Common.Data.Set[0], environment ?? new UnityEnvironment());
            ri.CurrentTick = last;
            ri.CurrentTick = current;
            return ri;
        }

        internal static bool Run(Problem problem, RuntimeInfo ri, Subject subject, bool abort = true)
        {
            // A new Guid gives every compiled type its own name, since each call builds one.
            var frontend = new Frontend("Test" + Guid.NewGuid().ToString("N"), typeof(object), abort);
            var method = frontend.AddMethod(problem, "Check", new[] { S });
            var type = frontend.CreateType();
            // The compiled method takes the RuntimeInfo, then one value per constant passed to
            // AddMethod, here the Subject for S.
            return (bool)type.GetMethod(method.Name).Invoke(Activator.CreateInstance(type), new object[] { ri, subject });
        }

        internal static bool Run(Subject subject, params IFormulaNode[] formulas) =>
            Run(new Problem(new Constant[0], new SynoTor.Common.Data.Set[0], formulas), Ticks(0, 1), subject);

        static bool Holds(ConstraintKind kind, ITermNode left, ITermNode right) =>
            Run(new Subject(), new ConstraintFormulaNode(kind, left, right));

        [Fact]
        public void ConstraintsCompareNumbersOfBothKinds()
        {
            // Each pair mixes int and float terms, and the expected results are float comparisons:
            // Int(4) against Float(3.5f) is 4 > 3.5.
            var pairs = new[] { (Int(2), Int(3), 2f, 3f), (Float(3.5f), Float(3.5f), 3.5f, 3.5f), (Int(4), Float(3.5f), 4f, 3.5f), (Float(2f), Int(2), 2f, 2f) };
            foreach (var (left, right, l, r) in pairs)
            {
                Assert.Equal(l == r, Holds(ConstraintKind.Equality, left, right));
                Assert.Equal(l != r, Holds(ConstraintKind.Inequality, left, right));
                Assert.Equal(l < r, Holds(ConstraintKind.LessThan, left, right));
                Assert.Equal(l > r, Holds(ConstraintKind.GreaterThan, left, right));
                Assert.Equal(l <= r, Holds(ConstraintKind.LessThanEqual, left, right));
                Assert.Equal(l >= r, Holds(ConstraintKind.GreaterThanEqual, left, right));
            }
            Assert.True(Holds(ConstraintKind.IdentityEquality, Int(7), Int(7)));
        }

        [Fact]
        public void EqualityOnReferencesUsesEqualsAndIdentityUsesTheOperator()
        {
            var money = typeof(Money).GetConstructor(new[] { typeof(int) });
            // Concat returns a new string, so this holds only if Equality compares contents.
            Assert.True(Holds(ConstraintKind.Equality, Str("ab"), Fn(typeof(string).GetMethod("Concat", new[] { typeof(string), typeof(string) }), Str("a"), Str("b"))));
            // Identity goes through Money's == operator, so separate Money(5) objects are
            // identical while 5 and 6 are not.
            Assert.True(Holds(ConstraintKind.IdentityEquality, Fn(money, Int(5)), Fn(money, Int(5))));
            Assert.False(Holds(ConstraintKind.IdentityEquality, Fn(money, Int(5)), Fn(money, Int(6))));
            // Wallet starts null, and null is identical to null.
            Assert.True(Holds(ConstraintKind.IdentityEquality, Get("Wallet"), new NullConstantTermNode()));
            Assert.False(Holds(ConstraintKind.IdentityEquality, Get("Any"), Str("x")));
        }

        [Fact]
        public void ConjunctionAndDisjunctionSkipTheRightSideWhenTheLeftDecides()
        {
            var subject = new Subject();
            var falsum = new ContradictionFormulaNode();
            // The left side decides each result, so neither Mark runs and Calls stays empty.
            Assert.False(Run(subject, And(falsum, Mark("and"))));
            Assert.True(Run(subject, new BinaryConnectiveFormulaNode(BinaryConnectiveKind.Disjunction, new TautologyFormulaNode(), Mark("or"))));
            Assert.Empty(subject.Calls);
            // The left Mark holds and the disjunction's left is false, so both Marks run, left
            // then right.
            Assert.True(Run(subject, And(Mark("left"), new BinaryConnectiveFormulaNode(BinaryConnectiveKind.Disjunction, falsum, Mark("right")))));
            Assert.Equal(new[] { "left", "right" }, subject.Calls);
        }

        [Fact]
        public void EquivalenceAndNegation()
        {
            var subject = new Subject();
            IFormulaNode Iff(IFormulaNode a, IFormulaNode b) => new BinaryConnectiveFormulaNode(BinaryConnectiveKind.Equivalence, a, b);
            IFormulaNode Not(IFormulaNode a) => new UnaryConnectiveFormulaNode(UnaryConnectiveKind.Negation, a);
            // false <=> not true holds, true <=> false does not, and Not(Mark) is false because
            // Mark returns true, though Mark still runs.
            Assert.True(Run(subject, Iff(new ContradictionFormulaNode(), Not(new TautologyFormulaNode()))));
            Assert.False(Run(subject, Iff(new TautologyFormulaNode(), new ContradictionFormulaNode())));
            Assert.False(Run(subject, Not(Mark("x"))));
        }

        [Fact]
        public void ImplicationRunsHeadsAfterEveryPremiseAndOnlyWhenThePremiseHeld()
        {
            var subject = new Subject();
            Run(subject,
                Rule(Then(Mark("premise1"), Act(Now, "head1"))),
                Rule(Then(new ContradictionFormulaNode(), Act(Now, "never"))),
                Rule(Then(Mark("premise2"), Act(Now, "head2"))));
            // Both premises run first, in formula order, then the heads; the contradiction's head
            // never runs.
            Assert.Equal(new[] { "premise1", "premise2", "head1", "head2" }, subject.Calls);
        }

        [Fact]
        public void NestedImplicationRunsItsInnermostHead()
        {
            var subject = new Subject();
            // a and b both hold, so the innermost head c runs after them.
            Run(subject, Rule(Then(Mark("a"), Then(Mark("b"), Act(Now, "c")))));
            Assert.Equal(new[] { "a", "b", "c" }, subject.Calls);
        }

        [Fact]
        public void UniversalRuleTestsNowAndBindsALocalVariable()
        {
            var subject = new Subject { Count = 4 };
            // An int variable with no set; the second rule's quantifier holds the timepoint and x,
            // so x is (0, 1).
            var x = new VariableInfo(VariableTypeKind.MSILType, typeof(int), null);
            var varX = new VariableTermNode(0, 1);
            // The equality is expected to bind x to Count + 1 = 5, and the assignment writes 5 * 2
            // = 10 to Value.
            var problem = new Problem(new Constant[0], new SynoTor.Common.Data.Set[0],
                Rule(Then(new ConstraintFormulaNode(ConstraintKind.Equality, Now, Float(3f)), Act(Now, "at3"))),
                Rule(And(new ConstraintFormulaNode(ConstraintKind.Equality, varX, Plus(Get("Count"), Int(1))),
                         Assign(Now, "Value", new BinaryOperationTermNode(BinaryOperationKind.Multiplication, varX, Int(2)))), x));
            Assert.True(Run(problem, Ticks(2.5f, 3f), subject));
            Assert.Equal(10, subject.Value);
            // Ticks(3, 3.5) no longer covers time 3, so at3 is not repeated.
            Run(problem, Ticks(3f, 3.5f), subject);
            Assert.Equal(new[] { "at3" }, subject.Calls);
        }

        [Fact]
        public void SetVariablesRangeOverTheEnvironment()
        {
            var set = new SynoTor.Common.Data.Set();
            // Two Flagged components, flags true and false, made through the stub's GameObject.
            var flags = new[] { true, false }.Select(f => { var c = new UnityEngine.GameObject("flagged").AddComponent<Flagged>(); c.Flag = f; return c; }).ToArray();
            var y = new VariableInfo(VariableTypeKind.MSILType, typeof(Flagged), set);
            IFormulaNode Over(QuantifierKind kind) => new QuantifierFormulaNode(kind,
                new ConstraintFormulaNode(ConstraintKind.Equality, Fn(typeof(Flagged).GetField("Flag"), new VariableTermNode(0, 0)), new BooleanConstantTermNode(true)), new[] { y });
            // No environment is passed, so Ticks falls back to UnityEnvironment, which must yield
            // the Flagged components made above.
            bool Check(QuantifierKind kind) => Run(new Problem(new Constant[0], new[] { set }, Over(kind)), Ticks(0, 1, sets: new[] { set }), new Subject());

            // One false flag breaks the universal while one true flag satisfies the existential;
            // each flag change then flips the verdict.
            Assert.False(Check(QuantifierKind.Universal));
            Assert.True(Check(QuantifierKind.Existential));
            flags[1].Flag = true;
            Assert.True(Check(QuantifierKind.Universal));
            flags[0].Flag = flags[1].Flag = false;
            Assert.False(Check(QuantifierKind.Existential));
        }

        [Fact]
        public void SetVariablesAreComparedInBareConstraintsAndWrittenThrough()
        {
            var xs = new SynoTor.Common.Data.Set();
            var ys = new SynoTor.Common.Data.Set();
            var subjects = new[] { new Subject { Count = 1 }, new Subject { Count = 2 } };
            var env = new Sets { [xs] = new[] { 2, 4, 6 }, [ys] = new[] { 5, 9, 13 } };
            var x = new VariableInfo(VariableTypeKind.MSILType, typeof(int), xs);
            var y = new VariableInfo(VariableTypeKind.MSILType, typeof(int), ys);
            var varY = new VariableTermNode(0, 0);
            bool Check(QuantifierKind kind, IFormulaNode body, params VariableInfo[] vars) =>
                Run(new Problem(new Constant[0], new[] { xs, ys }, new QuantifierFormulaNode(kind, body, vars)), Ticks(0, 1, sets: new[] { xs, ys }, environment: env), new Subject());
            // 5 and 9 are below 10 but 13 is not; no member equals 4; 9 is present.
            Assert.False(Check(QuantifierKind.Universal, new ConstraintFormulaNode(ConstraintKind.LessThan, varY, Int(10)), y));
            Assert.False(Check(QuantifierKind.Existential, new ConstraintFormulaNode(ConstraintKind.Equality, varY, Int(4)), y));
            Assert.True(Check(QuantifierKind.Existential, new ConstraintFormulaNode(ConstraintKind.Equality, varY, Int(9)), y));
            // With vars (x, y), (0, 0) is x and (0, 1) is y, so this asks x < y for every pair; x
            // = 6 with y = 5 fails.
            Assert.False(Check(QuantifierKind.Universal, new ConstraintFormulaNode(ConstraintKind.LessThan, varY, new VariableTermNode(0, 1)), x, y));

            // A loop left early still disposes its enumerator.
            var disposed = 0;
            IEnumerable<int> Tracked() { try { yield return 5; yield return 13; } finally { disposed++; } }
            env[ys] = Tracked();
            // The universal stops at 13 and the existential at 5, neither finishing the loop, so
            // only disposal runs the finally block: 2 in all.
            Assert.False(Check(QuantifierKind.Universal, new ConstraintFormulaNode(ConstraintKind.LessThan, varY, Int(10)), y));
            Assert.True(Check(QuantifierKind.Existential, new ConstraintFormulaNode(ConstraintKind.Equality, varY, Int(5)), y));
            Assert.Equal(2, disposed);

            env[ys] = subjects;
            var each = new VariableInfo(VariableTypeKind.MSILType, typeof(Subject), ys);
            var item = new VariableTermNode(0, 1);
            var ri = Ticks(0, 1, sets: new[] { ys }, environment: env);
            // For each Subject in ys, Count gains 100 now and Value is set to Count one tick
            // later; both write to the item, not to the s argument.
            Run(new Problem(new Constant[0], new[] { ys }, Rule(And(
                new AssignmentFormulaNode(Now, M("Count"), new[] { item }, Plus(Fn(M("Count"), item), Int(100))),
                new AssignmentFormulaNode(Plus(Now, Float(1f)), M("Value"), new[] { item }, Fn(M("Count"), item))), each)), ri, new Subject());
            Assert.Equal(new[] { 101, 102 }, subjects.Select(s => s.Count));
            // Advance(2) reaches the queued time 1 + 1 = 2.
            ri.EventQueue.Advance(2f);
            Assert.Equal(new[] { 101, 102 }, subjects.Select(s => s.Value));
        }

        [Fact]
        public void TermsEvaluateOperatorsMembersAndConstants()
        {
            var subject = new Subject { Count = 3, Value = 9, Wallet = new Money(5) };
            var k = new Constant("k", typeof(int));
            var money = typeof(Money).GetConstructor(new[] { typeof(int) });
            ITermNode Op(BinaryOperationKind kind, ITermNode a, ITermNode b) => new BinaryOperationTermNode(kind, a, b);
            var problem = new Problem(new[] { k }, new SynoTor.Common.Data.Set[0],
                // (7 % 4) * 2.5 - (10 / 4 + -(-1)) = 7.5 - 3 = 4.5
                Rule(Assign(Now, "Speed", Op(BinaryOperationKind.Subtraction, Op(BinaryOperationKind.Multiplication, Op(BinaryOperationKind.Modulo, Int(7), Int(4)), Float(2.5f)),
                    Plus(Op(BinaryOperationKind.Division, Int(10), Int(4)), new UnaryOperationTermNode(UnaryOperationKind.NumericNegation, Int(-1)))))),
                // Twice(Count) + Sum(Items[2], k) + Pair.B = 6 + 72 + 2
                Rule(Assign(Now, "Count", Plus(Plus(Fn(M("Twice"), Self, Get("Count")), Fn(M("Sum"), new ArrayAccessTermNode(Get("Items"), Int(2)), new ConstantTermNode(k))),
                    Fn(typeof(Pair).GetField("B"), Get("Pair"))))),
                Rule(Assign(Now, "Wallet", Plus(Get("Wallet"), Fn(money, Int(7))))),
                Rule(Assign(Now, "Value", Fn(typeof(Pair).GetField("A"), new DefaultStructConstructorTermNode(typeof(Pair))))),
                Rule(Assign(Now, "Any", new CastTermNode(Fn(typeof(Type).GetProperty("Name"), new TypeTermNode(typeof(Subject))), typeof(string)))),
                Rule(Then(new ConstraintFormulaNode(ConstraintKind.Equality, new UnaryOperationTermNode(UnaryOperationKind.BooleanNegation, new BooleanConstantTermNode(false)), new BooleanConstantTermNode(true)),
                    Act(Now, "not"))));

            // k is 42 from Evaluator; Wallet becomes 5 + 7 = 12 through Money's + operator; Value
            // reads A of default(Pair), 0, not Subject.Pair's 1; Any gets Type.Name "Subject"; not
            // false equals true, so "not" runs.
            Assert.True(Run(problem, Ticks(0, 1, new[] { k }, new Evaluator()), subject));
            Assert.Equal(4.5f, subject.Speed);
            Assert.Equal(80, subject.Count);
            Assert.Equal(12, subject.Wallet.Cents);
            Assert.Equal(0, subject.Value);
            Assert.Equal("Subject", subject.Any);
            Assert.Equal(new[] { "not" }, subject.Calls);
        }

        [Fact]
        public void AssignmentsHappenNowAtAConstantTimeAndThroughTheQueue()
        {
            // Now + 1, which is 2 under Ticks(0, 1).
            var later = Plus(Now, Float(1f));
            var problem = new Problem(new Constant[0], new SynoTor.Common.Data.Set[0],
                Rule(Assign(Now, "Count", Int(1))),
                Rule(Assign(Float(2f), "Value", Int(2))),
                Rule(new ArrayAssignmentFormulaNode(Now, Get("Items"), Int(0), Int(5))),
                Rule(Assign(later, "Speed", Int(3))),
                Rule(Assign(later, "Value", Int(4))),
                Rule(new ArrayAssignmentFormulaNode(later, Get("Items"), Int(1), Int(6))),
                Rule(new ArrayAssignmentFormulaNode(later, Get("Weights"), Int(1), Int(7))));
            var subject = new Subject();
            var ri = Ticks(0, 1);
            Run(problem, ri, subject);
            // Only the now-writes land during the run; constant time 2 lies beyond tick 1, and the
            // later ones wait in the queue.
            Assert.Equal((1, 0, 5, 20, 0f), (subject.Count, subject.Value, subject.Items[0], subject.Items[1], subject.Speed));

            ri.EventQueue.Advance(1.5f);
            // 1.5 is short of the queued time 2.
            Assert.Equal(0f, subject.Speed);
            ri.EventQueue.Advance(2f);
            // At 2 all four queued writes land; Weights[1] receives the int 7 as 7f.
            Assert.Equal((3f, 4, 6, 7f), (subject.Speed, subject.Value, subject.Items[1], subject.Weights[1]));

            ri.CurrentTick = 2.5f;
            Run(problem, ri, subject);
            // Moving the tick to 2.5 brings constant time 2 into the span, so Value changes from
            // the queued 4 to 2.
            Assert.Equal(2, subject.Value);

            // Value types go boxed into reference-typed places; an int time is queued as a float.
            var boxed = new Subject { Count = 8 };
            // Now is 7, so later is 8, and Count = 8 used as a time queues at 8 too.
            var at8 = Ticks(6, 7);
            Run(new Problem(new Constant[0], new SynoTor.Common.Data.Set[0],
                Rule(Assign(Now, "Any", Int(5))),
                Rule(new ArrayAssignmentFormulaNode(Now, Get("Bag"), Int(1), Float(2.5f))),
                Rule(Assign(later, "Any", Int(6))),
                Rule(new ArrayAssignmentFormulaNode(later, Get("Bag"), Int(0), new BooleanConstantTermNode(true))),
                Rule(Assign(Get("Count"), "Speed", Int(9))),
                Rule(new ArrayAssignmentFormulaNode(Get("Count"), Get("Items"), Int(2), Int(11)))), at8, boxed);
            // Before the queue moves only the now-writes show: Any is a boxed 5 and Bag[1] a boxed
            // 2.5f.
            Assert.Equal((5, 2.5f, 0f, 30), ((int)boxed.Any, (float)boxed.Bag[1], boxed.Speed, boxed.Items[2]));
            at8.EventQueue.Advance(8f);
            // Advance(8) applies the four writes queued at 8, including Speed as 9f from the int
            // 9.
            Assert.Equal((6, true, 9f, 11), ((int)boxed.Any, (bool)boxed.Bag[0], boxed.Speed, boxed.Items[2]));
        }

        [Fact]
        public void ActionsRunNowAtAConstantTimeQueuedAndOverASpan()
        {
            // Count = 2 turns Act(Get("Count")) into an action at time 2.
            var subject = new Subject { Count = 2 };
            var ri = Ticks(0, 1);
            Assert.True(Run(new Problem(new Constant[0], new SynoTor.Common.Data.Set[0],
                Rule(Act(Now, "now")),
                Rule(Act(Get("Count"), "at count")),
                Rule(new AtomicActionOccurrenceFormulaNode(Now, Fn(M("Mark"), Self, Str("returns")))),
                Rule(Act(Float(1f), "at1")),
                Rule(Act(Int(1), "int1")),
                Rule(Act(Float(5f), "at5")),
                Rule(Act(Int(5), "int5")),
                Rule(Act(Plus(Now, Float(2f)), "queued")),
                Rule(new AtomicActionOccurrenceFormulaNode(Plus(Now, Float(2f)), Fn(M("Move"), Self, Int(3)))),
                Rule(new AtomicActionOccurrenceFormulaNode(Plus(Now, Float(2f)), Fn(M("Keep"), Self, Int(5)))),
                Rule(new DurationalActionOccurrenceFormulaNode(Now, Plus(Now, Float(1f)), Fn(M("Keep"), Self, Int(7)))),
                Rule(new DurationalActionOccurrenceFormulaNode(Int(1), Int(2), Fn(M("Move"), Self, Int(4)))),
                Rule(new DurationalActionOccurrenceFormulaNode(Float(2f), Plus(Now, Float(1f)), Fn(M("Move"), Self, Int(6))))), ri, subject));
            // Under Ticks(0, 1) only actions at now or at 1, float or int, run during the call;
            // Mark's bool result doesn't matter.
            Assert.Equal(new[] { "now", "returns", "at1", "int1" }, subject.Calls);

            foreach (var t in new[] { 1f, 1.5f, 2f, 2.5f, 3f })
                ri.EventQueue.Advance(t);
            // The spans from 1 to 2, keep 7 and move 4, step once at each Advance of 1, 1.5 and 2;
            // at 2 the four atomic actions due then follow, in rule order; time 5 is never
            // reached.
            Assert.Equal(new[] { "now", "returns", "at1", "int1", "keep 7", "move 4", "keep 7", "move 4", "keep 7", "move 4", "at count", "queued", "move 3", "keep 5" }, subject.Calls);
        }

        [Fact]
        public void ActionWithUnknownEndRunsItsDependentWhenItEnds()
        {
            var subject = new Subject();
            var ri = Ticks(0, 1);
            var end = new VariableInfo(VariableTypeKind.Timepoint, typeof(float), null);
            // end is existential: (1, 0) reaches out to the rule's timepoint as the start, and (0,
            // 0) is end, also the time of "after".
            var rule = Rule(new QuantifierFormulaNode(QuantifierKind.Existential,
                And(new DurationalActionOccurrenceFormulaNode(new VariableTermNode(1, 0), new VariableTermNode(0, 0), Fn(M("Steps"), Self, Str("step"), Int(2))),
                    Act(new VariableTermNode(0, 0), "after")), new[] { end }));
            Assert.True(Run(new Problem(new Constant[0], new SynoTor.Common.Data.Set[0], rule), ri, subject));

            for (var t = 1; t <= 4; t++)
                ri.EventQueue.Advance(t);
            // Steps yields twice, so the span ends on its next step, which fixes end and lets
            // "after" run.
            Assert.Equal(new[] { "step0", "step1", "after" }, subject.Calls);
        }

        [Fact]
        public void AbortStopsAtTheFirstFalseFormula()
        {
            var formulas = new[] { Mark("first"), new ContradictionFormulaNode(), Mark("third") };
            var problem = new Problem(new Constant[0], new SynoTor.Common.Data.Set[0], formulas);
            var aborted = new Subject();
            // With abort on, the contradiction stops the run, so "third" is never marked.
            Assert.False(Run(problem, Ticks(0, 1), aborted));
            Assert.Equal(new[] { "first" }, aborted.Calls);
            var full = new Subject();
            // With abort off, the formulas after the contradiction are still evaluated.
            Assert.True(Run(problem, Ticks(0, 1), full, abort: false));
            Assert.Equal(new[] { "first", "third" }, full.Calls);
        }

        [Fact]
        public void QueueOrdersByStartWithAssignmentsFirstAndEndsAtTheEnd()
        {
            var log = new List<string>();
            IEnumerator Step(string s) { while (true) { log.Add(s); yield return null; } }
            var queue = new EventQueue();
            // Each Event takes a start, an end, a flag marking an assignment, and the coroutine to
            // step.
            queue.AddEvent(new Event(2, 2, false, Step("b")));
            queue.AddEvent(new Event(1, 3, false, Step("a")));
            queue.AddEvent(new Event(2, 2, true, Step("assign")));
            queue.AddEvent(new Event(9, 9, false, Step("late")));
            queue.Advance(0.5f);
            queue.Advance(2);
            queue.Advance(3);
            queue.Advance(4);
            // 0.5 reaches nothing; at 2, a (start 1) steps first, then at start 2 the assignment
            // before b; at 3 only a remains; by 4 a has ended, and late, at 9, never starts.
            Assert.Equal(new[] { "a", "assign", "b", "a" }, log);
        }
    }
}
