/*
 * Runs the rules of the Player.json asset through Brain by way of Host and checks what they print
 * or store. Each test builds a Host and spawns "Hero", which runs Awake, OnEnable and Start. It
 * then sends messages as Host.Send does. Assertions count captured log lines with Logged, or read
 * slot values with Slot, which parses Host.SlotValues. xUnit makes a new instance for every test,
 * so each test captures into its own writer.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BrainBuilder.Common.Data;
using BrainBuilder.Unity;
using BrainBuilder.Unity.Macros;
using BrainBuilder.Unity.Model;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The rules of the sample asset, run through Brain as the example host joins it.
    /// </summary>
    public class BrainTests : IDisposable
    {
        /// <summary>
        /// Collects everything written to Console, Debug.Log output included, once the constructor
        /// points Console.Out here.
        /// </summary>
        private readonly StringWriter _console = new StringWriter();
        private readonly TextWriter _stdout = Console.Out;
        private Host _host;

        /// <summary>
        /// SetOut comes first, so output from UnityIntegration.Init and from every later Host step
        /// lands in this test's log.
        /// </summary>
        public BrainTests()
        {
            Console.SetOut(_console);
            UnityIntegration.Init();
        }

        public void Dispose()
        {
            Console.SetOut(_stdout);
        }

        /// <summary>
        /// Read from the build output folder, so Player.json has to sit there; every call gives a
        /// new BrainData that a test may change.
        /// </summary>
        internal static BrainData Player() => Host.Load(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Player.json")));

        /// <summary>
        /// Splits the captured text into lines and drops empty ones, so a line printed twice counts
        /// twice in Logged.
        /// </summary>
        private string[] Log => _console.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

        private int Logged(string line) => Log.Count(l => l == line);

        /// <summary>
        /// A new Host has an empty Brains list, so "Hero" is always a new, started brain; later
        /// Spawn calls on that host reuse brains by name.
        /// </summary>
        private Brain Start(params BrainData[] brainDatas)
        {
            _host = new Host(brainDatas);
            return _host.Spawn("Hero");
        }

        private void Send(Brain brain, params string[] messages)
        {
            foreach (var message in messages) _host.Send(brain, message);
        }

        /// <summary>
        /// A head particle that calls Debug.Log(object), which writes to Console here, so the value
        /// appears in Log.
        /// </summary>
        private static Particle Print(Particle message) =>
            new NativeFunctionParticle(typeof(Debug).GetMethod("Log", new[] { typeof(object) }), new[] { message });

        private static Particle[] On(string name, params Particle[] arguments) =>
            new Particle[] { new EventMacroParticle(UnityGameEvent.AllEvents.Single(e => e.Name == name), arguments) };

        /// <summary>
        /// From a line such as "Player/speed = 2.5" it keeps the part after '=', trimmed: "2.5";
        /// Single demands exactly one slot of that name.
        /// </summary>
        private static string Slot(Brain brain, string name) =>
            Host.SlotValues(brain).Single(l => l.StartsWith("Player/" + name + " =")).Split('=')[1].Trim();

        [Fact]
        public void StartCompilesTheRulesOfEveryBrainDataAndRunsTheStartRules()
        {
            var player = Player();
            var second = ScriptableObject.CreateInstance<BrainData>();
            second.name = "Second";
            var mouseDown = player.Implications.Single(r => r.Contains("\"mouse down\""));
            // Rules are text, so Replace retargets copies: one fires on Start and prints "second
            // data", the other fires on OnEnable and prints "enabled".
            second.Implications = new[] { mouseDown.Replace("OnMouseDown", "Start").Replace("mouse down", "second data"), mouseDown.Replace("OnMouseDown", "OnEnable").Replace("mouse down", "enabled") };
            Start(player, second);
            // Spawn calls OnEnable before Start, so "enabled" precedes both Start lines.
            Assert.Equal(new[] { "Warning: Slot target is not set", "enabled", "hello hero", "second data" }, Log);
        }

        [Fact]
        public void UpdateCountsASlotUpAndSkipsTheHeadOfAFalsePremise()
        {
            var brain = Start(Player());
            // Each Update first adds Frame (0.1) to Time.time; after two frames speed is expected
            // to read 2.5.
            Send(brain, "Update", "Update");
            Assert.Equal("2.5", Slot(brain, "speed"));
            Assert.Equal(0, Logged("never: hits > 100"));
        }

        [Fact]
        public void EventRulesRunOnTheirOwnEventWithItsArgument()
        {
            var brain = Start(Player());
            Send(brain, "OnMouseDown");
            Assert.Equal((1, 0), (Logged("mouse down"), Logged("double speed 3")));
            // "4" is converted with the invariant culture to the parameter's type, and the float
            // prints back as "4".
            Send(brain, "OnJointBreak:4");
            Assert.Equal("4", Slot(brain, "speed"));
        }

        [Fact]
        public void ConditionsGuardTheHeadAndHeadsAssignAndCall()
        {
            var brain = Start(Player());
            Send(brain, "OnMouseDown");
            Assert.Equal((1, 0), (Logged("all conditions hold"), Logged("never: false")));
            brain.SlotStringValues[brain.IndexOfSlot("Player", "label")] = "";
            Send(brain, "OnMouseDown", "OnMouseUp", "OnBecameVisible");
            Assert.Equal((1, 1), (Logged("all conditions hold"), Logged("double speed 3")));
            Assert.Equal("Visible hero", brain.gameObject.name);
        }

        [Fact]
        public void CustomBlocksExpandWithTheirArgumentsAndStopAtRecursion()
        {
            var brain = Start(Player());
            Send(brain, "OnMouseDown");
            Assert.Equal((1, 0), (Logged("echo"), Logged("fast!")));
            Send(brain, "Update", "Update", "OnMouseDown");
            Assert.Equal((2, 1), (Logged("echo"), Logged("fast!")));
        }

        [Fact]
        public void CustomBlocksOfEitherBrainDataAreDefinitionsAndRunWhereUsed()
        {
            // Runs with Player first and with Band first, so a block definition has to work
            // whichever BrainData is listed first.
            foreach (var playerFirst in new[] { true, false })
            {
                var player = Player();
                var band = ScriptableObject.CreateInstance<BrainData>();
                band.name = "Band";
                band.ParticlePrefabs = new[] { new Prefab { Name = "Tune (%1)", ArgTypes = new[] { typeof(object) } } };
                var channel = new LiteralParticle("channel", typeof(object));
                var concat = typeof(string).GetMethod("Concat", new[] { typeof(object), typeof(object) });
                // Band's block is the premise and a print of "tune " plus the channel is the head;
                // this rule defines the block.
                band.Implications = new[] { EditingTests.Rule(new Particle[] { new PrefabMacroParticle(band, band.ParticlePrefabs[0], new Particle[] { channel }) },
                    new[] { Print(new NativeFunctionParticle(concat, new Particle[] { new StringConstantParticle("tune "), channel })) }) };
                player.Implications = player.Implications.Concat(new[] { EditingTests.Rule(On("OnMouseDown"),
                    new Particle[] { new PrefabMacroParticle(band, band.ParticlePrefabs[0], new Particle[] { new StringConstantParticle("x") }) }) }).ToArray();

                var brain = Start(playerFirst ? new[] { player, band } : new[] { band, player });
                Send(brain, "Update");
                Assert.Equal((0, 0), (Logged("tune "), Logged("echo")));
                Send(brain, "OnMouseDown");
                Assert.Equal((1, 1), (Logged("tune x"), Logged("echo")));
                // Clears the captured text so the second order's counts start at zero.
                _console.GetStringBuilder().Clear();
            }
        }

        [Fact]
        public void CustomValuesServeAsValueAndAsCondition()
        {
            var brain = Start(Player());
            Send(brain, "OnMouseUp");
            Assert.Equal(("1", 0), (Slot(brain, "hits"), Logged("hurt")));
            Send(brain, "OnMouseUp");
            Assert.Equal(("3", 1, "hurt hero"), (Slot(brain, "hits"), Logged("hurt"), Slot(brain, "label")));
        }

        [Fact]
        public void ExternalSlotReadsAndSetsTheSlotOfAnotherBrain()
        {
            var brain = Start(Player());
            // Host.Argument spawns "Enemy" as a second brain in the same host and passes its
            // Collider; the later Spawn("Enemy") returns that brain.
            Send(brain, "OnTriggerEnter:Enemy", "OnTriggerEnter:Enemy");
            Assert.Equal(("0", "2"), (Slot(brain, "hits"), Slot(_host.Spawn("Enemy"), "hits")));
        }

        [Fact]
        public void MessagesTakeEnumsAndOtherEngineTypesAsArguments()
        {
            var player = Player();
            var mode = new LiteralParticle("mode", typeof(NetworkDisconnection));
            var collision = new LiteralParticle("collision", typeof(Collision));
            var info = new LiteralParticle("info", typeof(NetworkMessageInfo));
            player.Implications = new[]
            {
                EditingTests.Rule(On("OnDisconnectedFromServer", mode), new[] { Print(mode) }),
                EditingTests.Rule(On("OnCollisionEnter", collision), new[] { Print(collision) }),
                EditingTests.Rule(On("OnSerializeNetworkView", new LiteralParticle("stream", typeof(BitStream)), info), new[] { Print(info) })
            };
            var brain = Start(player);
            // LostConnection is parsed by name; Collision, BitStream and NetworkMessageInfo come
            // from the engine assembly, so Argument creates fresh instances and ignores "wall",
            // "stream" and "info".
            Send(brain, "OnDisconnectedFromServer:LostConnection", "OnCollisionEnter:wall", "OnSerializeNetworkView:stream,info");
            // Collision and NetworkMessageInfo don't derive from Object, so their printed text is
            // the type's full name; the first line is logged before any message and is skipped.
            Assert.Equal(new[] { "LostConnection", "UnityEngine.Collision", "UnityEngine.NetworkMessageInfo" }, Log.Skip(1));
        }

        [Fact]
        public void RenderImageWithoutRulesCopiesTheSourceIntoTheDestination()
        {
            var brain = Start(Player());
            var source = new RenderTexture { Pixels = new[] { new Color(0.5f, 0, 0, 1), new Color(0, 0, 1, 1) } };
            var destination = new RenderTexture();
            brain.OnRenderImage(source, destination);
            // Assert.Equal compares the two arrays element by element.
            Assert.Equal(source.Pixels, destination.Pixels);
        }

        [Fact]
        public void BrainsShareACompilationUntilTheirDataChangesOutside()
        {
            var player = Player();
            var rules = player.Implications;
            player.Implications = rules.Where(r => !r.Contains("\"mouse down\"")).ToArray();
            var hero = Start(player);
            var compiled = typeof(Brain).GetField("_brain", BindingFlags.NonPublic | BindingFlags.Instance);
            var before = compiled.GetValue(hero);
            Assert.Same(before, compiled.GetValue(_host.Spawn("Enemy")));

            Send(hero, "OnMouseDown");
            player.Implications = rules;
            // Restoring the rules alone does not reach the brain; this call is expected to replace
            // its compiled rules.
            hero.ExternallyChangedBrainData();
            Send(hero, "OnMouseDown");
            // One "mouse down", from the second send, shows the first send ran without the rule.
            Assert.Equal(1, Logged("mouse down"));
            Assert.NotSame(before, compiled.GetValue(hero));
        }
    }
}
