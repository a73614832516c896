/*
 * The data layer over an InMemoryDataStore: turns class infos into the tables of their class
 * hierarchy and references for the schema, raises SchemaInit for each class whose table it
 * created, and hands selects and modifications on to the store. There is no connection.
 */
using System;
using System.Collections;
using System.Data;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Helpers;
using DevExpress.Xpo.Metadata;

namespace DevExpress.Xpo {
	public class SimpleDataLayer : IDataLayerForTests {
		XPDictionary dictionary;
		InMemoryDataStore store;
		ArrayList createdTables = new ArrayList();
		public SimpleDataLayer(XPDictionary dictionary, InMemoryDataStore store) {
			this.dictionary = dictionary;
			this.store = store;
		}
		public XPDictionary Dictionary { get { return dictionary; } }
		public AutoCreateOption AutoCreateOption { get { return store.AutoCreateOption; } }
		public event SchemaInitEventHandler SchemaInit;
		static void AddClass(ArrayList classes, XPClassInfo classInfo) {
			if(classInfo.IsPersistent && !classes.Contains(classInfo))
				classes.Add(classInfo);
		}
		public UpdateSchemaResult UpdateSchema(bool dontCreateIfFirstTableNotExist, params XPClassInfo[] types) {
			ArrayList classes = new ArrayList();
			foreach(XPClassInfo type in types) {
				// The class itself goes first, so that the first table is the first type's.
				AddClass(classes, type);
				if(type.IsPersistent) {
					foreach(XPClassInfo refType in type.GetRefTypes())
						AddClass(classes, refType);
				}
			}
			ArrayList tables = new ArrayList();
			Hashtable existed = new Hashtable();
			foreach(XPClassInfo classInfo in classes) {
				DBTable table = classInfo.Table;
				if(!tables.Contains(table)) {
					tables.Add(table);
					// Asked for alone, a missing table is reported and not created.
					existed[table] = store.UpdateSchema(true, table) == UpdateSchemaResult.SchemaExists;
				}
			}
			UpdateSchemaResult result = store.UpdateSchema(dontCreateIfFirstTableNotExist, (DBTable[])tables.ToArray(typeof(DBTable)));
			if(result == UpdateSchemaResult.FirstTableNotExists)
				return result;
			foreach(DBTable table in tables) {
				if(!(bool)existed[table])
					createdTables.Add(table);
			}
			foreach(XPClassInfo classInfo in classes) {
				if(!(bool)existed[classInfo.Table] && SchemaInit != null)
					SchemaInit(this, new SchemaInitEventArgs(classInfo, null));
			}
			return result;
		}
		public SelectedData SelectData(params SelectStatement[] selects) {
			return store.SelectData(selects);
		}
		public ModificationResult ModifyData(params ModificationStatement[] dmlStatements) {
			return store.ModifyData(dmlStatements);
		}
		public void ClearDatabase() {
			ModificationStatement[] deletes = new ModificationStatement[createdTables.Count];
			for(int i = 0; i < deletes.Length; i++)
				deletes[i] = new DeleteStatement((DBTable)createdTables[i], null);
			store.ModifyData(deletes);
		}
		public IDbConnection Connection { get { return null; } }
		public IDbCommand CreateCommand() {
			return null;
		}
	}
}
