/*
 * Defines the service members that metadata attaches to persistent classes beside their declared
 * properties: ObjectType, GCRecord and a named optimistic-lock version field. None of their values
 * live on a CLR member; they are read and written through ObjectRecord. Filtering enumerators walk
 * a member collection and yield only persistent, collection or reference members.
 * MemberInfoCollection turns a dotted property path into the chain of members it crosses, and
 * MemberPathCollection holds several such chains. EvaluatorContextDescriptorXpo lets criteria
 * evaluation read values, nested objects and collections through class metadata.
 */
using System;
using System.Collections;
using System.Reflection;
#pragma warning disable 1591
namespace DevExpress.Xpo.Metadata.Helpers {
	/// <summary>
	/// Service fields always count as persistable and are never public; each concrete subclass
	/// shown registers itself with its owner from its constructor.
	/// </summary>
	public abstract class ServiceField : XPMemberInfo {
		protected ServiceField(XPClassInfo owner,bool isReadOnly) : base(owner,isReadOnly) { }
		protected sealed override bool CanPersist { get { return true; } }
		public sealed override bool IsPublic { get { return false; } }
	}
	public sealed class ObjectTypeField : ServiceField {
		public override string Name { get { return "ObjectType"; } }
		public override Type MemberType { get { return typeof(XPObjectType); } }
		/// <summary>
		/// The value is kept in the object's custom property store, keyed by this member info.
		/// </summary>
		public override object GetValue(object theObject) { return DevExpress.Xpo.Helpers.ObjectRecord.GetCustomPropertyStore(theObject).GetCustomPropertyValue(this); }
		public override void SetValue(object theObject, object theValue) { DevExpress.Xpo.Helpers.ObjectRecord.GetCustomPropertyStore(theObject).SetCustomPropertyValue(this, theValue); }
		internal ObjectTypeField(XPClassInfo owner) : base(owner,false) { Owner.AddMember(this); }
	}
	public sealed class GCRecordField : ServiceField {
		/// <summary>
		/// Static so callers can get the column name without a field instance.
		/// </summary>
		public static string StaticName { get {return "GCRecord";} }
		public override string Name { get { return StaticName;} }
		public override Type MemberType { get { return typeof(int); } }
		public override object GetValue(object theObject) { return DevExpress.Xpo.Helpers.ObjectRecord.GetCustomPropertyStore(theObject).GetCustomPropertyValue(this); }
		public override void SetValue(object theObject, object theValue) { DevExpress.Xpo.Helpers.ObjectRecord.GetCustomPropertyStore(theObject).SetCustomPropertyValue(this, theValue); }
		public GCRecordField(XPClassInfo owner) : base(owner, false) {
			// The Indexed attribute is attached before the field is added to its owner.
			AddAttribute(new IndexedAttribute());
			Owner.AddMember(this);
		}
	}
	public sealed class OptimisticLockField : ServiceField {
		private string name;
		public override string Name { get { return name; } }
		public override Type MemberType { get { return typeof(int); } }
		/// <summary>
		/// Null and DBNull both become version 0; any other value must be a boxed int, so a boxed
		/// long, for example, throws InvalidCastException.
		/// </summary>
		internal static int ConvertDbVersionToInt(object dbVersion) {
			return (dbVersion == null || dbVersion == DBNull.Value) ? 0 : (int)dbVersion;
		}
		/// <summary>
		/// Unlike the other service fields, the version goes through ObjectRecord's version
		/// accessors, not the custom property store.
		/// </summary>
		public override object GetValue(object theObject) { return DevExpress.Xpo.Helpers.ObjectRecord.GetVersion(theObject); }
		public override void SetValue(object theObject, object theValue) {
			DevExpress.Xpo.Helpers.ObjectRecord.SetVersion(theObject, ConvertDbVersionToInt(theValue));
		}
		public OptimisticLockField(XPClassInfo owner, string name) : base(owner, false) {
			this.name = name;
			Owner.AddMember(this);
		}
	}
	/// <summary>
	/// Each instance is its own enumerator, so GetEnumerator hands every caller the same cursor. An
	/// instance therefore gives one pass unless Reset is called.
	/// </summary>
	public abstract class MemberEnumeratorBase : IEnumerable, IEnumerator {
		IEnumerator allMembers;
		protected abstract bool AcceptItem(XPMemberInfo subject);
		IEnumerator IEnumerable.GetEnumerator() { return this; }
		protected MemberEnumeratorBase(ICollection allMembers) {
			this.allMembers = allMembers.GetEnumerator();
		}
#region IEnumerator
		void IEnumerator.Reset() { allMembers.Reset(); }
		object IEnumerator.Current { get { return allMembers.Current; } }
		/// <summary>
		/// Rejected members are skipped until one passes AcceptItem or the source runs out, so
		/// Current always holds an accepted member after true.
		/// </summary>
		bool IEnumerator.MoveNext() { 
			while(true) {
				if(allMembers.MoveNext()) {
					if(AcceptItem((XPMemberInfo)allMembers.Current))
						return true;
				}
				else
					return false;
			}
		}
#endregion
	}
	public sealed class PersistentMemberEnumerator : MemberEnumeratorBase {
		public PersistentMemberEnumerator(ICollection allMembers) : base(allMembers) { }
		protected override bool AcceptItem(XPMemberInfo subject) {
			// Persistent members that have a ValueParent are excluded, leaving only top-level
			// persistent members.
			return subject.IsPersistent && subject.ValueParent == null;
		}
	}
	public sealed class CollectionMemberEnumerator : MemberEnumeratorBase {
		public CollectionMemberEnumerator(ICollection allMembers) : base(allMembers) { }
		protected override bool AcceptItem(XPMemberInfo subject) {
			return subject.IsCollection;
		}
	}
	public sealed class ObjectMemberEnumerator : MemberEnumeratorBase {
		public ObjectMemberEnumerator(ICollection allMembers) : base(allMembers) { }
		protected override bool AcceptItem(XPMemberInfo subject) {
			// Yields persistent members that point to another class.
			return subject.IsPersistent && subject.ReferenceType != null;
		}
	}
}
namespace DevExpress.Xpo.Metadata.Helpers {
	using System.Collections;
	using DevExpress.Data.Filtering.Exceptions;
	using DevExpress.Data.Filtering.Helpers;
	public sealed class MemberInfoCollection : ICollection {
		/// <summary>
		/// Starts with room for four members, since paths are usually short.
		/// </summary>
		private ArrayList list=new ArrayList(4);
		private ArrayList InnerList { get { return list; } }
		void ICollection.CopyTo(Array array, int index) {
			InnerList.CopyTo(array,index);
		}
		bool ICollection.IsSynchronized {get{return InnerList.IsSynchronized;}}
		object ICollection.SyncRoot {get{return InnerList.SyncRoot;}}
		public IEnumerator GetEnumerator() { return InnerList.GetEnumerator(); }
		public void Insert(int index, XPMemberInfo mi) { InnerList.Insert(index,mi); }
		public void Remove(XPMemberInfo mi) { InnerList.Remove(mi); }
		public void RemoveAt(int index) { InnerList.RemoveAt(index); }
		public void Add(XPMemberInfo mi) { InnerList.Add(mi); }
		public void AddRange(ICollection range) { InnerList.AddRange(range); }
		public XPMemberInfo this[int index]  { 
			get {return ((XPMemberInfo)InnerList[index]);}
			set {InnerList[index] = value;}
		}
		public MemberInfoCollection() {
		}
		public MemberInfoCollection(params XPMemberInfo[] members) {
			InnerList.AddRange(members);
		}
		public int Count { get { return InnerList.Count;}}
		public MemberInfoCollection(XPClassInfo classInfo, string path) : this(classInfo,path,false) {}
		public MemberInfoCollection(XPClassInfo classInfo, string path, bool addNonPersistent) : this(classInfo,path,addNonPersistent,true) {}
		/// <summary>
		/// Resolves each dot-separated segment on the class reached so far, then moves to that
		/// member's ReferenceType. For example, "Customer.Name" looks up Customer on classInfo,
		/// then Name on Customer's class.
		/// </summary>
		public MemberInfoCollection(XPClassInfo classInfo, string path, bool addNonPersistent, bool throwOnError) {
			XPClassInfo info = classInfo;
			XPMemberInfo mi;
			string[] pathes = path.Split('.');
			for (int i = 0 ; i < pathes.Length && info != null; i ++) {
				mi = info.GetMember(pathes[i]);
				// A struct member absorbs the next segment: with Address a struct, "Address.City"
				// is looked up as one member on the same class.
				while (mi != null && mi.IsStruct && i + 1 < pathes.Length) {
					i ++;
					mi = info.GetMember(mi.Name + '.' + pathes[i]);
				}
				// When throwOnError is false, a missing member leaves the collection empty rather
				// than partly filled. The persistence and reference checks below still throw.
				if(mi == null) {
					if(throwOnError)
						throw new InvalidPropertyPathException(Res.GetString("MetaData_IncorrectPathMemberNotExists", classInfo.FullName, path, info.FullName, pathes[i]));
					else {
						InnerList.Clear();
						return;
					}
				}
				// Unless addNonPersistent is set, each segment must be persistent, aliased or a
				// collection.
				if (!addNonPersistent && (!mi.IsPersistent && !mi.IsAliased && !mi.IsCollection))
					throw new InvalidPropertyPathException(Res.GetString("MetaData_IncorrectPathNonPersistentMember", classInfo.FullName, path, info.FullName, mi.Name));
				Add(mi);
				// Only the last segment may be a non-reference member, because later segments need
				// a class to be looked up on.
				if (i + 1 < pathes.Length && mi.ReferenceType == null) {
					throw new InvalidPropertyPathException(Res.GetString("MetaData_IncorrectPathNonReferenceMember", classInfo.FullName, path, info.FullName, mi.Name));
				}
				info = mi.ReferenceType;
			}
		}
		/// <summary>
		/// Joins member names with dots, e.g. [Customer, Name] gives "Customer.Name"; an empty
		/// collection throws on this[0].
		/// </summary>
		public override string ToString() {
			string res=this[0].Name;
			for(int i=1;i<Count;i++) {
				res+="."+this[i].Name;
			}
			return res;
		}
	}
	public sealed class MemberPathCollection : System.Collections.CollectionBase {
		public void Insert(int index, MemberInfoCollection mic) { InnerList.Insert(index,mic); }
		public void Remove(MemberInfoCollection mic) { InnerList.Remove(mic); }
		public void Add(MemberInfoCollection mic) { InnerList.Add(mic); }
		public void AddRange(ICollection range) { InnerList.AddRange(range); }
		public MemberInfoCollection this[int index]  { 
			get {return(MemberInfoCollection)List[index];}
		}
		public MemberPathCollection() {
		}
		public MemberPathCollection(XPMemberInfo member) {
			// Wraps one member as a single-element path through the params constructor.
			Add(new MemberInfoCollection(member));
		}
		public MemberPathCollection(XPClassInfo classInfo, string pathes) {
			// Paths are separated by semicolons, e.g. "Name;Owner.Name" gives two chains. Each is
			// resolved with the defaults: persistent members only, throwing on error.
			string [] path=pathes.Split(';');
			for(int i=0;i<path.Length;i++)
				Add(new MemberInfoCollection(classInfo,path[i]));
		}
	}
	public class EvaluatorContextDescriptorXpo : EvaluatorContextDescriptor {
		public readonly XPClassInfo Owner;
		public EvaluatorContextDescriptorXpo(XPClassInfo owner) { Owner = owner; }
		/// <summary>
		/// First tries the whole path as a single member, which also covers struct members with
		/// dotted names. Otherwise it tries prefixes from shortest to longest. The first prefix
		/// that is a reference hands the rest of the path to that class's descriptor, e.g.
		/// "Customer.Address.City" reads Customer, then asks Customer's class for "Address.City".
		/// If nothing matches, it throws.
		/// </summary>
		public override object GetPropertyValue(object source, string propertyPath) {
			if (source == null)
				return null;
			XPMemberInfo mi = Owner.GetMember(propertyPath);
			if (mi != null)
				return mi.GetValue(source);
			string[] pathes = propertyPath.Split('.');
			for(int i = 1; i < pathes.Length; i++) {
				string nestedPath = string.Join(".", pathes, 0, i);
				mi = Owner.GetMember(nestedPath);
				if(mi != null && mi.ReferenceType != null) {
					object nested = mi.GetValue(source);
					string nestedPropertyPath = string.Join(".", pathes, i, pathes.Length - i);
					return mi.ReferenceType.GetEvaluatorContextDescriptor().GetPropertyValue(nested, nestedPropertyPath);
				}
			}
			throw new InvalidPropertyPathException(Res.GetString("MetaData_IncorrectPath", Owner.FullName, propertyPath));
		}
		/// <summary>
		/// Only a single member that is itself a reference is accepted; a null source or a null
		/// referenced object yields null rather than a context.
		/// </summary>
		public override EvaluatorContext GetNestedContext(object source, string propertyPath) {
			if (source == null)
				return null;
			XPMemberInfo mi = Owner.GetMember(propertyPath);
			if (mi != null && mi.ReferenceType != null) {
				object nested = mi.GetValue(source);
				if(nested == null)
					return null;
				EvaluatorContextDescriptor nestedDescriptor = mi.ReferenceType.GetEvaluatorContextDescriptor();
				return new EvaluatorContext(nestedDescriptor, nested);
			}
			throw new InvalidPropertyPathException(Res.GetString("MetaData_IncorrectPath", Owner.FullName, propertyPath));
		}
		/// <summary>
		/// The collection is read through GetPropertyValue, so dotted paths work; the value must be
		/// an XPBaseCollection or the cast throws. Element contexts use the descriptor of the
		/// collection's object class.
		/// </summary>
		public override IEnumerable GetCollectionContexts(object source, string collectionName) {
			XPBaseCollection collection = (XPBaseCollection)GetPropertyValue(source, collectionName);
			if(collection == null)
				return null;
			EvaluatorContextDescriptor nestedDescriptor = collection.GetObjectClassInfo().GetEvaluatorContextDescriptor();
			return new CollectionContexts(nestedDescriptor, collection);
		}
	}
}
