/*
 * Serializes the Unity macro particles into string-keyed dictionaries. Referenced objects such as
 * events, slots, prefabs, definitions and brain data are stored by name, while child particles
 * (arguments and the operand) are serialized recursively through this visitor. Every result passes
 * through UnityPostSerialize, which adds what the base PostSerialize adds plus the materializer
 * and class names.
 */
using System.Collections.Generic;

using BrainBuilder.Common;
using BrainBuilder.Common.Data;
using BrainBuilder.Common.Visitors;
using BrainBuilder.Unity.Interfaces;
using BrainBuilder.Unity.Macros;
using BrainBuilder.Unity.Storage;

namespace BrainBuilder.Unity.Visitors {
    public class UnityParticleSerializerVisitor : ParticleSerializerVisitor, IUnityParticleVisitor<Dictionary<string, object>> {
        public UnityParticleSerializerVisitor() {}

        public static void Init() {
            ParticleSerializerVisitor.CurrentFactory = delegate() {
                return new UnityParticleSerializerVisitor();
            };
        }

        public Dictionary<string, object> Visit(EventMacroParticle p) {
            return UnityPostSerialize(p, new Dictionary<string, object> {
                { "EventName", p.Event.Name },
                { "Arguments", VisitArguments(p.Arguments) }
            });
        }

        public Dictionary<string, object> Visit(ExternalSlotMacroParticle p) {
            return UnityPostSerialize(p, new Dictionary<string, object> {
                { "BrainData", p.BrainData.Name },
                { "SlotName", p.Slot.Name },
                { "Operand", p.Operand.Accept(this) }
            });
        }

        public Dictionary<string, object> Visit(PrefabMacroParticle p) {
            return UnityPostSerialize(p, new Dictionary<string, object> {
                { "PrefabName", p.Prefab.Name },
                { "Arguments", VisitArguments(p.Arguments) },
                { "BrainData", p.BrainData.Name }
            });
        }

        public Dictionary<string, object> Visit(SlotMacroParticle p) {
            return UnityPostSerialize(p, new Dictionary<string, object> {
                { "SlotName", p.Slot.Name },
                { "BrainData", p.BrainData.Name }
            });
        }

        public Dictionary<string, object> Visit(UnknownReferenceParticle p) {
            // The reference kind is stored as the enum value itself, not as a label.
            return UnityPostSerialize(p, new Dictionary<string, object> {
                { "ReferenceKind", p.ReferenceKind },
                { "Arguments", VisitArguments(p.Arguments) }
            });
        }

        public Dictionary<string, object> Visit(ValueDefinitionMacroParticle p) {
            return UnityPostSerialize(p, new Dictionary<string, object> {
                { "DefinitionName", p.Definition.Name },
                { "Arguments", VisitArguments(p.Arguments) },
                { "BrainData", p.BrainData.Name }
            });
        }

        /// <summary>
        /// Runs the base PostSerialize first, then sets Materializer to the full type name of
        /// UnityMacroMaterializer and Class to the particle's runtime type name without namespace.
        /// These two keys overwrite any same-named entries PostSerialize may have set. For a
        /// SlotMacroParticle, Class is "SlotMacroParticle".
        /// </summary>
        public static Dictionary<string, object> UnityPostSerialize(Particle p, Dictionary<string, object> props) {
            props = PostSerialize(p, props);
            props["Materializer"] = typeof(UnityMacroMaterializer).FullName;
            props["Class"] = p.GetType().Name;
            return props;
        }
    }
}
