/*
 * Describes one member of a persistent class: its attributes, storage type, mapped column and
 * table, and, for references and collections, the related class and the other side of an
 * association. Most attribute-derived values are computed on first use and cached, and DropCache
 * clears some of them before forwarding to the owner's DoDrop. A collection finds its matching
 * reference in the element class, a reference finds its collection back, and two collections with
 * the same association name form a many-to-many pair that shares one intermediate class. The two
 * sealed helpers are the members of that intermediate class: its left and right references and its
 * OID key.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Globalization;
namespace DevExpress.Xpo.Metadata {
	using System.Data;
	using DevExpress.Xpo.Exceptions;
	using DevExpress.Data.Filtering;
	using DevExpress.Xpo.DB;
	using DevExpress.Xpo.Metadata.Helpers;
	using DevExpress.Xpo.Helpers;
	using System.Collections.Generic;
	using DevExpress.Xpo;

	public abstract class XPMemberInfo : XPTypeInfo {
		/// <summary>
		/// Every member starts with this same instance as SubMembers, so anything added to it would
		/// show up on all of them.
		/// </summary>
		static protected ArrayList EmptyList = new ArrayList(0);
		private bool isReadOnly;
		/// <summary>
		/// When set, table mapping questions and mapping class checks are handed to this member.
		/// </summary>
		protected XPMemberInfo valueParent;
		private bool isDelayedCached;
		private bool isDelayed;
		private bool isAliasedCached;
		private bool isAliased;
		private string mappingField; // lazy
		private XPClassInfo owner;
		private XPClassInfo collectionElementType;
		private bool isRelatedPropertyFound;
		private XPMemberInfo relatedProperty;
		private XPClassInfo intermediateClass;
		private bool isReferenceTypeCached;
		private XPClassInfo referenceType;
		protected ArrayList subMembersArray = EmptyList;

		/// <summary>
		/// Clears the mapping field, the delayed and aliased flags and the element type so they are
		/// read again from attributes. The reference type, related property and intermediate class
		/// stay cached. It then calls Owner.DoDrop.
		/// </summary>
		protected override void DropCache() {
			mappingField = null;
			isDelayedCached = false;
			isAliasedCached = false;
			collectionElementType = null;
			base.DropCache();
			Owner.DoDrop();
		}
		public bool IsReadOnly {
			get { return isReadOnly; }
		}
		/// <summary>
		/// Not cached; the attribute is checked on every read.
		/// </summary>
		public bool IsKey {
			get { return HasAttribute(typeof(KeyAttribute)); }
		}
		public IList SubMembers {
			get { return subMembersArray; }
		}
		internal XPMemberInfo ValueParent {
			get { return valueParent; }
		}
		/// <summary>
		/// Accepts the boolean, char, numeric, DateTime and string type codes, plus Guid, TimeSpan,
		/// byte arrays and classes that IsPersistentObjectType accepts. Enums pass through the type
		/// code of their underlying type, while Nullable types report Object and are rejected.
		/// </summary>
		protected static bool IsStorableType(System.Type type) {
			switch (Type.GetTypeCode(type)) {
				case TypeCode.Boolean:
				case TypeCode.Char:
				case TypeCode.SByte:
				case TypeCode.Byte:
				case TypeCode.Int16:
				case TypeCode.UInt16:
				case TypeCode.Int32:
				case TypeCode.UInt32:
				case TypeCode.Int64:
				case TypeCode.UInt64:
				case TypeCode.Single:
				case TypeCode.Double:
				case TypeCode.Decimal:
				case TypeCode.DateTime:
				case TypeCode.String:
					return true;
				case TypeCode.Object:
					if (type == typeof(Guid))
						return true;
					if (type == typeof(TimeSpan))
						return true;
					if (type == typeof(byte[]))
						return true;
					if (type.IsClass && XPClassInfo.IsPersistentObjectType(type))
						return true;
					break;
			}
			return false;
		}
		/// <summary>
		/// The cached flag keeps a false result from being looked up again.
		/// </summary>
		public bool IsDelayed {
			get {
				if (!isDelayedCached) {
					isDelayed = HasAttribute(typeof(DelayedAttribute));
					isDelayedCached = true;
				}
				return isDelayed;
			} 
		}
		
		public bool IsAliased {
			get {
				if (!isAliasedCached) {
					isAliased = HasAttribute(typeof(PersistentAliasAttribute));
					isAliasedCached = true;
				}
				return isAliased;
			}
		}
		/// <summary>
		/// A ValueConverterAttribute on the member wins; otherwise the dictionary's converter for
		/// MemberType is returned, which may be null.
		/// </summary>
		public ValueConverter Converter {
			get {
				ValueConverterAttribute attr = (ValueConverterAttribute)FindAttributeInfo(typeof(ValueConverterAttribute));
				if (attr != null)
					return attr.Converter;
				return Owner.Dictionary.GetConverter(MemberType);
			}
		}
		/// <summary>
		/// The converter's storage type comes first, then the underlying type of a Nullable, then
		/// MemberType; e.g. int? without a converter gives int.
		/// </summary>
		public System.Type StorageType {
			get {
				ValueConverter converter = Converter;
				if (converter != null)
					return converter.StorageType;
				System.Type nullableUnderlyingType = MemberType == null ? null : Nullable.GetUnderlyingType(MemberType);
				if (nullableUnderlyingType != null)
					return nullableUnderlyingType;
				return MemberType;
			}
		}
		/// <summary>
		/// Only persistent or struct members get a column name: a non-empty MapTo, else Name. Other
		/// members return null, and since null also marks an empty cache, they are evaluated again
		/// on each read.
		/// </summary>
		public string MappingField {
			get {
				if (mappingField == null) {
					if (IsPersistent || IsStruct) {
						PersistentAttribute attr = (PersistentAttribute)FindAttributeInfo(PersistentAttribute.AttributeType);
						if (attr != null) {
							mappingField = attr.MapTo;
						}
						if (mappingField == null || mappingField.Length == 0) {
							mappingField = GetDefaultMappingField();
						}
					}
				}
				return mappingField;
			}
		}
		protected virtual string GetDefaultMappingField() {
			return Name;
		}
		/// <summary>
		/// Strings default to 100 unless a SizeAttribute says otherwise, and other types report 0.
		/// It tests StorageType, so a member whose converter stores strings also gets a size.
		/// </summary>
		public int MappingFieldSize {
			get {
				if (StorageType == typeof(string)) {
					SizeAttribute attr = (SizeAttribute)FindAttributeInfo(typeof(SizeAttribute));
					if (attr != null) {
						return attr.Size;
					}
					return 100;
				}
				return 0;
			}
		}
		/// <summary>
		/// The base version returns the target unchanged; ExpandId calls it on each sub-member to
		/// pull that part out of an id.
		/// </summary>
		public virtual object GetConst(object target, XPMemberInfo targetMember) {
			return target;
		}
		public XPClassInfo Owner {
			get {
				return owner;
			}
		}
		protected XPMemberInfo(XPClassInfo owner, bool isReadOnly) {
			this.owner = owner;
			this.isReadOnly = isReadOnly;
		}
		/// <summary>
		/// Decides whether this member's column lives in branch's table. Keys are in every table. A
		/// member declared on a non-persistent class is resolved by walking from branch up to Owner
		/// and taking the highest persistent class passed, or branch itself; e.g. for D : C : N
		/// with C persistent and N owning the member, C's table is compared with D's. If Owner is
		/// not in branch's chain, the answer is false.
		/// </summary>
		protected internal bool IsMappingClass(XPClassInfo branch){
			if (valueParent != null) {
				return valueParent.IsMappingClass(branch);
			}
			if (IsKey) {
				return true;
			}
			if (!Owner.IsPersistent) {
				XPClassInfo curObjectType = branch;
				XPClassInfo curTableType = branch;
				while (!ReferenceEquals(curObjectType, Owner)) {
					if (curObjectType.IsPersistent) {
						curTableType = curObjectType;
					}
					curObjectType = curObjectType.BaseClass;
					if (curObjectType == null) {
						return false;
					}
				}
				return curTableType.TableName == branch.TableName;
			}
			return Owner.TableName == branch.TableName;
		}
		/// <summary>
		/// Empty string when no DisplayNameAttribute is present.
		/// </summary>
		public string DisplayName {
			get {
				foreach (Attribute attr in Attributes) {
					DisplayNameAttribute d = attr as DisplayNameAttribute;
					if (d != null) {
						return d.DisplayName;
					}
				}
				return String.Empty;
			}
		}
		public override string ToString() {
			return Name;
		}
		/// <summary>
		/// The same walk as IsMappingClass, but it returns the table, and null when Owner is not in
		/// branch's chain. Here the key check comes before the valueParent delegation, the reverse
		/// of IsMappingClass.
		/// </summary>
		public DBTable GetMappingTable(XPClassInfo branch) {
			if (IsKey)
				return branch.Table;
			if(valueParent != null) {
				return valueParent.GetMappingTable(branch);
			}
			if (!Owner.IsPersistent) {
				XPClassInfo curObjectType = branch;
				XPClassInfo curTableType = branch;
				while (!ReferenceEquals(curObjectType, Owner)) {
					if (curObjectType.IsPersistent) {
						curTableType = curObjectType;
					}
					curObjectType = curObjectType.BaseClass;
					if (curObjectType == null) {
						return null;
					}
				}
				return curTableType.Table;
			}
			return Owner.Table;
		}
		/// <summary>
		/// Without an association name, the element class must have exactly one reference property
		/// pointing at Owner; none or more than one falls through to PropertyMissingException. With
		/// a name, a reference property carrying AssociationAttribute matches case-insensitively,
		/// and a match whose type Owner is not assignable to throws PropertyTypeMismatchException.
		/// </summary>
		public XPMemberInfo GetAssociatedProperty() {
			string name = AssociationName;
			if (name == null || name.Length == 0) {
				XPMemberInfo last = null;
				foreach (XPMemberInfo prop in CollectionElementType.ObjectProperties) {
					if (ReferenceEquals(prop.ReferenceType, Owner)) {
						if (last == null) {
							last = prop;
						}
						else {
							last = null;
							break;
						}
					}
				}
				if (last != null) {
					return last;
				}
			}
			else {
				foreach (XPMemberInfo prop in CollectionElementType.ObjectProperties) {
					if (prop.HasAttribute(typeof(AssociationAttribute)) && String.Compare(name, prop.AssociationName, true, CultureInfo.InvariantCulture) == 0) {
						if (Owner.IsAssignableTo(prop.ReferenceType)) {
							return prop;
						}
						else {
							throw new PropertyTypeMismatchException(prop, name);
						}
					}
				}
			}
			throw new PropertyMissingException(CollectionElementType.FullName, Res.GetString("MetaData_PropertyMissingReferenceType", Owner.FullName));
		}
		public bool IsCollection {
			get {
				return HasAttribute(typeof(AssociationAttribute)) && MemberType != null && MemberType.IsSubclassOf(typeof(XPBaseCollection));
			}
		}
		/// <summary>
		/// The element type comes from the attribute's type name if one is given, else from the
		/// first IList&lt;T&gt; interface that MemberType implements. It throws when neither yields
		/// a class, and is cached until DropCache.
		/// </summary>
		public XPClassInfo CollectionElementType {
			get {
				if (collectionElementType == null) {
					AssociationAttribute attribute = (AssociationAttribute)FindAttributeInfo(typeof(AssociationAttribute));
					if (attribute != null) {
						if (attribute.ElementTypeName.Length > 0) {
							collectionElementType = Owner.Dictionary.GetClassInfo(attribute.AssemblyName, attribute.ElementTypeName);
						} else {
							foreach (System.Type interf in MemberType.GetInterfaces()) {
								if (interf.IsGenericType && interf.GetGenericTypeDefinition () == typeof(IList<>)) {
									collectionElementType = Owner.Dictionary.GetClassInfo(interf.GetGenericArguments()[0]);
									break;
								}
							}
						}
					}
					if (collectionElementType == null) {
						throw new AssociationElementTypeMissingException(Name);
					}
				}
				return collectionElementType;
			} 
		}
		/// <summary>
		/// Searches the referenced class's one-to-many collections for one whose associated
		/// reference is this very member instance; it gives null for non-reference members.
		/// </summary>
		public XPMemberInfo GetAssociatedCollectionProperty() {
			if (ReferenceType == null)
				return null;
			foreach (XPMemberInfo prop in ReferenceType.CollectionProperties) {
				if (!prop.IsManyToMany) {
					XPMemberInfo revers = prop.GetAssociatedProperty();
					if (ReferenceEquals(revers, this)) {
						return prop;
					}
				}
			}
			return null;
		}
		/// <summary>
		/// Keeps the collection side in step when a reference changes: moving an order from
		/// customer A to B removes it from A's collection and adds it to B's. An unchanged value or
		/// a missing paired collection does nothing, and a null side is skipped.
		/// </summary>
		public void ProcessAssociationRefChange(object referenceMemberOwner, object oldValue, object newValue) {
			if (ReferenceEquals(oldValue, newValue))
				return;
			XPMemberInfo collectionMember = GetAssociatedCollectionProperty();
			if (collectionMember == null)
				return;
			if (oldValue != null) {
				XPBaseCollection oldCollection = (XPBaseCollection)collectionMember.GetValue(oldValue);
				oldCollection.BaseRemove(referenceMemberOwner);
			}
			if (newValue != null) {
				XPBaseCollection newCollection = (XPBaseCollection)collectionMember.GetValue(newValue);
				newCollection.BaseAdd(referenceMemberOwner);
			}
		}
		public string AssociationName {
			get {
				return ((AssociationAttribute)GetAttributeInfo(typeof(AssociationAttribute))).Name;
			}
		}
		/// <summary>
		/// Reading this starts the related-property search, which also sets up the intermediate
		/// class the first time a partner is found.
		/// </summary>
		public bool IsManyToMany {
			get {
				return ManyToManyRelatedProperty != null;
			}
		}
		/// <summary>
		/// Reading ManyToManyRelatedProperty first ensures intermediateClass has been set up before
		/// it is returned.
		/// </summary>
		public XPClassInfo IntermediateClass {
			get {
				if (ManyToManyRelatedProperty == null)
					return null;
				return intermediateClass;
			}
		}
		/// <summary>
		/// Reuses a class already registered under the relation name in the intermediate object's
		/// assembly; otherwise it builds a new IntermediateClassInfo.
		/// </summary>
		private void InitIntermediateClassInfo() {
			string relationTableName = GetRelationTableName();
			intermediateClass = Owner.Dictionary.QueryClassInfo(typeof(IntermediateObject).Assembly.GetName().Name, relationTableName);
			if (intermediateClass == null) {
				intermediateClass = new IntermediateClassInfo(this, Owner.Dictionary, relationTableName);
			}
		}
		/// <summary>
		/// Orders the two table+member names so both sides of a pair build the same string. E.g.
		/// this side OrderTags and partner TagOrders: the partner sorts later, giving
		/// TagOrders_OrderTags, and from the other side the same name results. relatedProperty must
		/// already be set.
		/// </summary>
		string GetRelationTableName() {
			string tName1 = CollectionElementType.TableName + Name;
			string tName2 = relatedProperty.CollectionElementType.TableName + relatedProperty.Name;
			bool b = tName2.CompareTo(tName1) > 0;
			return String.Format(CultureInfo.InvariantCulture, b ? "{0}_{1}" : "{1}_{0}", tName2, tName1);
		}
		/// <summary>
		/// Looks among the element class's collections, other than this one, for a
		/// case-insensitively equal association name; the match must hold exactly Owner, else
		/// PropertyTypeMismatchException. The found flag is set even when nothing matches, so a
		/// failed search is not repeated.
		/// </summary>
		public XPMemberInfo ManyToManyRelatedProperty {
			get {
				if (!isRelatedPropertyFound) {
					if (IsCollection) {
						string name = AssociationName;
						foreach (XPMemberInfo prop in CollectionElementType.CollectionProperties) {
							if (!ReferenceEquals(prop, this)) {
								if (prop.IsCollection) {
									if (String.Compare(name, prop.AssociationName, true, CultureInfo.InvariantCulture) == 0) {
										if (ReferenceEquals(prop.CollectionElementType, Owner)) {
											relatedProperty = prop;
											break;
										}
										else {
											throw new PropertyTypeMismatchException(prop, name);
										}
									}
								}
							}
						}
					}
					isRelatedPropertyFound = true;
					if(relatedProperty != null) {
						InitIntermediateClassInfo();
					}
				}
				return relatedProperty;
			}
		}
		/// <summary>
		/// A null result is cached too, so non-reference members query the dictionary only once.
		/// </summary>
		public virtual XPClassInfo ReferenceType {
			get {
				if (!isReferenceTypeCached) {
					referenceType = Owner.Dictionary.QueryClassInfo(MemberType);
					isReferenceTypeCached = true;
				}
				return referenceType;
			} 
		}
		public virtual bool IsStruct {
			get {
				return false;
			}
		}
		/// <summary>
		/// For a compound member, an ArrayList id is wrapped as an IdList, and any other id is
		/// split through GetConst for each persistent sub-member and expanded recursively. For a
		/// reference member the id becomes the referenced object's own id, e.g. 5 for an object
		/// keyed 5. All other ids pass through.
		/// </summary>
		public object ExpandId(object id) {
			if (SubMembers.Count > 0){
				if (id is ArrayList)
					id = new IdList((ArrayList)id);
				else {
					IdList list = new IdList();
					foreach (XPMemberInfo subMember in SubMembers) {
						if(subMember.IsPersistent)
						list.Add(subMember.ExpandId(subMember.GetConst(id, this)));
					}
					id = list;
				}
			}else if(ReferenceType != null && id != null)
				id = ReferenceType.GetId(id);
			return id;
		}

		public bool IsAggregated {
			get {
				return HasAttribute(typeof(AggregatedAttribute));
			}
		}
		public abstract bool IsPublic { get; }
		public abstract Type MemberType { get; }
		public abstract object GetValue(object theObject);
		public abstract void SetValue(object theObject, object theValue);
		public abstract string Name { get; }
	}
}

namespace DevExpress.Xpo.Metadata.Helpers {
	using System;
	using System.Reflection;
	using DevExpress.Xpo.Metadata;
	using DevExpress.Xpo.DB;
	using DevExpress.Xpo.Exceptions;
	using DevExpress.Xpo;
	using System.Collections.Generic;
	using System.ComponentModel;

	/// <summary>
	/// One reference side of an intermediate class. Its name and referenced class come from the
	/// collection member it mirrors, and isLeft selects the Left or Right slot of the
	/// IntermediateObject.
	/// </summary>
	public sealed class IntermediateObjectFieldInfo : XPMemberInfo {
		internal XPMemberInfo refProperty;
		bool isLeft;
		public override string Name {
			get {
				return refProperty.Name;
			}
		}
		public override XPClassInfo ReferenceType {
			get {
				return refProperty.CollectionElementType;
			}
		}
		/// <summary>
		/// The constructor registers the member on its owner through AddMember, then marks it for
		/// explicit loading.
		/// </summary>
		public IntermediateObjectFieldInfo(XPMemberInfo refProperty, XPClassInfo owner, bool isLeft)
			: base(owner, false) {
			this.refProperty = refProperty;
			this.isLeft = isLeft;
			this.Owner.AddMember(this);
			AddAttribute(new ExplicitLoadingAttribute());
		}
		protected override bool CanPersist {
			get { return true; }
		}
		public override bool IsPublic {
			get { return true; }
		}
		/// <summary>
		/// Follows ReferenceType, so it is the element class's CLR type of the mirrored collection.
		/// </summary>
		public override Type MemberType {
			get { return this.ReferenceType.ClassType; }
		}
		public override object GetValue(object theObject) {
			if (this.isLeft) {
				return ((IntermediateObject)theObject).Left;
			} else {
				return ((IntermediateObject)theObject).Right;
			}
		}
		public override void SetValue(object theObject, object theValue) {
			if (this.isLeft) {
				((IntermediateObject)theObject).Left = theValue;
			} else {
				((IntermediateObject)theObject).Right = theValue;
			}
		}
	}
	/// <summary>
	/// The fixed OID key of an intermediate class. Its type comes from the caller, and values are
	/// read and written through IntermediateObject.Oid.
	/// </summary>
	public sealed class IntermediateObjectKeyFieldInfo : XPMemberInfo {
		Type keyType;
		public override string Name {
			get { return "OID"; }
		}

		/// <summary>
		/// The key attribute is attached before the member is added to its owner.
		/// </summary>
		public IntermediateObjectKeyFieldInfo(XPClassInfo owner, Type keyType)
			: base(owner, false) {

			this.keyType = keyType;
			AddAttribute(new KeyAttribute(true));
			this.Owner.AddMember(this);
		}
		protected override bool CanPersist {
			get { return true; }
		}
		public override bool IsPublic {
			get { return true; }
		}
		public override Type MemberType {
			get { return keyType; }
		}
		public override object GetValue(object theObject) {
			return ((IntermediateObject)theObject).Oid;
		}
		public override void SetValue(object theObject, object theValue) {
			((IntermediateObject)theObject).Oid = theValue;
		}
	}
}
