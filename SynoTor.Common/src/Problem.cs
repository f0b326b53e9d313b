/*
 * Groups a problem's constants, sets and formulas; the formulas come last as params, so they can
 * be listed inline.
 */
using SynoTor.Common.Data;

namespace SynoTor.Common {
	public class Problem {
		public readonly IFormulaNode[] Formulas;
		public readonly Constant[] Constants;
		public readonly Set[] Sets;

		public Problem(Constant[] constants, Set[] sets, params IFormulaNode[] formulas) {
			Constants = constants;
			Sets = sets;
			Formulas = formulas;
		}
	}
}
