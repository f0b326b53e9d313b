// The engine's part, played by a short host program (Unity itself can't run here): it loads BrainData
// assets, puts them in the BrainDataRepository that Resources.Load finds, creates GameObjects with a
// Brain using them, starts them and sends them messages.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BrainBuilder.Unity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using UnityEngine;

public class Host
{
    /// <summary>
    /// Update, LateUpdate and FixedUpdate each advance Time.time by one frame.
    /// </summary>
    public const float Frame = 0.1f;

    public readonly BrainData[] BrainDatas;
    public readonly List<Brain> Brains = new List<Brain>();

    public Host(BrainData[] brainDatas)
    {
        UnityIntegration.Init();
        BrainDatas = brainDatas;
        var repository = ScriptableObject.CreateInstance<BrainDataRepository>();
        repository.name = BrainDataRepository.Basename;
        repository.BrainDatas = brainDatas;
    }

    /// <summary>
    /// Reads an asset as the engine stores it: its name and its public and [SerializeField] fields.
    /// </summary>
    public static BrainData Load(string json)
    {
        var asset = JObject.Parse(json);
        var brainData = ScriptableObject.CreateInstance<BrainData>();
        JsonSerializer.Create(new JsonSerializerSettings { ContractResolver = new SerializedFields() }).Populate(asset.CreateReader(), brainData);
        brainData.name = (string)asset["name"];
        return brainData;
    }

    /// <summary>
    /// The GameObject of that name; a new one gets a Brain using the BrainDatas, and is started.
    /// </summary>
    public Brain Spawn(string name)
    {
        var brain = Brains.FirstOrDefault(b => b.gameObject.name == name);
        if (brain != null) return brain;
        brain = new GameObject(name).AddComponent<Brain>();
        brain.BrainDatas = BrainDatas;
        brain.RefreshSlotValues();
        Brains.Add(brain);
        brain.Awake();
        brain.OnEnable();
        brain.Start();
        return brain;
    }

    /// <summary>
    /// Sends "Message" or "Message:argument,...": an int, float or bool, the GameObject or Collider of
    /// that name, a RenderTexture of that name (the first one holds the rendered frame, one white
    /// pixel), an enum's member by name, or a new instance of any other engine type (the text only
    /// names it), and prints the texture arguments afterwards.
    /// </summary>
    public void Send(Brain brain, string message)
    {
        var parts = message.Split(new[] { ':' }, 2);
        var method = typeof(Brain).GetMethod(parts[0]) ?? throw new ArgumentException("No message " + parts[0]);
        var texts = parts.Length > 1 ? parts[1].Split(',') : new string[0];
        var args = method.GetParameters().Select((p, i) => Argument(p.ParameterType, texts[i], i)).ToArray();
        if (parts[0].EndsWith("Update")) Time.time += Frame;
        method.Invoke(brain, args);
        foreach (var texture in args.OfType<RenderTexture>())
            Console.WriteLine($"{texture.name}: [{string.Join(" ", texture.Pixels)}]");
    }

    private object Argument(Type type, string text, int position)
    {
        if (type == typeof(GameObject)) return Spawn(text).gameObject;
        if (type == typeof(Collider))
        {
            var gameObject = Spawn(text).gameObject;
            return gameObject.GetComponent<Collider>() ?? gameObject.AddComponent<Collider>();
        }
        if (type == typeof(RenderTexture))
            return new RenderTexture { name = text, Pixels = position == 0 ? new[] { new Color(1, 1, 1, 1) } : new Color[0] };
        if (type.IsEnum) return Enum.Parse(type, text);
        if (type.Assembly == typeof(GameObject).Assembly) return Activator.CreateInstance(type);
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The value a Brain holds for each of its slots, e.g. "Player/speed = 2.5".
    /// </summary>
    public static IEnumerable<string> SlotValues(Brain brain)
    {
        for (var i = 0; i < brain.SlotNameMap.Length; i++)
        {
            var type = brain.SlotOwners[i].SlotWithName(brain.SlotNameMap[i]).Type;
            var values = typeof(Brain).GetField("Slot" + type.Name + "Values") ?? typeof(Brain).GetField("SlotObjectValues");
            var value = ((Array)values.GetValue(brain)).GetValue(i);
            yield return $"{brain.SlotOwners[i].Name}/{brain.SlotNameMap[i]} = {(value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value ?? "null")}";
        }
    }

    /// <summary>
    /// Usage: Example asset.json... Message[:argument,...]...
    /// </summary>
    public static void Main(string[] args)
    {
        var assets = args.TakeWhile(a => a.EndsWith(".json")).ToArray();
        var host = new Host(assets.Select(path => Load(File.ReadAllText(path))).ToArray());
        var brain = host.Spawn(host.BrainDatas[0].name);
        foreach (var message in args.Skip(assets.Length))
        {
            Console.WriteLine("> " + message);
            host.Send(brain, message);
        }
        foreach (var each in host.Brains)
        {
            Console.WriteLine($"{each.gameObject.name}:");
            foreach (var line in SlotValues(each)) Console.WriteLine("  " + line);
        }
    }

    /// <summary>
    /// The fields the engine serializes: public ones and those marked [SerializeField].
    /// </summary>
    private class SerializedFields : DefaultContractResolver
    {
        protected override List<MemberInfo> GetSerializableMembers(Type type)
        {
            return type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(f => f.IsPublic || f.IsDefined(typeof(SerializeField), false)).Cast<MemberInfo>().ToList();
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
            property.Writable = true;
            return property;
        }
    }
}
