/*
 * The base of persistent objects: an object knows its session and class info, saves and deletes
 * itself through the session, reports property changes to its Changed handlers and to the
 * session's object cache, and keeps association collections in step when a reference changes.
 * Changes made while the session loads the object are not reported.
 */
using System;
using System.Collections;
using DevExpress.Xpo.Helpers;
using DevExpress.Xpo.Metadata;

namespace DevExpress.Xpo {
	[NonPersistent]
	public class XPBaseObject : IXPObject {
		Session session;
		XPClassInfo classInfo;
		bool isLoading;
		public XPBaseObject(Session session) : this(session, null) {
		}
		public XPBaseObject(Session session, XPClassInfo classInfo) {
			this.session = session;
			this.classInfo = classInfo != null ? classInfo : session.GetClassInfo(GetType());
		}
		public event ObjectChangeEventHandler Changed;
		public Session Session { get { return session; } }
		public XPClassInfo ClassInfo { get { return classInfo; } }
		public void Save() {
			Session.Save(this);
		}
		public void Delete() {
			Session.Delete(this);
		}
		/// <summary>
		/// Called when the session's object cache is cleared: the object no longer belongs to it.
		/// </summary>
		internal void Spoil() {
			session = null;
		}
		public virtual void OnLoading() {
			isLoading = true;
		}
		public virtual void OnLoaded() {
			isLoading = false;
		}
		public virtual void OnSaving() {
		}
		public virtual void OnSaved() {
		}
		public virtual void OnDeleting() {
		}
		public virtual void OnDeleted() {
		}
		protected void OnChanged(string propertyName, object oldValue, object newValue) {
			if(isLoading)
				return;
			ObjectChangeEventArgs args = new ObjectChangeEventArgs(ObjectChangeReason.PropertyChanged, propertyName, oldValue, newValue);
			if(Changed != null)
				Changed(this, args);
			ObjectRecord.RaiseObjectChanged(this, args);
			XPMemberInfo member = ClassInfo.GetMember(propertyName);
			if(member != null && member.ReferenceType != null)
				member.ProcessAssociationRefChange(this, oldValue, newValue);
		}
		/// <summary>
		/// The value of a [Delayed] member, read from the store on first use.
		/// </summary>
		protected object GetDelayedPropertyValue(string propertyName) {
			return XPDelayedProperty.GetDelayedPropertyContainer(this, ClassInfo.GetMember(propertyName)).Value;
		}
		protected void SetDelayedPropertyValue(string propertyName, object value) {
			object oldValue = GetDelayedPropertyValue(propertyName);
			XPDelayedProperty.GetDelayedPropertyContainer(this, ClassInfo.GetMember(propertyName)).Value = value;
			OnChanged(propertyName, oldValue, value);
		}
	}
	/// <summary>
	/// An object of a dynamic class: its member values are kept in the object itself.
	/// </summary>
	[NonPersistent]
	public class XPDataObject : XPBaseObject, IXPCustomPropertyStore {
		Hashtable values = new Hashtable();
		public XPDataObject(Session session, XPClassInfo classInfo) : base(session, classInfo) {
		}
		[Key(true)]
		public int Oid { get { return values["Oid"] == null ? 0 : (int)values["Oid"]; } set { values["Oid"] = value; } }
		public object GetCustomPropertyValue(XPMemberInfo property) {
			return values[property.Name];
		}
		public void SetCustomPropertyValue(XPMemberInfo property, object theValue) {
			object oldValue = values[property.Name];
			values[property.Name] = theValue;
			OnChanged(property.Name, oldValue, theValue);
		}
	}
	/// <summary>
	/// The persistent record of a class whose objects are typed: its name and assembly, numbered
	/// by Oid, which the ObjectType member of typed objects refers to.
	/// </summary>
	[Persistent]
	public class XPObjectType {
		Session session;
		int oid;
		string typeName;
		string assemblyName;
		public XPObjectType(Session session) {
			this.session = session;
		}
		public XPObjectType(Session session, string assemblyName, string typeName) : this(session) {
			this.assemblyName = assemblyName;
			this.typeName = typeName;
		}
		[Key(true)]
		public int Oid { get { return oid; } private set { oid = value; } }
		[Size(254)]
		public string TypeName { get { return typeName; } set { typeName = value; } }
		[Size(254)]
		public string AssemblyName { get { return assemblyName; } set { assemblyName = value; } }
		public XPClassInfo TypeClassInfo { get { return session.Dictionary.QueryClassInfo(assemblyName, typeName); } }
		public bool IsValidType { get { return TypeClassInfo != null; } }
	}
	/// <summary>
	/// The value of a [Delayed] member of one object. It is loaded from the store on first read,
	/// unless the object is new, and only a loaded value is saved.
	/// </summary>
	public class XPDelayedProperty {
		object theObject;
		XPMemberInfo property;
		object value;
		bool isLoaded;
		XPDelayedProperty(object theObject, XPMemberInfo property) {
			this.theObject = theObject;
			this.property = property;
			this.isLoaded = ((IXPSimpleObject)theObject).Session.IsNewObject(theObject);
		}
		public static XPDelayedProperty GetDelayedPropertyContainer(object theObject, XPMemberInfo property) {
			IXPCustomPropertyStore store = ObjectRecord.GetCustomPropertyStore(theObject);
			XPDelayedProperty container = store.GetCustomPropertyValue(property) as XPDelayedProperty;
			if(container == null) {
				container = new XPDelayedProperty(theObject, property);
				store.SetCustomPropertyValue(property, container);
			}
			return container;
		}
		public bool IsLoaded { get { return isLoaded; } }
		public object Value {
			get {
				if(!isLoaded) {
					value = ((IXPSimpleObject)theObject).Session.LoadDelayedValue(theObject, property);
					isLoaded = true;
				}
				return value;
			}
			set {
				this.value = value;
				isLoaded = true;
			}
		}
	}
}
