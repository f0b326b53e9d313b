/*
 * Turns decoded JSON particle descriptions into Unity macro particles, choosing the kind from the
 * "Class" key. Each case that holds a reference first finds its owning brain data through
 * GetBrainData, then looks up the named prefab, slot or value definition. When either lookup
 * returns null, it falls back to an unknown-reference particle. Nested arguments go back through
 * CommonParticleMaterializer.RecurseMaterialize with the same context, and every particle built
 * here passes through PostCreate with its props. The context carries the brain data being loaded,
 * which acts as the owner when a particle names none.
 */
using System;
using SimpleJSON;
using System.Linq;
using UnityEngine;
using BrainBuilder.Common.Data;
using BrainBuilder.Unity.Model;
using BrainBuilder.Unity.Macros;
using BrainBuilder.Common.Storage;

namespace BrainBuilder.Unity.Storage
{

  /// <summary>
  /// Holds the brain data being loaded, so that references without their own "BrainData" key
  /// resolve against it.
  /// </summary>
  public class MaterializerContext
  {
    public readonly BrainData BrainData;

    public MaterializerContext(BrainData brainData)
    {
      BrainData = brainData;
    }
  }
  public class UnityMacroMaterializer : IParticleMaterializer
  {
    /// <summary>
    /// The context argument must be a MaterializerContext; any other type throws an
    /// InvalidCastException.
    /// </summary>
    public Particle Materialize<T> (JObject props, T rawContext)
    {
      // C# will not cast a generic parameter straight to a class type, so the value is boxed to
      // object first.
      var context = (MaterializerContext)(object)rawContext;

      string className = (string)props["Class"];
      if (className != null)
        switch (className) {

          case "PrefabMacroParticle":
          {
                var brainData = GetBrainData(props,context);
                if (brainData == null) {
                  // When a referenced brain data or prefab cannot be found, an unknown-reference
                  // placeholder keeps the arguments, so the loaded tree stays intact instead of
                  // failing.
                  return CreateUnknownReference<MaterializerContext>(ReferenceKind.Prefab, props, context);
                }
                // The stored argument count sets the arity of the name lookup, so one base name
                // with a different number of arguments resolves to a different prefab, or to none.
                var prefab = PrefabWithName(brainData, (string)props["PrefabName"],props["Arguments"].ArrayValue.Count);
                if (prefab == null) {
                    return CreateUnknownReference<MaterializerContext>(ReferenceKind.Prefab, props, context);
                }
                // Arguments are materialized only after the prefab is found, and nested particles
                // receive the same context.
                return CommonParticleMaterializer.PostCreate(props,new PrefabMacroParticle(
                  brainData,
                  prefab,
                  props["Arguments"].ArrayValue.Select( 
                    delegate(JObject arg) {
                      return CommonParticleMaterializer.RecurseMaterialize(arg, context);
                    }).ToArray()
                ));
              }
          case "SlotMacroParticle":
              {
                var brainData = GetBrainData(props,context);
                if (brainData == null) {
                  return CreateUnknownReference<MaterializerContext>(ReferenceKind.Slot, props, context);
                }
                // Slots match their exact stored name, with no arity suffix, unlike prefabs and
                // value definitions.
                var slot = brainData.SlotWithName((string)props["SlotName"]);
                if (slot == null) {
                  return CreateUnknownReference<MaterializerContext>(ReferenceKind.Slot, props, context);
                }
                return CommonParticleMaterializer.PostCreate(props,new SlotMacroParticle(brainData, slot));
              }
          // The reference kind is stored as an integer and cast back to the enum; a saved
          // placeholder is reloaded as it is, without retrying the original lookup.
          case "UnknownReferenceParticle":
            return CommonParticleMaterializer.PostCreate(props,new UnknownReferenceParticle(
              (ReferenceKind)(int)props["ReferenceKind"],
              props["Arguments"].ArrayValue.Select( delegate(JObject arg) {
                return CommonParticleMaterializer.RecurseMaterialize(arg, context);
              }).ToArray()
            ));
          case "ValueDefinitionMacroParticle":
                {
                  var brainData = GetBrainData(props,context);
                  if (brainData == null) {
                    return CreateUnknownReference<MaterializerContext>(ReferenceKind.ValueDefinition, props, context);
                  }
                  // Uses the same arity-based name lookup as prefabs, driven by the stored
                  // argument count.
                  var definition = ValueDefinitionWithName(brainData, (string)props["DefinitionName"],props["Arguments"].ArrayValue.Count);
                  if (definition == null) {
                      return CreateUnknownReference<MaterializerContext>(ReferenceKind.ValueDefinition, props, context);
                  }
                  return CommonParticleMaterializer.PostCreate(
                     props,new ValueDefinitionMacroParticle(
                     brainData,
                     definition,
                     props["Arguments"].ArrayValue.Select( delegate(JObject arg) {
                       return CommonParticleMaterializer.RecurseMaterialize(arg, context);
                     }).ToArray()
				 ));
                }
          case "EventMacroParticle":
            // Array.Find returns null when no event has the stored name, so the particle is then
            // built with a null event rather than an unknown-reference placeholder.
            return CommonParticleMaterializer.PostCreate(props,new EventMacroParticle(
              Array.Find( UnityGameEvent.AllEvents, (UnityGameEvent e) => e.Name == (string)props["EventName"]),
              props["Arguments"].ArrayValue.Select( delegate(JObject arg) {
                return CommonParticleMaterializer.RecurseMaterialize(arg, context);
              }).ToArray()
            ));
          case "ExternalSlotMacroParticle":
              {
                var brainData = GetBrainData(props,context);
                if (brainData == null) {
                  // The fallback carries over only an "Arguments" key, so the operand stored under
                  // "Operand" is not kept in the placeholder.
                  return CreateUnknownReference<MaterializerContext>(ReferenceKind.Slot, props, context);
                }
                var slot = brainData.SlotWithName((string)props["SlotName"]);
                if (slot == null) {
                  return CreateUnknownReference<MaterializerContext>(ReferenceKind.Slot, props, context);
                }
                // The single operand is materialized with the same context, and only after the
                // slot lookup succeeds.
                return CommonParticleMaterializer.PostCreate(props,new ExternalSlotMacroParticle(brainData, slot,CommonParticleMaterializer.RecurseMaterialize(props["Operand"],context)));
              }
        }
			// Also reached when "Class" is missing, because a null class skips the switch.
			throw new ArgumentException("Unity materializer can not materialize particle of type " + (string)props["Class"],"props");
		}

