/*
 * The side table of a persistent object: its key in the identity map, its optimistic-locking
 * version, the values of its custom and service members, and the handlers told of its changes.
 * A record is found through its object, which it holds weakly, so a record in an object cache
 * does not keep its object alive. A record made by GetChangeHandler wraps a handler instead.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using DevExpress.Xpo.Metadata;

namespace DevExpress.Xpo.Helpers {
	public class ObjectRecord : IXPCustomPropertyStore {
		static ConditionalWeakTable<object, ObjectRecord> records = new ConditionalWeakTable<object, ObjectRecord>();
		public object id;
		WeakReference reference;
		object version;
		Hashtable customProperties;
		ArrayList changeHandlers;
		ObjectChangeEventHandler handler;
		ObjectRecord(object theObject) {
			Object = theObject;
		}
		public object Object {
			get { return reference == null ? null : reference.Target; }
			set { reference = new WeakReference(value); }
		}
		public bool IsAlive { get { return reference != null && reference.IsAlive; } }
		public void SetId(object id) {
			this.id = id;
		}
		object IXPCustomPropertyStore.GetCustomPropertyValue(XPMemberInfo property) {
			return customProperties == null ? null : customProperties[property];
		}
		void IXPCustomPropertyStore.SetCustomPropertyValue(XPMemberInfo property, object theValue) {
			if(customProperties == null)
				customProperties = new Hashtable();
			customProperties[property] = theValue;
		}
		public static IXPCustomPropertyStore GetCustomPropertyStore(object theObject) {
			return GetObjectRecord(theObject);
		}
		/// <summary>
		/// Null until the object's version is first set, by loading or by a saved update.
		/// </summary>
		public static object GetVersion(object theObject) {
			return GetObjectRecord(theObject).version;
		}
		public static void SetVersion(object theObject, int version) {
			GetObjectRecord(theObject).version = version;
		}
		public static ObjectRecord GetChangeHandler(ObjectChangeEventHandler handler) {
			ObjectRecord record = new ObjectRecord(null);
			record.handler = handler;
			return record;
		}
		public static ObjectRecord GetObjectRecord(object theObject) {
			return records.GetValue(theObject, delegate(object key) { return new ObjectRecord(key); });
		}
		public static ObjectRecord CreateObjectRecord(object theObject) {
			ObjectRecord record = new ObjectRecord(theObject);
			AddCustomPropertyRecord(record);
			return record;
		}
		public static void AddChangeHandler(ObjectRecord record, ObjectRecord handler) {
			if(record.changeHandlers == null)
				record.changeHandlers = new ArrayList();
			if(!record.changeHandlers.Contains(handler))
				record.changeHandlers.Add(handler);
		}
		public static void RemoveChangeHandler(ObjectRecord record, ObjectRecord handler) {
			if(record.changeHandlers != null)
				record.changeHandlers.Remove(handler);
		}
		/// <summary>
		/// Makes the record the one its object is found by.
		/// </summary>
		public static void AddCustomPropertyRecord(ObjectRecord record) {
			records.AddOrUpdate(record.Object, record);
		}
		/// <summary>
		/// Records of collected objects leave the table with their objects, so nothing is left to
		/// sweep.
		/// </summary>
		public static void Compact() {
		}
		/// <summary>
		/// Tells every handler of the object's record of the change.
		/// </summary>
		internal static void RaiseObjectChanged(object theObject, ObjectChangeEventArgs args) {
			ObjectRecord record;
			if(!records.TryGetValue(theObject, out record) || record.changeHandlers == null)
				return;
			foreach(ObjectRecord handlerRecord in new ArrayList(record.changeHandlers))
				handlerRecord.handler(theObject, args);
		}
	}
}
