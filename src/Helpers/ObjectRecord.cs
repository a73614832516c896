using System;
using DevExpress.Xpo.Metadata;

namespace DevExpress.Xpo.Helpers {
	public class ObjectRecord {
		public object id;
		public object Object { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
		public bool IsAlive { get { throw new NotImplementedException(); } }
		public void SetId(object id) { throw new NotImplementedException(); }
		public static IXPCustomPropertyStore GetCustomPropertyStore(object theObject) { throw new NotImplementedException(); }
		public static object GetVersion(object theObject) { throw new NotImplementedException(); }
		public static void SetVersion(object theObject, int version) { throw new NotImplementedException(); }
		public static ObjectRecord GetChangeHandler(ObjectChangeEventHandler handler) { throw new NotImplementedException(); }
		public static ObjectRecord GetObjectRecord(object theObject) { throw new NotImplementedException(); }
		public static ObjectRecord CreateObjectRecord(object theObject) { throw new NotImplementedException(); }
		public static void AddChangeHandler(ObjectRecord record, ObjectRecord handler) { throw new NotImplementedException(); }
		public static void RemoveChangeHandler(ObjectRecord record, ObjectRecord handler) { throw new NotImplementedException(); }
		public static void AddCustomPropertyRecord(ObjectRecord record) { throw new NotImplementedException(); }
		public static void Compact() { throw new NotImplementedException(); }
	}
}
