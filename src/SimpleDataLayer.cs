// The data layer, still to be written (issue 5).
using System;
using System.Data;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;
namespace DevExpress.Xpo {
	public class SimpleDataLayer : IDataLayer {
		public SimpleDataLayer(XPDictionary dictionary, InMemoryDataStore store) { }
		public XPDictionary Dictionary { get { return null; } }
		public UpdateSchemaResult UpdateSchema(bool dontCreateIfFirstTableNotExist, params XPClassInfo[] types) { throw new NotImplementedException(); }
		public SelectedData SelectData(params SelectStatement[] selects) { throw new NotImplementedException(); }
		public ModificationResult ModifyData(params ModificationStatement[] dmlStatements) { throw new NotImplementedException(); }
		public event SchemaInitEventHandler SchemaInit;
		public IDbConnection Connection { get { return null; } }
		public IDbCommand CreateCommand() { return null; }
		public AutoCreateOption AutoCreateOption { get { return AutoCreateOption.None; } }
	}
}
