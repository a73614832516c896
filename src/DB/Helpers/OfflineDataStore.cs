/*
 * Keeps data in memory on a copy of the given DataSet's schema, and on each commit merges the
 * pending changes back into that DataSet.
 */
using System.Data; 
using System.Data.Common; 
using DevExpress.Xpo.DB;

namespace DevExpress.Xpo.DB.Helpers {
	public class OfflineDataStore : InMemoryDataStore {
		public readonly DataSet OfflineData;
		public OfflineDataStore(DataSet offlineData) : base(offlineData.Clone(), AutoCreateOption.None) {
			Data.AcceptChanges();
			this.OfflineData = offlineData;
		}
		protected override void DoCommit() {
			DataSet changes = Data.GetChanges();
			// The committed values replace the target's current ones, deleted rows are deleted there,
			// and any table or column the target lacks fails; with no changes there is nothing to merge.
			if(changes != null)
				OfflineData.Merge(changes, false, MissingSchemaAction.Error);
			base.DoCommit();
		}
	}
}
