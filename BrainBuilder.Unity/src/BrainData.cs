/*
 * Holds one brain's editable content as a Unity asset: rule texts, custom blocks (prefabs), custom
 * values and GameObject slots. Formulas parses the rule strings into Implication objects and
 * serves later reads from UnityMaterializerCache while it holds an entry for this asset. The Add
 * methods grow their array by one and name the new item through UniqueName. The Remove methods
 * close the gap and then raise a static event, so listeners run after the array no longer holds
 * the item. Lookups by name and by index read the same arrays, so an item's index shifts whenever
 * an earlier one is removed.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Linq;
using BrainBuilder.Common;
using BrainBuilder.Common.Data;
using BrainBuilder.Common.Storage;
using BrainBuilder.Unity.Macros;
using BrainBuilder.Unity.Model;
using BrainBuilder.Unity.Storage;
using BrainBuilder.Unity.Interfaces;

[Serializable]
public class BrainData : ScriptableObject, IBrainData
{
    /// <summary>
    /// Each entry is rule source text; Formulas reads these only when UnityMaterializerCache has no
    /// entry for this asset.
    /// </summary>
    public string[] Implications = new string[0];
    public string LastModified;
    public Prefab[] ParticlePrefabs = new Prefab[0];
    public ValueDefinition[] ValueDefinitions = new ValueDefinition[0];
    public GameObjectSlot[] GameObjectSlots = new GameObjectSlot[0];
    public Vector3 RenderOffset;
    public string FolderStructure;
    public string Documentation;

    /// <summary>
    /// Static, so one subscription hears removals from every BrainData; the first event argument
    /// tells which asset it came from.
    /// </summary>
    public static readonly EventSource<BrainData, GameObjectSlot> DidRemoveGameObjectSlot = 
        new EventSource<BrainData, GameObjectSlot>();
    public static readonly EventSource<BrainData, Prefab> DidRemovePrefab = new EventSource<BrainData, Prefab>();
    public static readonly EventSource<BrainData, ValueDefinition> DidRemoveValueDefinition = new EventSource<BrainData, ValueDefinition>();

    public void Touch()
    {
        // The invariant culture keeps the stored timestamp text the same whatever the machine's
        // locale.
        LastModified = DateTime.UtcNow.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public string Name
    {
        get
        {
            // The Unity asset name, which also keys the documentation path below.
            return base.name;
        }
    }

    public string DocumentationKey
    {
        get
        {
            // For an asset named Hero this gives "BrainData/Hero/".
            return "BrainData/" + Name + "/";
        }
    }

    public IEnumerable<Implication> Formulas
    {
        get
        {
            // A cached entry is returned as stored, so callers share one list for as long as the
            // cache keeps it.
            if (UnityMaterializerCache.HasCachedBrainData(this))
            {
                return UnityMaterializerCache.GetCachedBrainData(this);
            }
            else
            {
                // Every rule string is materialized between Push and Pop, each with a context that
                // carries this asset.
                UnityMaterializerCache.Push();
                List<Implication> implications = new List<Implication>();
                foreach (string str in Implications)
                {
                    Implication implication = Materializer<MaterializerContext>.Materialize(str, new MaterializerContext(this));
                    implications.Add(implication);
                    // The rules are read-only copies: OnRemove drops their change subscriptions,
                    // which nothing would release once the cache forgets them.
                    implication.OnRemove();
                }
                UnityMaterializerCache.Pop();
                // The cache receives a separate ToList copy, so the list returned on this first
                // call is not the instance later calls get.
                UnityMaterializerCache.AddCachedBrainData(this, implications.ToList());
                return implications;
            }
        }
    }

    public GameObjectSlot AddSlot(string slotName)
    {
        // With arity 0 slots never get a parameter suffix, only a number: a second "Slot" becomes
        // "Slot 2".
        string uniqueName = this.UniqueName(slotName, 0, GameObjectSlots.Select(s => s.Name).ToArray());
        // The array is replaced by a copy one longer, and the return statement fills the new last
        // cell.
        Array.Resize(ref GameObjectSlots, GameObjectSlots.Length + 1);
        return GameObjectSlots[GameObjectSlots.Length - 1] = new GameObjectSlot()
        {
            Name = uniqueName
        };
    }

    public void RemoveSlot(GameObjectSlot slot)
    {
        // Later slots move down one place and the last cell is cut off, so order is kept and
        // IndexOfSlot for each later slot drops by one.
        int index = Array.IndexOf(GameObjectSlots, slot);
        for (int i = index + 1; i < GameObjectSlots.Length; i++)
        {
            GameObjectSlots[i - 1] = GameObjectSlots[i];
        }
        Array.Resize(ref GameObjectSlots, GameObjectSlots.Length - 1);
        // Listeners are notified only after the array has shrunk.
        OnDidRemoveGameObjectSlot(slot);
    }

    public void RemovePrefab(Prefab prefab)
    {
        int index = Array.IndexOf(ParticlePrefabs, prefab);
        for (int i = index + 1; i < ParticlePrefabs.Length; i++)
        {
            ParticlePrefabs[i - 1] = ParticlePrefabs[i];
        }
        Array.Resize(ref ParticlePrefabs, ParticlePrefabs.Length - 1);
        OnDidRemovePrefab(prefab);
    }
        
    public void RemoveValueDefinition(ValueDefinition definition)
    {
        int index = Array.IndexOf(ValueDefinitions, definition);
        for (int i = index + 1; i < ValueDefinitions.Length; i++)
        {
            ValueDefinitions[i - 1] = ValueDefinitions[i];
        }
        Array.Resize(ref ValueDefinitions, ValueDefinitions.Length - 1);
        OnDidRemoveValueDefinition(definition);
    }

    public Prefab AddParticlePrefab(string prefabName, int arity)
    {
        string uniqueName = this.UniqueName(prefabName, arity, ParticlePrefabs.Select(p => p.Name).ToArray());
        // Every parameter starts typed as object, one entry per unit of arity.
        Type[] argTypes = Enumerable.Repeat(typeof(object), arity).ToArray();
        Array.Resize(ref ParticlePrefabs, ParticlePrefabs.Length + 1);
        // Called on every prefab added, not just the first.
        AchievementStore.SetCompleted("created-a-custom-block");
        return ParticlePrefabs[ParticlePrefabs.Length - 1] = new Prefab()
        {
            Name = uniqueName, ArgTypes = argTypes
        };
    }

    /// <summary>
    /// Follows the same steps as AddParticlePrefab, with its own achievement key.
    /// </summary>
    public ValueDefinition AddValueDefinition(string definitionName, int arity)
    {
        string uniqueName = this.UniqueName(definitionName, arity, 
                                            ValueDefinitions.Select(d => d.Name).ToArray());
        Type[] argTypes = Enumerable.Repeat(typeof(object), arity).ToArray();
        Array.Resize(ref ValueDefinitions, ValueDefinitions.Length + 1);
        AchievementStore.SetCompleted("created-a-custom-value");
        return ValueDefinitions[ValueDefinitions.Length - 1] = new ValueDefinition()
        {
            Name = uniqueName,
            ArgTypes = argTypes
        };
    }

    public GameObjectSlot SlotWithName(string slotName)
    {
        // Returns null when no name matches; with duplicate names the first in array order wins.
        return GameObjectSlots.FirstOrDefault(s => s.Name == slotName);
    }

    public Prefab PrefabWithName(string prefabName)
    {
        return ParticlePrefabs.FirstOrDefault(p => p.Name == prefabName);
    }

    public ValueDefinition ValueDefinitionWithName(string valueDefinitionName)
    {
        return ValueDefinitions.FirstOrDefault(vd => vd.Name == valueDefinitionName);
    }

    public int IndexOfSlot(GameObjectSlot slot)
    {
        return Array.IndexOf(GameObjectSlots, slot);
    }

    public int IndexOfPrefab(Prefab prefab)
    {
        return Array.IndexOf(ParticlePrefabs, prefab);
    }
        
    public int IndexOfValueDefinition(ValueDefinition definition)
    {
        return Array.IndexOf(ValueDefinitions, definition);
    }

    /// <summary>
    /// Builds a name not in strs. For "Jump" with arity 2 the candidate is "Jump (%1,%2)"; if that
    /// is taken it tries "Jump 2 (%1,%2)", then "Jump 3 (%1,%2)" and so on, the number going before
    /// the suffix. A name that already contains "%" gets no suffix, whatever the arity. The loop
    /// ends because strs is finite and each i gives a new text.
    /// </summary>
    private string UniqueName(string nameToFind, int arity, ICollection<string> strs)
    {
        string extra = string.Empty;
        if (arity != 0 && nameToFind.IndexOf("%") == -1)
        {
            extra = " (" + string.Join(",", Enumerable.Range(1, arity).Select(a => "%" + a).ToArray()) + ")";
            nameToFind = nameToFind.Replace("%", "%%");
        }
        if (!strs.Contains(nameToFind + extra))
        {
            return nameToFind + extra;
        }
        for (int i = 2; ; i++)
        {
            string text = nameToFind + " " + i + extra;
            if (!strs.Contains(text))
            {
                return text;
            }
        }
    }

    /// <summary>
    /// Each of these wrappers hands the asset and the removed item to its static event.
    /// </summary>
    private void OnDidRemoveGameObjectSlot(GameObjectSlot slot) {
        DidRemoveGameObjectSlot.Emit(this, slot);
    }

    private void OnDidRemovePrefab(Prefab prefab)
    {
        DidRemovePrefab.Emit(this, prefab);
    }

    private void OnDidRemoveValueDefinition(ValueDefinition definition)
    {
        DidRemoveValueDefinition.Emit(this, definition);
    }
}
