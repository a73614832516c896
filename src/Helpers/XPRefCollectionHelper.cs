/*
 * Keeps the contents of a collection: the element class and the criteria it loads by, the owner
 * and member of an association, whether it is loaded, and the list of its objects, each of which
 * reports its changes to the collection's handler while it is in the list. The association
 * helpers add what a link needs on top of this; XPCollectionHelper serves a collection without an
 * owner and has nothing to save.
 */
using System;
using System.Collections;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.Metadata;

namespace DevExpress.Xpo.Helpers {
	public abstract class XPRefCollectionHelper {
		CriteriaOperator criteria;
		XPClassInfo objInfo;
		XPMemberInfo refProperty;
		object ownerObject;
		Session session;
		bool loaded;
		ObjectList objList = new ObjectList();
		ObjectRecord changeHandler;
		protected XPRefCollectionHelper(ObjectChangeEventHandler eventHandler, object ownerObject, XPMemberInfo refProperty) {
			this.ownerObject = ownerObject;
			this.refProperty = refProperty;
			if(eventHandler != null)
				changeHandler = ObjectRecord.GetChangeHandler(eventHandler);
			IXPSimpleObject owner = ownerObject as IXPSimpleObject;
			if(owner != null)
				session = owner.Session;
		}
		protected XPRefCollectionHelper(ObjectChangeEventHandler eventHandler, Session session) : this(eventHandler, null, null) {
			this.session = session;
		}
		public CriteriaOperator Criteria { get { return criteria; } set { criteria = value; } }
		public XPClassInfo ObjInfo { get { return objInfo; } set { objInfo = value; } }
		public XPMemberInfo RefProperty { get { return refProperty; } }
		public object OwnerObject { get { return ownerObject; } }
		public Session Session { get { return session; } }
		public bool Loaded { get { return loaded; } internal set { loaded = value; } }
		public ObjectList ObjList { get { return objList; } }
		public virtual ICollection IntObjList { get { return ObjList; } }
		public virtual XPClassInfo InternalObjectClassInfo { get { return ObjInfo; } }
		protected virtual string GetPrefix() {
			return string.Empty;
		}
		internal string GetSortingPrefix() {
			return GetPrefix();
		}
		public abstract void ClearChangesCache();
		public abstract void Save();
		int HookAndAdd(object theObject) {
			if(changeHandler != null)
				ObjectRecord.AddChangeHandler(ObjectRecord.GetObjectRecord(theObject), changeHandler);
			return ObjList.Add(theObject);
		}
		void Unhook(object theObject) {
			if(changeHandler != null)
				ObjectRecord.RemoveChangeHandler(ObjectRecord.GetObjectRecord(theObject), changeHandler);
		}
		public virtual int Add(object newObject) {
			return HookAndAdd(newObject);
		}
		public virtual void Remove(object theObject) {
			int index = ObjList.IndexOf(theObject);
			if(index >= 0) {
				ObjList.RemoveAt(index);
				Unhook(theObject);
			}
		}
		public virtual void Reload() {
			foreach(object theObject in ObjList)
				Unhook(theObject);
			ObjList.Clear();
			loaded = false;
		}
		public virtual int InternalAddObject(object newObject) {
			return HookAndAdd(newObject);
		}
	}
	/// <summary>
	/// The helper of a collection that belongs to no owner: its objects are saved on their own.
	/// </summary>
	public sealed class XPCollectionHelper : XPRefCollectionHelper {
		public XPCollectionHelper(ObjectChangeEventHandler eventHandler, Session session) : base(eventHandler, session) {
		}
		public override void ClearChangesCache() {
		}
		public override void Save() {
		}
	}
}
