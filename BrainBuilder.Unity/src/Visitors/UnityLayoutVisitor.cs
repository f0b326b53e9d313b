/*
 * Turns the Unity macro particles into layout tokens: plain strings for names and text, and
 * Subtoken entries for child particles. Prefab and value definition names act as format strings in
 * which %N places the Nth argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BrainBuilder.Common;
using BrainBuilder.Common.Data;
using BrainBuilder.Common.Visitors;
using BrainBuilder.Unity.Interfaces;
using BrainBuilder.Unity.Macros;

namespace BrainBuilder.Unity.Visitors {
    public class UnityLayoutVisitor : LayoutVisitor, IUnityParticleVisitor<LayoutToken[]> {
        protected UnityLayoutVisitor() {}

        /// <summary>
        /// Labels for unknown references; a ReferenceKind missing here makes the lookup throw
        /// KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<ReferenceKind, string> ReferenceLabels = new Dictionary<ReferenceKind, string>() { 
            { ReferenceKind.Type, "type" },
            { ReferenceKind.Method, "method" },
            { ReferenceKind.Slot, "slot" },
            { ReferenceKind.Prefab, "custom block" },
            { ReferenceKind.ValueDefinition, "custom value" }
        };

        public static void Init() {
            LayoutVisitor.CurrentFactory = () => new UnityLayoutVisitor();
        }

        public LayoutToken[] Visit(EventMacroParticle p) {
            return VisitArguments(new LayoutToken[] { p.Event.Name }, p.Arguments);
        }

        public LayoutToken[] Visit(ExternalSlotMacroParticle p) {
            // For an operand that lays out as enemy and a slot named Health, this gives the
            // operand token and then "'s Health".
            return new LayoutToken[] { Subtoken(p.Operand), "'s " + p.Slot.Name };
        }

        public LayoutToken[] Visit(PrefabMacroParticle p) {
            return VisitPositionalArguments(p.Prefab.Name, p.Arguments);
        }

        public LayoutToken[] Visit(SlotMacroParticle p) {
            return new LayoutToken[] { p.Slot.Name };
        }

        public LayoutToken[] Visit(UnknownReferenceParticle p) {
            return VisitArguments(new LayoutToken[] { "Unknown " + ReferenceLabels[p.ReferenceKind] }, p.Arguments);
        }

        public LayoutToken[] Visit(ValueDefinitionMacroParticle p) {
            return VisitPositionalArguments(p.Definition.Name, p.Arguments);
        }

        protected LayoutToken[] VisitArguments(IEnumerable<LayoutToken> prefix, ICollection<Particle> args) {
            // Puts "(" before the first argument and "," before each later one, so prefix f with
            // arguments a, b gives f ( a , b ). With no arguments, only the prefix is returned.
            var retVal = prefix.Concat(args.SelectMany((arg, i) => new LayoutToken[] { i == 0 ? "(" : ",", Subtoken(arg) }));
            if (args.Count > 0) {
                retVal = retVal.Concat(new LayoutToken[] { ")" });
            }
            return retVal.ToArray();
        }

        /// <summary>
        /// Scans the format string once, collecting literal text in buffer until a % followed by a
        /// digit starts an argument number, then collecting digits until a non-digit ends it.
        /// Numbers are 1-based: "Move %1 by %2" with arguments x, y yields "Move ", x, " by ", y. A
        /// number of 0 or above the argument count makes the index lookup throw.
        /// </summary>
        protected LayoutToken[] VisitPositionalArguments(string formatString, IList<Particle> args) {
            var retVal = new List<LayoutToken>();
            var argMode = false;
            var buffer = string.Empty;
            for (int i = 0; i < formatString.Length; i++) {
                if (argMode && !char.IsNumber(formatString[i])) {
                    int argnum = int.Parse(buffer);
                    retVal.Add(Subtoken(args[argnum-1]));
                    argMode = false;
                    buffer = string.Empty;
                }
                if (!argMode && formatString[i] == '%') {
                    // A '%' that starts no argument number, as the last character or before other
                    // text, is shown as it is.
                    if (i + 1 == formatString.Length || !char.IsNumber(formatString[i+1])) {
                        buffer += '%';
                        // A doubled %% collapses to one % by skipping the second.
                        if (i + 1 < formatString.Length && formatString[i+1] == '%') i++;
                    } else {
                        // Text before the argument is flushed as its own token, even when empty.
                        retVal.Add(buffer);
                        buffer = string.Empty;
                        argMode = true;
                    }
                } else {
                    buffer += formatString[i];
                }
            }
            // A format string that ends in an argument number is finished here, since no later
            // character closed it.
            if (argMode) {
                int argnum = int.Parse(buffer);
                retVal.Add(Subtoken(args[argnum-1]));
            } else if (buffer != string.Empty) {
                retVal.Add(buffer);
            }
            return retVal.ToArray();
        }
    }
}
