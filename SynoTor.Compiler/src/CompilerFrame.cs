/*
 * Extends a quantifier frame with one IL local per MSILType variable and a parallel table of
 * timepoint-owner locals. A variable term is resolved to the frame that owns it by walking StepsUp
 * outer frames, one recursion per step. Every lookup and setter casts OuterFrame to CompilerFrame,
 * so each enclosing frame that a term's StepsUp reaches must also be a CompilerFrame.
 */
namespace SynoTor.Compiler
{
    using System.Reflection.Emit;

    using SynoTor.Common.Data;

    public class CompilerFrame : QuantifierFrame
    {
        public readonly LocalBuilder[] LocalVariables;
        /// <summary>
        /// Not filled by the constructor: entries stay null until SetTimepointOwner stores a local
        /// for that variable.
        /// </summary>
        public readonly LocalBuilder[] TimepointOwners;

        public CompilerFrame(VariableInfo[] variables, QuantifierFrame outerFrame, bool hasKnownTimepoints, ILGenerator generator)
            : base(variables, outerFrame, hasKnownTimepoints)
        {
            // Both arrays are indexed like variables; only MSILType variables get a local here,
            // so other slots stay null.
            LocalVariables = new LocalBuilder[variables.Length];
            TimepointOwners = new LocalBuilder[variables.Length];
            for (var i = 0; i < LocalVariables.Length; i++)
            {
                if (variables[i].Kind == VariableTypeKind.MSILType)
                {
                    // The local is typed with the variable's RepresentedType, so IL that loads or
                    // stores it must use that exact type.
                    LocalVariables[i] = generator.DeclareLocal(variables[i].RepresentedType);
                }
            }
        }

        public LocalBuilder LookupLocalBuilder(VariableTermNode term)
        {
            return InternalLookupLocalBuilder(term.StepsUp, term.Index);
        }

        public void SetIsBound(VariableTermNode varNode)
        {
            InternalSetIsBound(varNode.StepsUp, varNode.Index);
        }

        public LocalBuilder LookupTimepointOwner(VariableTermNode term)
        {
            return InternalLookupTimepointOwner(term.StepsUp, term.Index);
        }

        public void SetTimepointOwner(VariableTermNode term, LocalBuilder e)
        {
            InternalSetTimepointOwner(term.StepsUp, term.Index, e);
        }

        /// <summary>
        /// Each call peels one level off stepsUp until it reaches zero; for example stepsUp 2 and
        /// index 3 returns LocalVariables[3] of the outer frame's outer frame, and null if that
        /// variable was not an MSILType one.
        /// </summary>
        private LocalBuilder InternalLookupLocalBuilder(uint stepsUp, uint index)
        {
            if (stepsUp == 0)
            {
                return LocalVariables[index];
            }
            return ((CompilerFrame)OuterFrame).InternalLookupLocalBuilder(stepsUp - 1, index);
        }

        /// <summary>
        /// Marks the variable as bound in the base frame's IsBound table of whichever frame owns
        /// it, found by the same StepsUp walk as the lookups.
        /// </summary>
        private void InternalSetIsBound(uint stepsUp, uint index)
        {
            if (stepsUp == 0)
            {
                IsBound[index] = true;
            }
            else
            {
                ((CompilerFrame)OuterFrame).InternalSetIsBound(stepsUp - 1, index);
            }
        }

        private LocalBuilder InternalLookupTimepointOwner(uint stepsUp, uint index)
        {
            if (stepsUp == 0)
            {
                return TimepointOwners[index];
            }
            return ((CompilerFrame)OuterFrame).InternalLookupTimepointOwner(stepsUp - 1, index);
        }

        /// <summary>
        /// Stores the owner local in the owning frame's TimepointOwners slot, replacing any earlier
        /// value; later LookupTimepointOwner calls with the same term return it.
        /// </summary>
        private void InternalSetTimepointOwner(uint stepsUp, uint index, LocalBuilder value)
        {
            if (stepsUp == 0)
            {
                TimepointOwners[index] = value;
            }
            else
            {
                ((CompilerFrame)OuterFrame).InternalSetTimepointOwner(stepsUp - 1, index, value);
            }
        }
    }
}
