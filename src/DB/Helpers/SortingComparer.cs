/*
 * Orders rows by several sort expressions in priority order. The first expression whose values
 * differ decides the result, and that result is negated when the matching sorting entry is not
 * Ascending.
 */
using System.Collections;
using DevExpress.Data.Filtering.Helpers;
using DevExpress.Xpo;

namespace DevExpress.Xpo.DB.Helpers {
	public class SortingComparer : IComparer {
		ExpressionEvaluator[] evaluators;
		QuerySortingCollection operands;
		public SortingComparer(ExpressionEvaluator[] sortingEvaluators, QuerySortingCollection operands) {
			this.evaluators = sortingEvaluators;
			this.operands = operands;
		}
		#region IComparer Members
		int IComparer.Compare(object x, object y) {
			for(int i = 0; i < this.evaluators.Length; i++) {
				ExpressionEvaluator eval = this.evaluators[i];
				// Comparer.Default puts null before any non-null value, and it needs the evaluated
				// values to be comparable with each other.
				int result = Comparer.Default.Compare(eval.Evaluate(x), eval.Evaluate(y));
				if(result != 0) {
					// Evaluators and sorting entries are paired by index, so operands must have at
					// least as many entries as there are evaluators.
					if(operands[i].Direction != SortingDirection.Ascending)
						return -result;
					else
						return result;
				}
			}
			return 0;
		}
		#endregion
	}
}
