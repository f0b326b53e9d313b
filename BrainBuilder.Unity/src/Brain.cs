/*
 * Runs a set of BrainData assets as one Unity component. The assets are compiled into an
 * ICompiledBrain, and Unity messages are forwarded to it with the current time. A compiled brain
 * comes from a precompiled type table when one is loaded, or from a static cache shared with other
 * Brains that use the same BrainData set, or from a fresh JIT build through Frontend. Per-slot
 * inspector values are kept in parallel arrays, one row per slot, sorted by owner name and then
 * slot name. RefreshSlotValues rebuilds those rows from the slots each BrainData declares or
 * reaches through its formulas. Start must run Compile before any forwarded message does anything,
 * because every handler returns early while no brain is compiled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BrainBuilder.Common;
using BrainBuilder.Common.Data;
using BrainBuilder.Common.Storage;
using BrainBuilder.Unity.Interfaces;
using BrainBuilder.Unity.Macros;
using BrainBuilder.Unity.Model;
using BrainBuilder.Unity.Storage;
using SimpleJSON;
using SynoTor.Common;
using SynoTor.Common.Data;
using SynoTor.Compiler;
using UnityEngine;
using Particle = BrainBuilder.Common.Data.Particle;
using Rect = UnityEngine.Rect;

namespace BrainBuilder.Unity
{
  [AddComponentMenu("Brain Builder/Brain")]
  public partial class Brain : MonoBehaviour, IBrain
  {
    /// <summary>
    /// The first constant of every compiled event method, bound to the owning GameObject.
    /// CompileFormulas puts it ahead of the event's own argument constants, so those arguments
    /// start at index 1.
    /// </summary>
    public static readonly Constant ThisConstant = new Constant("this", typeof(GameObject));

    /// <summary>
    /// Emitted as (brain, property name) by OnPropertyDidChange. ExternallyChangedBrainData raises
    /// it with "BrainDatas".
    /// </summary>
    public static readonly EventSource<Brain, string> PropertyDidChange = new EventSource<Brain, string>();

    /// <summary>
    /// May hold null entries. Most loops here filter them out, but the compilation cache keys its
    /// sets on the raw array.
    /// </summary>
    public BrainData[] BrainDatas;

    // Each slot has a value that overrides it's value if not null
    public bool[] SlotBooleanValues;
    /// <summary>
    /// These value arrays and SlotBooleanValues, SlotNameMap and SlotOwners are parallel: index i
    /// in each one describes the same slot. For any row, only the array that matches the slot's
    /// type holds a meaningful value; ResetSlotValue leaves the others at zero or null. Every
    /// resize, shift and swap below touches all twelve arrays together so that rows stay aligned.
    /// </summary>
    public string[] SlotStringValues;
    public float[] SlotSingleValues;
    public int[] SlotInt32Values;
    public Vector2[] SlotVector2Values;
    public Vector3[] SlotVector3Values;
    public Vector4[] SlotVector4Values;
    public Rect[] SlotRectValues;
    public Color[] SlotColorValues;
    /// <summary>
    /// Start warns when a slot whose type derives from UnityEngine.Object has a null here.
    /// ResetSlotValue always clears this entry to null.
    /// </summary>
    public UnityEngine.Object[] SlotObjectValues;

    public bool IsInitialized;

    // Mapping of SlotValue names to slots
    public string[] SlotNameMap;
    /// <summary>
    /// Together with SlotNameMap, forms the key of each row. Rows are ordered by this owner's Name
    /// and then by slot name. RefreshSlotValues resets both arrays to empty when their lengths
    /// differ.
    /// </summary>
    public BrainData[] SlotOwners;

    public string LastEditingBrain;

    /// <summary>
    /// Key into the precompiled TypeStorage and LastModifiedStorage tables. Zero means the brain
    /// has no precompiled entry, and Compile then logs PrecompilationErrorMessage.
    /// </summary>
    public int PrecompilationToken;

    /// <summary>
    /// Null until Compile succeeds. Every forwarded Unity message is skipped while it is null.
    /// </summary>
    private ICompiledBrain _brain;
    /// <summary>
    /// Created at the end of a successful Compile. Each handler writes Time.time into its
    /// CurrentTick just before calling the compiled brain.
    /// </summary>
    private RuntimeInfo _ri;

    /// <summary>
    /// Pairs a compiled brain with the set of BrainDatas it was built from, which lets another
    /// Brain with the same set reuse it.
    /// </summary>
    private struct CachedCompilation
    {
      public readonly HashSet<BrainData> BrainDatas;
      public readonly ICompiledBrain CompiledBrain;

      public CachedCompilation(IEnumerable<BrainData> brainDatas, ICompiledBrain compiledBrain)
      {
        // Copied into a set, so matching with SetEquals ignores order and duplicates.
        BrainDatas = new HashSet<BrainData>(brainDatas);
        CompiledBrain = compiledBrain;
      }
    }

    /// <summary>
    /// The time this brain was last modified as a DateTime.
    /// </summary>
    public DateTime LastModified => BrainDatas
      .Where(bd => bd != null)
      .Max(bd => DateTime.Parse(bd.LastModified, System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Notify the Brain that the brains it relies on have changed outside of the editor.
    ///
    /// This method must be called separately for each brain that is changed.
    /// </summary>
    public void ExternallyChangedBrainData()
    {
      // The cache is evicted and the brain recompiled before listeners are told, so handlers of
      // PropertyDidChange see the new compilation.
      FlushCachedData();
      OnPropertyDidChange("BrainDatas");
    }

    /// <summary>
    /// Uses Overlaps rather than equality. With this Brain holding [B, C], a cached entry built
    /// from {A, B} is dropped as well, since it shares B. A compiled brain, if one is held, is then
    /// discarded and rebuilt right away.
    /// </summary>
    public void FlushCachedData()
    {
      // The compilations made from any of these BrainDatas are stale, this Brain's own among them.
      if (_compilationCache != null)
        _compilationCache.RemoveAll(c => c.BrainDatas.Overlaps(BrainDatas));

      // Before Start has compiled anything, nothing is rebuilt here; Start performs the first
      // Compile.
      if (_brain == null) return;
      _brain = null;
      Compile();
    }

    public void Awake()
    {
    }
    /// <summary>
    /// Validation only logs warnings and never stops the brain from compiling. Compile runs before
    /// the compiled brain's OnEnable and Start are called.
    /// </summary>
    public void Start()
    {
      UnityIntegration.Init();

      // Validate the inspector values

      for (int i = 0; i < SlotNameMap.Length; i++)
      {
          var name = SlotNameMap[i];
          // Needs SlotOwners to be at least as long as SlotNameMap, with no null owner in the rows
          // it checks.
          var slot = SlotOwners[i].SlotWithName(name);
          if (slot == null)
          {
              Debug.LogWarning($"Could not find slot {name} in {SlotOwners[i]} in {this}", gameObject);
          }
          else if (slot.Type.IsSubclassOf(typeof(UnityEngine.Object)) && SlotObjectValues[i] == null)
          {
            Debug.LogWarning($"Slot {name} is not set");
          }
      }

      Compile();

      // Compile leaves _brain null when precompilation is missing or out of date on iOS. The brain
      // then receives no events at all.
      if (_brain == null) return;

      _ri.CurrentTick = Time.time;
      // The engine's first OnEnable comes before Start, when nothing is compiled yet, so its rules
      // run here.
      _brain.OnEnable(_ri, this.gameObject);
      _brain.Start(_ri, this.gameObject);
    }

    public int IndexOfSlot(IBrainData owner, string slotName)
    {
      return IndexOfSlot(owner.Name, slotName);
    }

    /// <summary>
    /// Linear search that matches by owner Name rather than by reference. It returns the first
    /// matching row, or -1 when the arrays are unset or nothing matches.
    /// </summary>
    public int IndexOfSlot(string ownerName, string slotName)
    {
      if (SlotOwners == null || SlotNameMap == null)
        return -1;

      for (int i = 0; i < SlotOwners.Length; i++)
        if (SlotOwners[i].Name == ownerName && SlotNameMap[i] == slotName)
          return i;

      return -1;
    }


    #region IBrain implementation

    public IEnumerable<IBrainData> GetBrainDatas()
    {
      // The array is returned as is, null entries included.
      return BrainDatas;
    }

    /// <summary>
    /// Returns true if the slot has at least one instance in the main Brain, or any included brains.
    /// </summary>
    /// <param name="slot"> The slot to search for.</param>
    public bool IsSlotInstantiated(GameObjectSlot slot)
    {
      return IsSlotInstantiated(slot, bd => true);
    }

    /// <summary>
    /// Returns true if the slot has at least one instance in included brains filtered by the <paramref name="brainDataPred"/>.
    /// </summary>
    /// <param name="slot"> The slot to search for.</param>
    /// <param name="brainDataPred"> Predicate used to filter included brains for searching.</param>
    public bool IsSlotInstantiated(GameObjectSlot slot, Predicate<BrainData> brainDataPred)
    {
      // The particle predicate holds for particles that do not refer to this slot, through either
      // macro kind. AllParticlesInBrainDatas is false as soon as one particle does refer to it, so
      // negating it means the slot is used at least once.
      return !AllParticlesInBrainDatas(p => (!(p is SlotMacroParticle) || ((SlotMacroParticle)p).Slot != slot)
        && (!(p is ExternalSlotMacroParticle) || ((ExternalSlotMacroParticle)p).Slot != slot), brainDataPred);
    }

    /// <summary>
    /// Returns true if the prefab has at least one instance in the main Brain, or any included brains.
    /// </summary>
    /// <param name="prefab"> The prefab to search for.</param>
    public bool IsPrefabInstantiated(Prefab prefab)
    {
      return IsPrefabInstantiated(prefab, bd => true);
    }

    /// <summary>
    /// Returns true if the prefab has at least one instance in included brains filtered by the <paramref name="brainDataPred"/>.
    /// </summary>
    /// <param name="prefab"> The prefab to search for.</param>
    /// <param name="brainDataPred"> Predicate used to filter included brains for searching.</param>
    public bool IsPrefabInstantiated(Prefab prefab, Predicate<BrainData> brainDataPred)
    {
      // Same inverted pattern as IsSlotInstantiated: true when some particle is a
      // PrefabMacroParticle for this prefab.
      return !AllParticlesInBrainDatas(p => !(p is PrefabMacroParticle) || ((PrefabMacroParticle)p).Prefab != prefab, brainDataPred);
    }

    /// <summary>
    /// Returns true if the ValueDefinition has at least one instance in the main Brain, or any included brains.
    /// </summary>
    /// <param name="definition"> The ValueDefinition to search for.</param>
    public bool IsValueDefinitionInstantiated(ValueDefinition definition)
    {
      return IsValueDefinitionInstantiated(definition, bd => true);
    }

    /// <summary>
    /// Returns true if the ValueDefinition has at least one instance in included brains filtered by the <paramref name="brainDataPred"/>.
    /// </summary>
    /// <param name="definition"> The ValueDefinition to search for.</param>
    /// <param name="brainDataPred"> Predicate used to filter included brains for searching.</param>
    public bool IsValueDefinitionInstantiated(ValueDefinition definition, Predicate<BrainData> brainDataPred)
    {
      // True when some ValueDefinitionMacroParticle in the filtered BrainDatas names this
      // definition.
      return !AllParticlesInBrainDatas(p => !(p is ValueDefinitionMacroParticle) || ((ValueDefinitionMacroParticle)p).Definition != definition, brainDataPred);
    }

    /// <summary>
    /// The owner is the first non-null BrainData that lists this exact slot object.
    /// RefreshSlotValues then drops the slot's row from the parallel arrays.
    /// </summary>
    public void RemoveSlot(GameObjectSlot slot)
    {
      var brainData = BrainDataForSlot(slot);
      brainData.RemoveSlot(slot);

      RefreshSlotValues();
    }

    public void RemovePrefab(Prefab prefab)
    {
      var brainData = BrainDataForPrefab(prefab);
      brainData.RemovePrefab(prefab);
    }

    public void RemoveValueDefinition(ValueDefinition valueDefinition)
    {
      var brainData = BrainDataForValueDefinition(valueDefinition);
      brainData.RemoveValueDefinition(valueDefinition);
    }

    public GameObjectSlot AddSlot(BrainData brainData, string slotName)
    {
      var slot = brainData.AddSlot(slotName);
      // Refreshing gives the new slot its row in sorted position, with its type's default value.
      RefreshSlotValues();
      return slot;
    }

    /// <summary>
    /// Add a particle prefab.
    ///
    /// Has the side effect of completing the created-a-custom-block Achievement.
    /// </summary>
    /// <param name="brainData">The BrainData to add the prefab to.</param>
    /// <param name="prefabName">The name of the particle prefab. Does not need to be unique</param>
    /// <param name="arity">The arity (1, 2, or 3) of the particle.</param>
    public Prefab AddParticlePrefab(BrainData brainData, string prefabName, int arity)
    {
      var result = brainData.AddParticlePrefab(prefabName, arity);
      AchievementStore.SetCompleted("created-a-custom-block");

      return result;
    }

    /// <summary>
    /// Add a value definition.
    ///
    /// Has the side effect of completing the created-a-custom-value Achievement.
    /// </summary>
    /// <param name="brainData">The BrainData to add the value definition to.</param>
    /// <param name="definitionName">The name of the value definition. Does not need to be unique.</param>
    /// <param name="arity">The arity (1, 2, or 3) of the value definition.</param>
    public ValueDefinition AddValueDefinition(BrainData brainData, string definitionName, int arity)
    {
      var result = brainData.AddValueDefinition(definitionName, arity);
      AchievementStore.SetCompleted("created-a-custom-value");

      return result;
    }

    /// <summary>
    /// Rewrites the rows this BrainData owns, compared by reference, from oldName to the slot's
    /// current name. It does not re-sort; DidRenameSlot does the same rename and then sorts.
    /// </summary>
    public void OnSlotRename(IBrainData brainData, GameObjectSlot slot, string oldName)
    {
      for (int i = 0; i < SlotNameMap.Length; i++)
        if (SlotNameMap[i] == oldName && SlotOwners[i] == brainData)
          SlotNameMap[i] = slot.Name;
    }

    /// <summary>
    /// Materializes each implication JSON of every non-null BrainData that passes brainDataPred,
    /// then walks every particle in preorder. The result is cleared when any particle fails
    /// particlePred. With no BrainDatas, or none that pass, the result is true.
    /// </summary>
    [ProfilerZone("Brain::AllParticlesInBrainDatas")]
    public bool AllParticlesInBrainDatas(Predicate<Particle> particlePred, Predicate<BrainData> brainDataPred)
    {
      bool result = true;
      var bds = BrainDatas.Where(bd => bd != null);
      foreach (var bd in bds)
      {
        if (!brainDataPred(bd)) continue;

        var impls = bd.Implications.Select(json => Materializer<MaterializerContext>.Materialize(json, new MaterializerContext(bd)));
        foreach (var impl in impls)
        {
          foreach (var particle in impl.Particles.SelectMany(p1 => p1.PreorderTraversal()))
          {
            if (!particlePred(particle))
              result = false;
          }

          // The loops do not break out on the first failure, so OnRemove runs for every
          // implication that was materialized.
          impl.OnRemove();
        }
      }

      return result;
    }

    public bool AllParticles(Predicate<Particle> pred)
    {
      return AllParticlesInBrainDatas(pred, bd => true);
    }

    /// <summary>
    /// For each particle in the preorder walk, a slot set already stored for that particle in
    /// UnityMaterializerCache is used if present. Otherwise the particle overload computes the set
    /// and it is stored. Push and Pop bracket the whole walk.
    /// </summary>
    public void GatherSlots(IBrainData owner, Implication impl, HashSet<SlotReference> accumulator)
    {
      UnityMaterializerCache.Push();
      foreach (var p in impl.Particles.SelectMany(p => p.PreorderTraversal()))
      {
        if (UnityMaterializerCache.HasCachedSlots(p))
        {
          accumulator.UnionWith(UnityMaterializerCache.GetCachedSlots(p));
        }
        else
        {
          var set = new HashSet<SlotReference>();
          GatherSlots(owner, p, set);
          UnityMaterializerCache.AddCachedSlots(p, set);
          accumulator.UnionWith(set);
        }
      }
      UnityMaterializerCache.Pop();
    }

    [ProfilerZone("Brain::GatherSlots")]
    public void GatherSlots(IBrainData owner, Particle p, HashSet<SlotReference> accumulator)
    {
      UnityMaterializerCache.Push();
      // The finally block pops the cache even on the early returns below, so every Push is
      // matched.
      try
      {
        if (p is SlotMacroParticle)
        {
          var smp = (SlotMacroParticle)p;
          accumulator.Add(new SlotReference(smp.BrainData, smp.Slot.Name));
        }
        else if (p is PrefabMacroParticle)
        {
          var pmp = (PrefabMacroParticle)p;

          if (pmp.BrainData == owner)
            return; // Don't search a brain data if it's the root

          // Only the top-level particles of each formula are checked for the same prefab. A
          // formula that matches is then gathered as a whole, with the prefab's BrainData as the
          // new owner.
          var compatibleImpls = pmp.BrainData.Formulas.Where(subImpl => subImpl.Particles.OfType<PrefabMacroParticle>().Any(subPmp => subPmp.Prefab == pmp.Prefab));
          foreach (var compatibleImpl in compatibleImpls)
          {
            GatherSlots(pmp.BrainData, compatibleImpl, accumulator);
          }
        }
        else if (p is ValueDefinitionMacroParticle)
        {
          var vdmp = (ValueDefinitionMacroParticle)p;

          if (vdmp.BrainData == owner)
            return; // Don't search a brain data if it's the root

          var definitionParticle = vdmp.GetDefinitionParticle();
          if (definitionParticle == null) return;

          // Given a definition whose Left names this definition and whose Right is an expression,
          // the slots come from Right; the reverse orientation is handled next. If both sides name
          // the definition, both sides are gathered.
          if (
            definitionParticle.Left is ValueDefinitionMacroParticle &&
            ((ValueDefinitionMacroParticle)definitionParticle.Left).Definition == vdmp.Definition)
          {
            GatherSlots(vdmp.BrainData, definitionParticle.Right, accumulator);
          }

          if (
            definitionParticle.Right is ValueDefinitionMacroParticle &&
            ((ValueDefinitionMacroParticle)definitionParticle.Right).Definition == vdmp.Definition)
          {
            GatherSlots(vdmp.BrainData, definitionParticle.Left, accumulator);
          }
        }
        else if (p.HasChildren)
        {
          foreach (var child in p.Children)
            GatherSlots(owner, child, accumulator);
        }
      }
      finally
      {
        UnityMaterializerCache.Pop();
      }
    }

    /// <summary>
    /// Collects every slot reference from each non-null BrainData's declared slots and from the
    /// slots its formulas reach. Any reference without a row is inserted, then rows whose reference
    /// is no longer collected are removed. Rows that already exist keep their stored values.
    /// </summary>
    public void RefreshSlotValues()
    {
      if (BrainDatas == null) return;

      // Owners and names then start empty, and every collected slot is reinserted below with
      // default values.
      if (SlotOwners == null || SlotNameMap == null || SlotOwners.Length != SlotNameMap.Length)
      {
        SlotOwners = new BrainData[0];
        SlotNameMap = new string[0];
      }

      var allSlots = new HashSet<SlotReference>();
      UnityMaterializerCache.Push();
      foreach (var bd in BrainDatas.Where(bd => bd != null))
      {
        foreach (var slot in bd.GameObjectSlots)
          allSlots.Add(new SlotReference(bd, slot.Name));

        foreach (var impl in bd.Formulas)
          GatherSlots(bd, impl, allSlots);
      }
      UnityMaterializerCache.Pop();

      foreach (var sr in allSlots)
      {
        // InsertSlot returns without change when the row already exists, so refreshing never
        // resets a value the user has set.
        InsertSlot(sr.BrainData, sr.BrainData.SlotWithName(sr.SlotName));
      }

      // The index advances only when a row is kept, because a removal shifts the next row into i.
      // With rows [A, B, C] and B stale: i=0 keeps A, i=1 removes B leaving [A, C], and i=1 then
      // keeps C.
      for (int i = 0; i < SlotOwners.Length; )
      {
        if (allSlots.Contains(new SlotReference(SlotOwners[i], SlotNameMap[i])))
        {
          i++;
        }
        else
        {
          RemoveSlotValue(i);
          // RemoveSlotValue shifts the rows left and blanks the last one; this resize then drops
          // that blank row.
          ResizeSlotValues(SlotOwners.Length - 1);
        }
      }
    }

    /// <summary>
    /// Renames rows by owner reference and old name, then re-sorts that owner's block. The new name
    /// can change the order: [alpha, gamma] with alpha renamed to zeta becomes [gamma, zeta].
    /// </summary>
    public void DidRenameSlot(BrainData brainData, GameObjectSlot slot, string oldName)
    {
      // Rename the index map

      for (int i = 0; i < SlotNameMap.Length; i++)
      {
        if (SlotOwners[i] == brainData && SlotNameMap[i] == oldName)
          SlotNameMap[i] = slot.Name;
      }

      // Sort
      SortSlotsWithOwner(brainData);
    }

    /// <summary>
    /// Scans for the first row that sorts after (owner name, slot name) and inserts there,
    /// appending when none does. Example: rows (A,x), (B,y) and a new (A,z): row 0 has the same
    /// owner and z sorts after x; row 1 has B after A, so the new row goes in at 1. Because rows
    /// are sorted, an existing match is met before the insertion point.
    /// </summary>
    private void InsertSlot(IBrainData brainData, GameObjectSlot slot)
    {
      for (int i = 0; i < SlotOwners.Length; i++)
      {
        if (brainData.Name == SlotOwners[i].Name && slot.Name == SlotNameMap[i])
          return;

        // Sorted first by BrainData then by slot name
        if (brainData.Name.CompareTo(SlotOwners[i].Name) < 0 ||
            (brainData.Name == SlotOwners[i].Name &&
                slot.Name.CompareTo(SlotNameMap[i]) < 0))
        {
          InsertSlotAt(brainData, slot, i);
          return;
        }
      }

      InsertSlotAt(brainData, slot, SlotOwners.Length);
    }

    /// <summary>
    /// Finds the first contiguous run of rows owned by this BrainData and exchange-sorts it by slot
    /// name, swapping whole rows. When the owner has no rows, both bounds stay -1 and the loop does
    /// nothing.
    /// </summary>
    private void SortSlotsWithOwner(BrainData brainData)
    {
      int startIndex = -1;
      int endIndex = -1;
      for (int i = 0; i < SlotOwners.Length; i++)
      {
        if (startIndex == -1 && SlotOwners[i] == brainData)
          startIndex = i;

        if (startIndex != -1 && SlotOwners[i] != brainData)
        {
          endIndex = i;
          break;
        }
      }

      // The run reaches the last row, so it ends at the array length.
      if (startIndex != -1 && endIndex == -1)
        endIndex = SlotOwners.Length;

      // Sort the slots of this owner by name
      for (int i = startIndex; i < endIndex; i++)
      {
        for (int j = i + 1; j < endIndex; j++)
        {
          if (SlotNameMap[i].CompareTo(SlotNameMap[j]) > 0)
          {
            SwapSlots(i, j);
          }
        }
      }
    }

    private void ArraySwap<T>(T[] a, int i1, int i2)
    {
      var tmp = a[i1];
      a[i1] = a[i2];
      a[i2] = tmp;
    }

    /// <summary>
    /// Swaps the row in all twelve arrays, so each value stays with its name and owner.
    /// </summary>
    private void SwapSlots(int i1, int i2)
    {
      ArraySwap(SlotOwners, i1, i2);
      ArraySwap(SlotNameMap, i1, i2);
      ArraySwap(SlotBooleanValues, i1, i2);
      ArraySwap(SlotStringValues, i1, i2);
      ArraySwap(SlotSingleValues, i1, i2);
      ArraySwap(SlotInt32Values, i1, i2);
      ArraySwap(SlotVector2Values, i1, i2);
      ArraySwap(SlotVector3Values, i1, i2);
      ArraySwap(SlotVector4Values, i1, i2);
      ArraySwap(SlotRectValues, i1, i2);
      ArraySwap(SlotColorValues, i1, i2);
      ArraySwap(SlotObjectValues, i1, i2);
    }

    /// <summary>
    /// Grows every array by one and shifts the rows after index one place right. It then writes the
    /// new name and owner and resets the row's values to defaults. brainData must be a BrainData,
    /// since the owner array stores that type.
    /// </summary>
    private void InsertSlotAt(IBrainData brainData, GameObjectSlot slot, int index)
    {
      // Grow the arrays
      ResizeSlotValues(SlotOwners.Length + 1);

      // Move all the elements after insertion index out one

      for (int i = SlotOwners.Length - 1; i > index; i--)
      {
        SlotBooleanValues[i] = SlotBooleanValues[i - 1];
        SlotStringValues[i] = SlotStringValues[i - 1];
        SlotSingleValues[i] = SlotSingleValues[i - 1];
        SlotInt32Values[i] = SlotInt32Values[i - 1];
        SlotVector2Values[i] = SlotVector2Values[i - 1];
        SlotVector3Values[i] = SlotVector3Values[i - 1];
        SlotVector4Values[i] = SlotVector4Values[i - 1];
        SlotRectValues[i] = SlotRectValues[i - 1];
        SlotColorValues[i] = SlotColorValues[i - 1];
        SlotObjectValues[i] = SlotObjectValues[i - 1];
        SlotNameMap[i] = SlotNameMap[i - 1];
        SlotOwners[i] = SlotOwners[i - 1];
      }

      // Insert new slot

      SlotNameMap[index] = slot.Name;
      SlotOwners[index] = (BrainData)brainData;
      ResetSlotValue(index);
    }

    /// <summary>
    /// Looks up the slot by name in its owner. Only the array matching the slot's Type gets
    /// GetDefaultValue; the rest are set to zero, false or null. A float slot with default 2.5 gets
    /// 2.5 in SlotSingleValues, false in SlotBooleanValues and null in SlotStringValues. A missing
    /// owner or slot leaves every array at zero or null.
    /// </summary>
    private void ResetSlotValue(int i)
    {
      var slot = SlotOwners[i] == null ? null : SlotOwners[i].SlotWithName(SlotNameMap[i]);
      bool hasSlot = slot != null;

      SlotBooleanValues[i] = hasSlot && slot.Type == typeof(bool) && (bool)slot.GetDefaultValue();
      SlotStringValues[i]  = !hasSlot || slot.Type != typeof(string)  ? null : (string)slot.GetDefaultValue();
      SlotSingleValues[i]  = !hasSlot || slot.Type != typeof(float)   ? 0    : (float)slot.GetDefaultValue();
      SlotInt32Values[i]   = !hasSlot || slot.Type != typeof(int)     ? 0    : (int)slot.GetDefaultValue();
      SlotVector2Values[i] =  hasSlot && slot.Type == typeof(Vector2) ? (Vector2)slot.GetDefaultValue() : new Vector2();
      SlotVector3Values[i] =  hasSlot && slot.Type == typeof(Vector3) ? (Vector3)slot.GetDefaultValue() : new Vector3();
      SlotVector4Values[i] =  hasSlot && slot.Type == typeof(Vector4) ? (Vector4)slot.GetDefaultValue() : new Vector4();
      SlotRectValues[i]    =  hasSlot && slot.Type == typeof(Rect)    ? (Rect)slot.GetDefaultValue()    : new Rect();
      SlotColorValues[i]   =  hasSlot && slot.Type == typeof(Color)   ? (Color)slot.GetDefaultValue()   : new Color();
      SlotObjectValues[i] = null;
    }

    /// <summary>
    /// Shifts the rows after index one place left without changing array lengths. The last row is
    /// left as a blank the caller must trim with ResizeSlotValues.
    /// </summary>
    private void RemoveSlotValue(int index)
    {
      for (int i = index + 1; i < SlotObjectValues.Length; i++)
      {
        SlotBooleanValues[i - 1] = SlotBooleanValues[i];
        SlotStringValues[i - 1] = SlotStringValues[i];
        SlotSingleValues[i - 1] = SlotSingleValues[i];
        SlotInt32Values[i - 1] = SlotInt32Values[i];
        SlotVector2Values[i - 1] = SlotVector2Values[i];
        SlotVector3Values[i - 1] = SlotVector3Values[i];
        SlotVector4Values[i - 1] = SlotVector4Values[i];
        SlotRectValues[i - 1] = SlotRectValues[i];
        SlotColorValues[i - 1] = SlotColorValues[i];
        SlotObjectValues[i - 1] = SlotObjectValues[i];
        SlotNameMap[i - 1] = SlotNameMap[i];
        SlotOwners[i - 1] = SlotOwners[i];
      }

      // The last row still holds a copy of the old last slot at this point, so it is reset before
      // its name and owner are cleared.
      ResetSlotValue(SlotObjectValues.Length - 1);
      SlotNameMap[SlotNameMap.Length - 1] = null;
      SlotOwners[SlotNameMap.Length - 1] = null;
    }

    /// <summary>
    /// Array.Resize creates the array when it is null, fills new elements with default values, and
    /// drops the tail when shrinking. Sizing all twelve arrays here keeps their lengths equal.
    /// </summary>
    private void ResizeSlotValues(int newArrayLength)
    {
      Array.Resize(ref SlotBooleanValues, newArrayLength);
      Array.Resize(ref SlotStringValues, newArrayLength);
      Array.Resize(ref SlotSingleValues, newArrayLength);
      Array.Resize(ref SlotInt32Values, newArrayLength);
      Array.Resize(ref SlotVector2Values, newArrayLength);
      Array.Resize(ref SlotVector3Values, newArrayLength);
      Array.Resize(ref SlotVector4Values, newArrayLength);
      Array.Resize(ref SlotRectValues, newArrayLength);
      Array.Resize(ref SlotColorValues, newArrayLength);
      Array.Resize(ref SlotObjectValues, newArrayLength);
      Array.Resize(ref SlotNameMap, newArrayLength);
      Array.Resize(ref SlotOwners, newArrayLength);
    }

    /// <summary>
    /// The cache is static, so it is shared by every Brain in the process. Two brains that use the
    /// same BrainData set reuse one compiled type. FlushCachedData evicts the entries made from a
    /// Brain's BrainDatas.
    /// </summary>
    private static List<CachedCompilation> _compilationCache;

    /// <summary>
    /// Returns the first cached brain whose BrainData set equals this Brain's set, or null. Order
    /// and duplicates do not matter: [A, B] matches a cached {B, A}, but [A] does not match {A, B}.
    /// </summary>
    private ICompiledBrain GetCachedCompilation()
    {
      if (_compilationCache == null)
        _compilationCache = new List<CachedCompilation>();

      var hashSet = new HashSet<BrainData>(BrainDatas);
      for (int i = 0; i < _compilationCache.Count; i++)
      {
        if (_compilationCache[i].BrainDatas.SetEquals(hashSet))
          return _compilationCache[i].CompiledBrain;
      }

      return null;
    }

    /// <summary>
    /// No duplicate check is made; Compile reaches this only after GetCachedCompilation has
    /// returned null.
    /// </summary>
    private void SaveCachedCompilation(ICompiledBrain brain)
    {
      if (_compilationCache == null)
        _compilationCache = new List<CachedCompilation>();

      _compilationCache.Add(new CachedCompilation(BrainDatas, brain));
    }

    /// <summary>
    /// {0} is filled with the game object's name. It is logged when a precompiled table is loaded
    /// but this Brain has no token.
    /// </summary>
    private const string PrecompilationErrorMessage =
      "====================================================================\r\n" +
      "Brain Builder says:\r\n" +
      "{0} has not been precompiled!\r\n" +
      "\r\n" +
      "Brain Builder uses .NET's JIT compiler for maximum performance when executing your brains. Since iOS doesn't have a built in JIT you need to precompile the brains. Simply click the \"Precompile\" button in the Brain Builder toolbar before building for iOS. This message will disappear and your project run as expected.\r\n" +
      "====================================================================";
    // Brain's compile pipeline has three stages:
    // - If the current platform is iOS, we expect it to find the brain in the precompiled storage.
    // - If there is a cached compilation of the current brain, we can use that.
    // - We can compile the brain using the JIT frontend.
    private void Compile()
    {
      // Once a compiled brain is held, later calls return immediately, until FlushCachedData drops
      // it and compiles again.
      if (_brain != null) return;

      // AOT Compilation is used by default on iOS when Brain Builder exports
      var typesTableType = Type.GetType("TypeStorage, PrecompiledBrains");
      // Type.GetType returns null when no loaded assembly defines the type, which skips the
      // precompiled path.
      if (typesTableType != null)
      {
        if (PrecompilationToken == 0)
        {
          Debug.LogError(string.Format(PrecompilationErrorMessage, this.gameObject.name));
          return;
        }

        // Both tables are static fields keyed by PrecompilationToken. Dictionary lookup throws if
        // the token is absent, so the token must be one written to both tables.
        var typesTable = (Dictionary<int, Type>)typesTableType.GetField("TypeStorage").GetValue(null);
        var lastModifiedTable = (Dictionary<int, DateTime>)typesTableType.GetField("LastModifiedStorage").GetValue(null);

        var lastModified = lastModifiedTable[PrecompilationToken];

        // When any BrainData was modified after the precompiled timestamp, the stored type is
        // skipped and the later stages can build a fresh one.
        if (this.LastModified > lastModified)
        {
          Debug.LogWarning($"Brain {name} has been modified since it was last precompiled, ignoring the precompiled one.");
        }
        else
        {
          var type = typesTable[PrecompilationToken];

          _brain = (ICompiledBrain)Activator.CreateInstance(type);
        }
      }

      // An iOS player has no later stage, so a missing or stale precompiled brain leaves this
      // Brain inert.
      if (_brain == null && Application.platform == RuntimePlatform.IPhonePlayer)
      {
        Debug.LogError($"Brain {name} has not been precompiled!");
        return;
      }

      // See if someone else compiled this brain already
      if (_brain == null)
      {
        _brain = GetCachedCompilation();
      }

      if (_brain == null)
      {
        // Named after the component's object. CompileFormulas adds one method per event, and
        // CreateType produces the type that is instantiated.
        var compiler = new Frontend(name + "_Brain", typeof(object), false);
        CompileFormulas(compiler);
        _brain = (ICompiledBrain)Activator.CreateInstance(compiler.CreateType());

        // Stored so that any other Brain with the same BrainData set takes the cached instance
        // instead of compiling.
        SaveCachedCompilation(_brain);
      }

      // Reached only once _brain is set, so every forwarded message has a runtime info to stamp.
      _ri = new RuntimeInfo(new Constant[0], null, new Set[0], new SynoTor.Unity.UnityEnvironment());
    }

    /// <summary>
    /// Emits one method per UnityGameEvent, plus a trailing null event that becomes the Update
    /// method. Each method's constants are ThisConstant followed by one constant per event argument
    /// type, named after that type.
    /// </summary>
    public void CompileFormulas(Frontend compiler)
    {
      foreach (var evt in UnityGameEvent.AllEvents.Concat(new UnityGameEvent[] { null }))
      {
        var constants = new Constant[] { ThisConstant };

        if (evt != null)
          constants = constants.Concat(evt.ArgTypes.Select(t => new Constant(t.Name, t))).ToArray();

        var program = FormulaNodeConverter.ConvertBrain(this, constants, evt);

        // Hack to make OnRenderImage work since it needs to copy it's input into it's output.
        if (program.Formulas.Length == 0 && evt != null && evt.Name == "OnRenderImage")
        {
          program = CreateOnRenderImageStub(program, constants);
        }

        compiler.AddMethod(program, evt == null ? "Update" : evt.Name, constants);
      }

      // The generated type implements ICompiledBrain, which is what Compile casts each instance
      // to.
      compiler.AddInterfaceImplementation(typeof(ICompiledBrain));
    }

    /// <summary>
    /// A problem over the same constants whose one rule copies the source texture (constant 1) into the
    /// destination (constant 2) now.
    /// </summary>
    private Problem CreateOnRenderImageStub(Problem program, Constant[] constants)
    {
      // Picks the Graphics.Blit overload that takes a Texture and a RenderTexture. constants needs
      // at least three entries: this, then source and destination.
      var blit = typeof(Graphics).GetMethod("Blit", new[] { typeof(Texture), typeof(RenderTexture) });
      // The action occurs at the variable bound by the universal quantifier over the time point
      // below, so the copy holds at every tick.
      var copy = new AtomicActionOccurrenceFormulaNode(new VariableTermNode(0, 0),
        new FunctionApplicationTermNode(blit, new ITermNode[] { new ConstantTermNode(constants[1]), new ConstantTermNode(constants[2]) }));
      var now = new VariableInfo(VariableTypeKind.Timepoint, null, null);
      return new Problem(constants, program.Sets, new QuantifierFormulaNode(QuantifierKind.Universal, copy, new[] { now }));
    }

    /// <summary>
    /// Checks usage across all BrainDatas, so an item that another included brain references is
    /// kept. ToArray takes each list before any removal changes it. Each check re-materializes
    /// every implication of every BrainData.
    /// </summary>
    public void RemoveUnusedBrainDataItems()
    {
      foreach (var bd in BrainDatas.Where(bd => bd != null))
      {
        foreach (var slot in bd.GameObjectSlots.Where(s => !IsSlotInstantiated(s)).ToArray())
          RemoveSlot(slot);
        foreach (var prefab in bd.ParticlePrefabs.Where(p => !IsPrefabInstantiated(p)).ToArray())
          RemovePrefab(prefab);
        foreach (var definition in bd.ValueDefinitions.Where(d => !IsValueDefinitionInstantiated(d)).ToArray())
          RemoveValueDefinition(definition);
      }
    }

    private void InitBrainDatas()
    {
      BrainDatas = new BrainData[0];
    }

    private void OnPropertyDidChange(string property)
    {
      PropertyDidChange.Emit(this, property);
    }

    private BrainData BrainDataForSlot(GameObjectSlot slot)
    {
      // The first non-null BrainData that holds this exact slot object, or null when none does.
      return BrainDatas.FirstOrDefault(bd => bd != null && bd.GameObjectSlots.Any(s => s == slot));
    }

    private BrainData BrainDataForPrefab(Prefab prefab)
    {
      return BrainDatas.FirstOrDefault(bd => bd != null && bd.ParticlePrefabs.Any(p => p == prefab));
    }

    private BrainData BrainDataForValueDefinition(ValueDefinition definition)
    {
      return BrainDatas.FirstOrDefault(bd => bd != null && bd.ValueDefinitions.Any(d => d == definition));
    }

    /// <summary>
    /// Every message handler below follows this pattern: it does nothing until a brain is compiled,
    /// stamps CurrentTick with Time.time, and forwards the call with the owning GameObject plus any
    /// Unity arguments.
    /// </summary>
    public void Update()
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.Update(_ri, this.gameObject);
    }

    public void LateUpdate()
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.LateUpdate(_ri, this.gameObject);
    }

    public void FixedUpdate()
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.FixedUpdate(_ri, this.gameObject);
    }

    public void OnMouseEnter()
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnMouseEnter(_ri, this.gameObject);
    }

    public void OnMouseOver()
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnMouseOver(_ri, this.gameObject);
    }

    public void OnMouseExit()
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnMouseExit(_ri, this.gameObject);
    }

    public void OnMouseDown()
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnMouseDown(_ri, this.gameObject);
    }

    public void OnMouseUp()
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnMouseUp(_ri, this.gameObject);
    }

    public void OnMouseUpAsButton()
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnMouseUpAsButton(_ri, this.gameObject);
    }

    public void OnMouseDrag()
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnMouseDrag(_ri, this.gameObject);
    }


    public void OnTriggerEnter(Collider c)
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      // The collider is passed as an extra argument after the GameObject.
      _brain.OnTriggerEnter(_ri, this.gameObject, c);
    }


    public void OnTriggerExit(Collider c)
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnTriggerExit(_ri, this.gameObject, c);
    }


    public void OnTriggerStay(Collider c)
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnTriggerStay(_ri, this.gameObject, c);
    }


    public void OnCollisionEnter(Collision c)
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnCollisionEnter(_ri, this.gameObject, c);
    }


    public void OnCollisionExit(Collision c)
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnCollisionExit(_ri, this.gameObject, c);
    }


    public void OnCollisionStay(Collision c)
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnCollisionStay(_ri, this.gameObject, c);
    }

    public void OnControllerColliderHit(ControllerColliderHit h)
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnControllerColliderHit(_ri, this.gameObject, h);
    }


    public void OnJointBreak(float f)
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnJointBreak(_ri, this.gameObject, f);
    }


    public void OnParticleCollision(GameObject o)
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnParticleCollision(_ri, this.gameObject, o);
    }

    public void OnBecameVisible()
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnBecameVisible(_ri, this.gameObject);
    }

    public void OnBecameInvisible()
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnBecameInvisible(_ri, this.gameObject);
    }

    public void OnLevelWasLoaded(int l)
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnLevelWasLoaded(_ri, this.gameObject, l);
    }

    /// <summary>
    /// The first enable happens before Start compiles anything and is skipped here; Start calls the
    /// compiled OnEnable instead. Later enables reach the compiled brain.
    /// </summary>
    public void OnEnable()
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnEnable(_ri, this.gameObject);
    }

    public void OnDisable()
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnDisable(_ri, this.gameObject);
    }

    public void OnDestroy()
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnDestroy(_ri, this.gameObject);
    }

    public void OnPreCull()
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnPreCull(_ri, this.gameObject);
    }

    public void OnPreRender()
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnPreRender(_ri, this.gameObject);
    }

    public void OnPostRender()
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnPostRender(_ri, this.gameObject);
    }

    public void OnRenderObject()
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnRenderObject(_ri, this.gameObject);
    }

    public void OnWillRenderObject()
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnWillRenderObject(_ri, this.gameObject);
    }

    public void OnGUI()
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnGUI(_ri, this.gameObject);
    }

    /// <summary>
    /// The source and destination are passed on as the event's argument constants. For a brain with
    /// no OnRenderImage rules, the compiled stub blits the source into the destination.
    /// </summary>
    public void OnRenderImage(RenderTexture s, RenderTexture d)
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnRenderImage(_ri, this.gameObject, s, d);
    }

    public void OnDrawGizmosSelected()
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnDrawGizmosSelected(_ri, this.gameObject);
    }

    public void OnDrawGizmos()
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnDrawGizmos(_ri, this.gameObject);
    }

    public void OnApplicationPause(bool b)
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnApplicationPause(_ri, this.gameObject, b);
    }

    public void OnApplicationFocus(bool b)
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnApplicationFocus(_ri, this.gameObject, b);
    }

    public void OnApplicationQuit()
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnApplicationQuit(_ri, this.gameObject);
    }

    public void OnPlayerConnected(NetworkPlayer p)
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnPlayerConnected(_ri, this.gameObject, p);
    }

    public void OnServerInitialized()
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnServerInitialized(_ri, this.gameObject);
    }

    public void OnConnectedToServer()
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnConnectedToServer(_ri, this.gameObject);
    }

    public void OnPlayerDisconnected(NetworkPlayer p)
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnPlayerDisconnected(_ri, this.gameObject, p);
    }

    public void OnDisconnectedFromServer(NetworkDisconnection i)
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnDisconnectedFromServer(_ri, this.gameObject, i);
    }

    public void OnFailedToConnect(NetworkConnectionError i)
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnFailedToConnect(_ri, this.gameObject, i);
    }

    public void OnFailedToConnectToMasterServer(NetworkConnectionError i)
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnFailedToConnectToMasterServer(_ri, this.gameObject, i);
    }

    public void OnMasterServerEvent(MasterServerEvent i)
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnMasterServerEvent(_ri, this.gameObject, i);
    }

    public void OnNetworkInstantiate(NetworkMessageInfo i)
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnNetworkInstantiate(_ri, this.gameObject, i);
    }

    /// <summary>
    /// The stream and message info are passed through after the GameObject, in Unity's order.
    /// </summary>
    public void OnSerializeNetworkView(BitStream b, NetworkMessageInfo i)
    {
      if (_brain == null) return;
      _ri.CurrentTick = Time.time;
      _brain.OnSerializeNetworkView(_ri, this.gameObject, b, i);
    }

    #endregion

  }
}
