/*
 * The dictionary of class infos: it builds a class info from a type by reflection on first
 * request (the type's attributes, its own public and [Persistent] fields and properties), keeps
 * the class infos added by hand, such as dynamic classes, and finds them again by type or by
 * assembly and type name. Custom members keep their values in a property store.
 */
using System;
using System.Collections;
using System.Reflection;
using DevExpress.Xpo.Exceptions;
using DevExpress.Xpo.Helpers;
using DevExpress.Xpo.Metadata.Helpers;

namespace DevExpress.Xpo.Metadata {
	/// <summary>
	/// Every class info added is kept in the list, in the order added. Those with a runtime type
	/// are also keyed by that type in the table, which serves lookups by type, while lookups by
	/// name walk the list.
	/// </summary>
	public class XPDictionary {
		Hashtable classInfos = new Hashtable();
		ArrayList classes = new ArrayList();
		Hashtable converters = new Hashtable();
		public event ClassInfoEventHandler ClassInfoChanged;
		public void TriggerClassInfoChanged(XPClassInfo classInfo) {
			if(ClassInfoChanged != null)
				ClassInfoChanged(this, new ClassInfoEventArgs(classInfo));
		}
		/// <summary>
		/// Enums, nullable or not, are stored as their underlying number; other types need no converter.
		/// </summary>
		public ValueConverter GetConverter(Type type) {
			// Nullable types are unwrapped first, so an enum E and E? share one cached converter,
			// created on the first request; int? becomes int and gets null.
			if(type != null && Nullable.GetUnderlyingType(type) != null)
				type = Nullable.GetUnderlyingType(type);
			if(type == null || !type.IsEnum)
				return null;
			ValueConverter converter = (ValueConverter)converters[type];
			if(converter == null) {
				converter = new EnumsConverter(type);
				converters[type] = converter;
			}
			return converter;
		}
		public XPClassInfo GetClassInfo(string assemblyName, string typeName) {
			XPClassInfo result = QueryClassInfo(assemblyName, typeName);
			if(result == null)
				throw new CannotResolveClassInfoException(assemblyName, typeName);
			return result;
		}
		public XPClassInfo GetClassInfo(Type classType) {
			XPClassInfo result = (XPClassInfo)classInfos[classType];
			if(result == null) {
				// The new info is not stored here: its constructor registers itself through
				// AddClassInfo, so later requests for the type find it in the table.
				try {
					result = new ReflectionClassInfo(classType, this);
				} catch {
					// A constructor that fails after registering would leave a half-built info
					// behind. Both entries are dropped so that a later request tries again, and
					// the exception is rethrown.
					classes.Remove(classInfos[classType]);
					classInfos.Remove(classType);
					throw;
				}
			}
			return result;
		}
		public XPClassInfo GetClassInfo(object theObject) {
			// An object that carries its own class info wins over its runtime type, so an info
			// added by hand is used; a null object fails at GetType.
			IXPSimpleObject simpleObject = theObject as IXPSimpleObject;
			if(simpleObject != null)
				return simpleObject.ClassInfo;
			return GetClassInfo(theObject.GetType());
		}
		public XPClassInfo QueryClassInfo(string assemblyName, string typeName) {
			// Searching the list by assembly name and full type name also finds infos added by
			// hand without a runtime type.
			foreach(XPClassInfo ci in classes) {
				if(ci.AssemblyName == assemblyName && ci.FullName == typeName)
					return ci;
			}
			if(assemblyName == null || assemblyName.Length == 0)
				return null;
			Type type = XPTypeActivator.GetType(assemblyName, typeName);
			if(type == null)
				return null;
			return QueryClassInfo(type);
		}
		public XPClassInfo QueryClassInfo(Type classType) {
			if(classType == null || !classType.IsClass || !XPClassInfo.IsPersistentObjectType(classType))
				return null;
			return GetClassInfo(classType);
		}
		public void AddClassInfo(XPClassInfo info) {
			// An info added twice is listed twice; for a repeated type the table keeps the later
			// one.
			classes.Add(info);
			if(info.ClassType != null)
				classInfos[info.ClassType] = info;
		}
		/// <summary>
		/// This is the live list. A caller whose loop can add classes must copy it first, as the
		/// session does, since an ArrayList enumerator fails after the list changes.
		/// </summary>
		public ICollection Classes { get { return classes; } }
	}
	/// <summary>
	/// A class info built from a type. It registers itself before collecting its members, so a
	/// member that refers to its own class finds it; the dictionary drops it when its members fail.
	/// </summary>
	public class ReflectionClassInfo : XPClassInfo {
		Type classType;
		XPClassInfo baseClass;
		ArrayList ownMembers = new ArrayList();
		public ReflectionClassInfo(Type classType, XPDictionary dictionary) : base(dictionary) {
			this.classType = classType;
			// Resolving the base first builds and registers its info if needed; a base that is not
			// a persistent class, such as object, leaves BaseClass null.
			if(classType.BaseType != null)
				baseClass = dictionary.QueryClassInfo(classType.BaseType);
			dictionary.AddClassInfo(this);
			foreach(Attribute attribute in classType.GetCustomAttributes(false))
				AddAttribute(attribute);
			// DeclaredOnly leaves inherited members to the base class info; NonPublic lets in
			// private members marked [Persistent].
			BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
			foreach(FieldInfo field in classType.GetFields(flags)) {
				// Each member adds itself to this class in its own constructor, so the new
				// instance need not be kept.
				if(field.IsPublic || field.IsDefined(typeof(PersistentAttribute), true))
					new ReflectionFieldInfo(this, field, null);
			}
			foreach(PropertyInfo property in classType.GetProperties(flags)) {
				if(property.GetIndexParameters().Length > 0)
					continue;
				MethodInfo getter = property.GetGetMethod(true);
				// Indexers and properties with no getter are skipped, and a private getter needs
				// [Persistent]. The setter only decides whether the member is read-only.
				if(getter != null && (getter.IsPublic || property.IsDefined(typeof(PersistentAttribute), true)))
					new ReflectionPropertyInfo(this, property, null);
			}
			// These run once all declared members are in; if they throw, the dictionary drops this
			// info.
			InitServiceMembers();
			CheckMembers();
		}
		public override string FullName { get { return classType.FullName; } }
		public override Type ClassType { get { return classType; } }
		public override XPClassInfo BaseClass { get { return baseClass; } }
		public override ICollection OwnMembers { get { return ownMembers; } }
		public override string AssemblyName { get { return classType.Assembly.GetName().Name; } }
		protected override bool CanPersist {
			get { return IsPersistentObjectType(classType) && !HasAttribute(NonPersistentAttribute.AttributeType); }
		}
		public override void AddMember(XPMemberInfo newMember) {
			ownMembers.Add(newMember);
			base.AddMember(newMember);
		}
		protected override object CreateObjectInstance(Session session) {
			// Only a public constructor taking one Session is found; exceptions thrown inside it
			// come out wrapped in a TargetInvocationException.
			ConstructorInfo ctor = classType.GetConstructor(new Type[] { typeof(Session) });
			if(ctor == null)
				throw new SessionCtorAbsentException(this);
			return ctor.Invoke(new object[] { session });
		}
	}
	/// <summary>
	/// The member rules shared by the reflection and custom members: a member persists when it is
	/// not [NonPersistent], a collection or an alias, and its storage type is storable or a
	/// persistent class; a member without a setter only when it refers to a persistent class or is
	/// marked [Persistent].
	/// </summary>
	public abstract class XPMemberInfoBase : XPMemberInfo {
		protected XPMemberInfoBase(XPClassInfo owner, bool isReadOnly) : base(owner, isReadOnly) {
		}
		protected void AddAttributes(object[] attributes) {
			foreach(Attribute attribute in attributes)
				AddAttribute(attribute);
		}
		protected override bool CanPersist {
			get {
				if(HasAttribute(NonPersistentAttribute.AttributeType) || IsCollection || IsAliased)
					return false;
				if(ReferenceType != null || HasAttribute(PersistentAttribute.AttributeType))
					return true;
				// Otherwise a setter is needed: a get-only int property is left out, while an int
				// property with a setter persists if its storage type is storable.
				return !IsReadOnly && IsStorableType(StorageType);
			}
		}
	}
	public abstract class XPCustomMemberInfo : XPMemberInfoBase {
		string name;
		Type memberType;
		XPClassInfo referenceType;
		bool nonPublic;
		/// <summary>
		/// Owner.AddMember runs inside this base constructor, before the body of any derived
		/// constructor, so the fields of a derived class are still unset when the member is
		/// registered.
		/// </summary>
		protected XPCustomMemberInfo(XPClassInfo owner, string propertyName, Type propertyType, XPClassInfo referenceType, bool nonPersistent, bool nonPublic) : base(owner, false) {
			this.name = propertyName;
			this.memberType = propertyType;
			this.referenceType = referenceType;
			this.nonPublic = nonPublic;
			if(nonPersistent)
				AddAttribute(new NonPersistentAttribute());
			Owner.AddMember(this);
		}
		protected abstract IXPCustomPropertyStore GetStore(object theObject);
		public override string Name { get { return name; } }
		public override Type MemberType { get { return memberType; } }
		public override bool IsPublic { get { return !nonPublic; } }
		public override XPClassInfo ReferenceType {
			get { return referenceType != null ? referenceType : base.ReferenceType; }
		}
		public override object GetValue(object theObject) {
			return GetStore(theObject).GetCustomPropertyValue(this);
		}
		public override void SetValue(object theObject, object theValue) {
			GetStore(theObject).SetCustomPropertyValue(this, theValue);
		}
	}
	public class ReflectionFieldInfo : XPMemberInfoBase {
		FieldInfo fieldInfo;
		public ReflectionFieldInfo(XPClassInfo owner, FieldInfo fieldInfo, XPMemberInfo valueParent) : base(owner, fieldInfo.IsInitOnly) {
			this.fieldInfo = fieldInfo;
			this.valueParent = valueParent;
			AddAttributes(fieldInfo.GetCustomAttributes(true));
			Owner.AddMember(this);
		}
		public override string Name { get { return fieldInfo.Name; } }
		public override Type MemberType { get { return fieldInfo.FieldType; } }
		public override bool IsPublic { get { return fieldInfo.IsPublic; } }
		public override object GetValue(object theObject) {
			return fieldInfo.GetValue(theObject);
		}
		public override void SetValue(object theObject, object theValue) {
			fieldInfo.SetValue(theObject, theValue);
		}
	}
	public class ReflectionPropertyInfo : XPMemberInfoBase {
		PropertyInfo propertyInfo;
		/// <summary>
		/// The property is read-only only when it has no setter of any access level; a private
		/// setter counts as one.
		/// </summary>
		public ReflectionPropertyInfo(XPClassInfo owner, PropertyInfo propertyInfo, XPMemberInfo valueParent) : base(owner, propertyInfo.GetSetMethod(true) == null) {
			this.propertyInfo = propertyInfo;
			this.valueParent = valueParent;
			AddAttributes(propertyInfo.GetCustomAttributes(true));
			Owner.AddMember(this);
		}
		public override string Name { get { return propertyInfo.Name; } }
		public override Type MemberType { get { return propertyInfo.PropertyType; } }
		/// <summary>
		/// Public here means a public getter: a property with a private getter and a public setter
		/// is not public.
		/// </summary>
		public override bool IsPublic { get { return propertyInfo.GetGetMethod() != null; } }
		public override object GetValue(object theObject) {
			return propertyInfo.GetValue(theObject, null);
		}
		public override void SetValue(object theObject, object theValue) {
			propertyInfo.SetValue(theObject, theValue, null);
		}
	}
}
