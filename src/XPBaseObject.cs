using System;
using DevExpress.Xpo.Metadata;

namespace DevExpress.Xpo {
	[NonPersistent]
	public class XPBaseObject : IXPObject {
		Session session;
		XPClassInfo classInfo;
		public XPBaseObject(Session session) { throw new NotImplementedException(); }
		public XPBaseObject(Session session, XPClassInfo classInfo) { this.session = session; this.classInfo = classInfo; }
		public event ObjectChangeEventHandler Changed;
		public Session Session { get { return session; } }
		public XPClassInfo ClassInfo { get { return classInfo; } }
		public void Save() { throw new NotImplementedException(); }
		public void Delete() { throw new NotImplementedException(); }
		internal void Spoil() { throw new NotImplementedException(); }
		public virtual void OnLoading() { }
		public virtual void OnLoaded() { }
		public virtual void OnSaving() { }
		public virtual void OnSaved() { }
		public virtual void OnDeleting() { }
		public virtual void OnDeleted() { }
		protected void OnChanged(string propertyName, object oldValue, object newValue) { if(Changed != null) Changed(this, null); throw new NotImplementedException(); }
	}
	[NonPersistent]
	public class XPDataObject : XPBaseObject, IXPCustomPropertyStore {
		public XPDataObject(Session session, XPClassInfo classInfo) : base(session, classInfo) { }
		public object GetCustomPropertyValue(XPMemberInfo property) { throw new NotImplementedException(); }
		public void SetCustomPropertyValue(XPMemberInfo property, object theValue) { throw new NotImplementedException(); }
	}
	[Persistent]
	public class XPObjectType {
		public XPObjectType(Session session) { }
		public XPObjectType(Session session, string assemblyName, string typeName) { }
		public XPClassInfo TypeClassInfo { get { throw new NotImplementedException(); } }
		public bool IsValidType { get { throw new NotImplementedException(); } }
		public int Oid { get { throw new NotImplementedException(); } }
	}
	public class XPDelayedProperty {
		public static XPDelayedProperty GetDelayedPropertyContainer(object theObject, XPMemberInfo property) { throw new NotImplementedException(); }
		public bool IsLoaded { get { throw new NotImplementedException(); } }
	}
}
