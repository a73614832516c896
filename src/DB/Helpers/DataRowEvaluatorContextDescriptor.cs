/*
 * Lets an evaluator read DataRows. A dotted path names DataRelations step by step, then a column:
 * each step goes to the first child row of that relation (a reference relation has at most one),
 * and a missing row ends the path with null. A collection is the child rows of a relation.
 */
using System;
using System.Collections;
using System.Data;
using DevExpress.Data.Filtering.Helpers;

namespace DevExpress.Xpo.DB.Helpers {
	public class DataRowEvaluatorContextDescriptor : EvaluatorContextDescriptor {
		/// <summary>
		/// Follows the first stepsCount relations of the path; null when a step finds no row.
		/// </summary>
		static DataRow FollowPath(DataRow row, string[] steps, int stepsCount) {
			for(int i = 0; i < stepsCount && row != null; i++) {
				DataRow[] related = row.GetChildRows(row.Table.DataSet.Relations[steps[i]]);
				row = related.Length > 0 ? related[0] : null;
			}
			return row;
		}
		public override object GetPropertyValue(object source, string propertyPath) {
			string[] steps = propertyPath.Split('.');
			DataRow row = FollowPath((DataRow)source, steps, steps.Length - 1);
			if(row == null)
				return null;
			object value = row[steps[steps.Length - 1]];
			return value == DBNull.Value ? null : value;
		}
		public override EvaluatorContext GetNestedContext(object source, string propertyPath) {
			string[] steps = propertyPath.Split('.');
			DataRow row = FollowPath((DataRow)source, steps, steps.Length);
			if(row == null)
				return null;
			return new EvaluatorContext(this, row);
		}
		public override IEnumerable GetCollectionContexts(object source, string collectionName) {
			string[] steps = collectionName.Split('.');
			DataRow row = FollowPath((DataRow)source, steps, steps.Length - 1);
			if(row == null)
				return null;
			return new CollectionContexts(this, row.GetChildRows(row.Table.DataSet.Relations[steps[steps.Length - 1]]));
		}
	}
}
