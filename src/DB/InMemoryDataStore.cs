using System;
using System.Data;

namespace DevExpress.Xpo.DB {
	public class InMemoryDataStore {
		DataSet data;
		AutoCreateOption autoCreateOption;
		public InMemoryDataStore(DataSet data, AutoCreateOption autoCreateOption) { this.data = data; this.autoCreateOption = autoCreateOption; }
		protected DataSet Data { get { return data; } }
		public AutoCreateOption AutoCreateOption { get { return autoCreateOption; } }
		public UpdateSchemaResult UpdateSchema(bool dontCreateIfFirstTableNotExist, params DBTable[] tables) { throw new NotImplementedException(); }
		public SelectedData SelectData(params SelectStatement[] selects) { throw new NotImplementedException(); }
		public ModificationResult ModifyData(params ModificationStatement[] dmlStatements) { throw new NotImplementedException(); }
		protected virtual void DoCommit() { throw new NotImplementedException(); }
	}
}