		/// <summary>
		/// When "Arguments" is absent the placeholder gets an empty argument array, which is the
		/// case for slot references because they store none.
		/// </summary>
		Particle CreateUnknownReference<T> (ReferenceKind kind, JObject props, T context)
		{
      return CommonParticleMaterializer.PostCreate(props, new UnknownReferenceParticle(
        kind,
         (!props.ObjectValue.ContainsKey("Arguments") ? new Particle[0] : props["Arguments"].ArrayValue.Select(delegate(JObject arg) {
          return CommonParticleMaterializer.RecurseMaterialize(arg, context);
        })).ToArray()
      ));
		}

    /// <summary>
    /// Stored names may lack the argument suffix. With arity 2 and the name "Move", the lookup
    /// becomes "Move(%1,%2)". Existing percent signs are doubled first so they cannot be read as
    /// placeholders.
    /// </summary>
    static Prefab PrefabWithName(BrainData brainData, string name, int arity)
    {
      // A name that already holds "%1" is searched unchanged, and so is any name with arity 0; for
      // example, "Idle" with no arguments stays "Idle".
      if (arity > 0 && name.IndexOf("%1") == -1) {
        var argNames = string.Join(",", Enumerable.Range(1, arity).Select((int i) => "%" + i).ToArray());
        name = name.Replace("%","%%") + "(" + argNames + ")";
      }
      return brainData.PrefabWithName(name);
    }

    /// <summary>
    /// Builds names the same way as ValueDefinition.AddParamsToName. For example, "A%" with one
    /// argument becomes "A%%" after doubling and then "A%%(%1)".
    /// </summary>
    static ValueDefinition ValueDefinitionWithName(BrainData brainData, string name, int arity)
    {
      if (arity > 0 && name.IndexOf("%1") == -1) {
        var argNames = string.Join(",", Enumerable.Range(1, arity).Select((int i) => "%" + i).ToArray());
        name = name.Replace("%","%%") + "(" + argNames + ")";
      }
      return brainData.ValueDefinitionWithName(name);
    }

    /// <summary>
    /// A particle without an explicit "BrainData" key refers to the brain data being loaded.
    /// Otherwise the name is looked up in the repository, which may return null.
    /// </summary>
    BrainData GetBrainData (JObject props, MaterializerContext context)
		{
      // Whether the key is present decides the owner; the key's value is not checked here.
      if (!props.ObjectValue.ContainsKey("BrainData")) {
        return context.BrainData;
      }
      // The value is read as a brain data name, and a null result sends every caller to its
      // unknown-reference fallback.
      return BrainDataRepository.ByName((string)props["BrainData"]);
		}
	}
}
