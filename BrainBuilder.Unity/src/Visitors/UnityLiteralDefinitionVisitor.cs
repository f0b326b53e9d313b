/*
 * Extends literal collection to the Unity macro particles. Each Visit returns the literal
 * particles given directly as its arguments, followed by whatever VisitBaseParticle yields, or
 * returns nothing when the macro's position rules its literals out.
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
    public class UnityLiteralDefinitionVisitor : LiteralDefinitionVisitor, IUnityParticleVisitor<IEnumerable<LiteralParticle>> {
        protected UnityLiteralDefinitionVisitor(HashSet<LiteralParticle> definedLiterals) : base(definedLiterals) { }

        internal static void Init() {
            LiteralDefinitionVisitor.CurrentFactory = delegate(HashSet<LiteralParticle> d) {
                return new UnityLiteralDefinitionVisitor(d);
            };
        }

        public IEnumerable<LiteralParticle> Visit(EventMacroParticle p) {
            return p.Arguments.OfType<LiteralParticle>().Concat(VisitBaseParticle(p));
        }

        public IEnumerable<LiteralParticle> Visit(PrefabMacroParticle p) {
            // Arguments count only when the conjunction holding this macro is the first of several
            // in its own owner; a lone conjunction, or any later one, yields no literals.
            var owner = p.Owner.Owner;
            if (owner.Conjunctions.Count() > 1 && owner.Conjunctions.First() == p.Owner) {
                return p.Arguments.OfType<LiteralParticle>().Concat(VisitBaseParticle(p));
            } else {
                return Enumerable.Empty<LiteralParticle>();
            }
        }

        [ProfilerZone("UnityLiteralDefinitionVisitor::VisitValueDefinitionMacroParticle")]
        public IEnumerable<LiteralParticle> Visit(ValueDefinitionMacroParticle p) {
            var def = p.GetDefinitionParticle();
            // Literals are gathered only when the definition particle exists and the macro's
            // topmost parent matches it by structure; otherwise the result is empty.
            if (def != null && p.TopmostParent().StructureEquals(def)) {
                return p.Arguments.OfType<LiteralParticle>().Concat(base.VisitBaseParticle(p));
            } else {
                return Enumerable.Empty<LiteralParticle>();
            }
        }

        public IEnumerable<LiteralParticle> Visit(ExternalSlotMacroParticle p) {
            // For these three kinds no arguments are scanned here; only the base result is
            // returned.
            return VisitBaseParticle(p);
        }

        public IEnumerable<LiteralParticle> Visit(SlotMacroParticle p) {
            return VisitBaseParticle(p);
        }

        public IEnumerable<LiteralParticle> Visit(UnknownReferenceParticle p) {
            return VisitBaseParticle(p);
        }
    }
}
