/*
 * A chain of nested variable scopes. Each frame holds its variables, one bound flag per variable,
 * the enclosing frame and whether its timepoints are known. Lookups climb StepsUp frames outward,
 * then index that frame's arrays.
 */
using System;
using System.Linq;

namespace SynoTor.Common.Data {
	public abstract class QuantifierFrame {
		public readonly VariableInfo[] Variables;
		public readonly bool[] IsBound;
		public readonly QuantifierFrame OuterFrame;
		public readonly bool HasKnownTimepoints;

		protected QuantifierFrame(VariableInfo[] variables, QuantifierFrame outerFrame, bool hasKnownTimepoints) {
			this.Variables = variables;
			this.HasKnownTimepoints = hasKnownTimepoints;
			// Every entry starts false. The readonly field fixes only the array reference, so its
			// entries stay writable.
			this.IsBound = new bool[this.Variables.Length];
			this.OuterFrame = outerFrame;
		}

		public VariableInfo LookupInfo(VariableTermNode term) {
			return InternalLookupInfo(term.StepsUp, term.Index);
		}

		public bool LookupIsBound(VariableTermNode term) {
			return InternalLookupIsBound(term.StepsUp, term.Index);
		}

		public QuantifierFrame LookupFrame(VariableTermNode term) {
			return InternalLookupFrame(term.StepsUp);
		}

		/// <summary>
		/// For StepsUp 2 and Index 1, this reads OuterFrame.OuterFrame.Variables[1]. StepsUp must
		/// not exceed the chain depth, or a null OuterFrame is dereferenced.
		/// </summary>
		private VariableInfo InternalLookupInfo(uint stepsUp, uint index) {
			return (stepsUp == 0) ? Variables[index] : OuterFrame.InternalLookupInfo(stepsUp - 1, index);
		}

		private bool InternalLookupIsBound(uint stepsUp, uint index) {
			return (stepsUp == 0) ? IsBound[index] : OuterFrame.InternalLookupIsBound(stepsUp - 1, index);
		}

		private QuantifierFrame InternalLookupFrame(uint stepsUp) {
			return (stepsUp == 0) ? this : OuterFrame.InternalLookupFrame(stepsUp - 1);
		}
	}
}
