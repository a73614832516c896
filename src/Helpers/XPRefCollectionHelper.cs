using System;
using System.Collections;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.Metadata;

namespace DevExpress.Xpo.Helpers {
	public abstract class XPRefCollectionHelper {
		protected XPRefCollectionHelper(ObjectChangeEventHandler eventHandler, object ownerObject, XPMemberInfo refProperty) { }
		public CriteriaOperator Criteria { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
		public XPClassInfo ObjInfo { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
		public XPMemberInfo RefProperty { get { throw new NotImplementedException(); } }
		public object OwnerObject { get { throw new NotImplementedException(); } }
		public Session Session { get { throw new NotImplementedException(); } }
		public bool Loaded { get { throw new NotImplementedException(); } }
		public ObjectList ObjList { get { throw new NotImplementedException(); } }
		public virtual ICollection IntObjList { get { throw new NotImplementedException(); } }
		public virtual XPClassInfo InternalObjectClassInfo { get { throw new NotImplementedException(); } }
		protected virtual string GetPrefix() { throw new NotImplementedException(); }
		public abstract void ClearChangesCache();
		public abstract void Save();
		public virtual int Add(object newObject) { throw new NotImplementedException(); }
		public virtual void Remove(object theObject) { throw new NotImplementedException(); }
		public virtual void Reload() { throw new NotImplementedException(); }
		public virtual int InternalAddObject(object newObject) { throw new NotImplementedException(); }
	}
}
