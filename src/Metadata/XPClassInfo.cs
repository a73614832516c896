/*
 * Holds the metadata of one persistent class: its members, key, table mapping, inheritance chain
 * and the classes it references. Most values are computed on first use and cached in fields.
 * Member lookups walk from own members up through BaseClass, and key, identity and optimistic
 * locking questions resolve against IdClass, the topmost persistent class in the chain. DropCache
 * clears the caches and notifies the owning dictionary, and AddMember calls it, so adding a member
 * makes members, key, table and reference sets rebuild on their next read.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Collections.Specialized;
using System.Collections.Generic;
namespace DevExpress.Xpo.Metadata {
	using System.Data;
	using DevExpress.Xpo.Exceptions;
	using DevExpress.Data.Filtering;
	using DevExpress.Xpo.DB;
	using DevExpress.Xpo.Helpers;
	using DevExpress.Xpo.Metadata.Helpers;

    public abstract class XPClassInfo : XPTypeInfo {
		string tableName;
		ArrayList members;
		XPMemberInfo key;
		DevExpress.Data.Filtering.Helpers.EvaluatorContextDescriptor _evaluatorContextDescriptor;
		XPDictionary dictionary;
		string typeKey;
		ICollection directlyRefTypes;
		ArrayList childrenWithRelationsMappedToMe;
		DevExpress.Xpo.DB.DBTable table;

		/// <summary>
		/// Resets the cached values so the next read rebuilds them from current members and
		/// attributes; typeKey and childrenWithRelationsMappedToMe are not touched here.
		/// </summary>
		protected override void DropCache() {
			tableName = null;
			key = null;
			members = null;
			persistentMembers = null;
			idClass = null;
			table = null;
			directlyRefTypes = null;
			_evaluatorContextDescriptor = null;
			base.DropCache();
			// The dictionary is told only after the local and base caches are empty, so anything
			// it reads back is recomputed.
			dictionary.TriggerClassInfoChanged(this);
		}
		public abstract string FullName { get; }
		public abstract Type ClassType { get; }
		public abstract XPClassInfo BaseClass { get; }
		public abstract ICollection OwnMembers { get; }
		/// <summary>
		/// Built once as inherited members first, gathered recursively from the root ancestor, then
		/// own members; e.g. a base with A and a derived class with B gives [A, B], and a name
		/// declared on both appears twice.
		/// </summary>
		public ICollection Members {
			get {
				if (members == null) {
					members = new ArrayList();
					if (BaseClass != null)
						members.AddRange(BaseClass.Members);
					members.AddRange(OwnMembers);
				}
				return members;
			}
		}
		/// <summary>
		/// Takes the first writable key among own members, else asks the base class. A
		/// KeyPropertyAbsentException from an ancestor is rethrown with this class's name. It
		/// writes the same key field KeyProperty reads, so the result is cached for both.
		/// </summary>
		XPMemberInfo GetKeyPropertyOfIdClass() {
			if (key == null) {
				foreach (XPMemberInfo memberInfo in OwnMembers) {
					if (memberInfo.IsKey && !memberInfo.IsReadOnly) {
						key = memberInfo;
						break;
					}
				}
				try {
					if (key == null && BaseClass != null)
						key = BaseClass.GetKeyPropertyOfIdClass();
				} catch (KeyPropertyAbsentException) {
					throw new KeyPropertyAbsentException(FullName);
				}
			}
			return key;
		}
		/// <summary>
		/// Cached as assembly name, a dot, then full name; e.g. assembly App and class App.Order
		/// give App.App.Order.
		/// </summary>
		internal string TypeKey {
			get {
				if (typeKey == null)
					typeKey = AssemblyName + '.' + FullName;
				return typeKey;
			}
		}
		protected abstract object CreateObjectInstance(Session session);
		/// <summary>
		/// A class without MapInheritanceAttribute maps to its own table.
		/// </summary>
		MapInheritanceType GetTableMapType() {
			MapInheritanceAttribute attr = (MapInheritanceAttribute)FindAttributeInfo(typeof(MapInheritanceAttribute));
			if (attr == null)
				return MapInheritanceType.OwnTable;

			return attr.MapType;
		}
		public virtual void AddMember(XPMemberInfo newMember) {
			DropCache();
		}
		protected internal virtual XPMemberInfo GetOwnMember(string memberName) {
			foreach (XPMemberInfo member in OwnMembers) {
				if (member.Name == memberName)
					return member;
			}
			return null;
		}
		/// <summary>
		/// Walks from IdClass upward, and the first class carrying OptimisticLockingAttribute
		/// decides: disabled gives null, enabled gives its field name. Attributes on classes below
		/// IdClass are never consulted.
		/// </summary>
		public string OptimisticLockFieldName {
			get {
				for (XPClassInfo clas = IdClass; clas != null; clas = clas.BaseClass) {
					OptimisticLockingAttribute attr = (OptimisticLockingAttribute)clas.FindAttributeInfo(typeof(OptimisticLockingAttribute));
					if (attr != null) {
						if (!attr.Enabled)
							return null;
						return attr.FieldName;
					}
				}
				return null;
			}
		}
		public XPMemberInfo OptimisticLockField {
			get {
				string lockingFieldName = OptimisticLockFieldName;
				if (lockingFieldName == null)
					return null;
				return GetMember(lockingFieldName);
			}
		}
		/// <summary>
		/// On the root persistent class this creates the optimistic locking field. On a derived
		/// class it creates an object type field on IdClass and marks IdClass as typed; because
		/// IsTypedObject reads that shared flag, later subclasses of the same hierarchy skip this
		/// branch. A DeferredDeletionAttribute on this class adds a GC record field.
		/// </summary>
		protected void InitServiceMembers() {
			if (this == IdClass) {
				string lockingFieldName = OptimisticLockFieldName;
				if (lockingFieldName != null) {
					new OptimisticLockField(this, lockingFieldName);
				}
			} else if (BaseClass != null && IdClass != null && !BaseClass.IsTypedObject) {
				new ObjectTypeField(IdClass);
				IdClass.isTypedObject = true;
			}
			if (HasAttribute(typeof(DeferredDeletionAttribute))) {
				new GCRecordField(this);
			}
		}
		/// <summary>
		/// Throws if two persistent properties share a mapping field, if more than one persistent
		/// property is a key, or if any key member is not persistent.
		/// </summary>
		protected void CheckMembers () {
			bool haveKey = false;
			Hashtable mappingFields = new Hashtable();
			foreach (XPMemberInfo member in PersistentProperties) {
				if (mappingFields.Contains(member.MappingField))
					throw new Exception("//todo: duplicate mapping field " + member.MappingField + " in class " + FullName);
				mappingFields.Add(member.MappingField, null);
				if (member.IsKey) {
					if (haveKey)
						throw new DuplicateKeyPropertyException(FullName);
					haveKey = true;
				}
			}
			foreach (XPMemberInfo member in Members) {
				if (member.IsKey && !member.IsPersistent)
					throw new Exception("//todo: nonpersistent key");
			}
		}
		/// <summary>
		/// Own members shadow inherited ones of the same name; the lookup recurses up BaseClass and
		/// gives null when no class in the chain has the name.
		/// </summary>
		public XPMemberInfo GetMember(string memberName) {
			XPMemberInfo result = GetOwnMember(memberName);
			if(result == null && BaseClass != null)
				result = BaseClass.GetMember(memberName);
			return result;
		}
		/// <summary>
		/// A linear scan in Members order, so unlike GetMember an inherited persistent member wins
		/// over a same-named own one.
		/// </summary>
		public XPMemberInfo GetPersistentMember(string memberName) {
			foreach (XPMemberInfo member in PersistentProperties) {
				if (member.Name == memberName)
					return member;
			}
			return null;
		}
		/// <summary>
		/// A value counts as persistent if it implements IXPSimpleObject, or if it is not a
		/// primitive, string or decimal and its type or an ancestor carries PersistentAttribute. A
		/// null argument fails at GetType.
		/// </summary>
		public static bool IsPersistentObject(object theObject) {
			return theObject is IXPSimpleObject || !theObject.GetType().IsPrimitive && ! (theObject is string) && ! (theObject is decimal) && theObject.GetType().GetCustomAttributes(PersistentAttribute.AttributeType, true).Length > 0;
		}
		/// <summary>
		/// The type form also accepts types marked NonPersistentAttribute, and inherited attributes
		/// count because the lookups pass true.
		/// </summary>
		public static bool IsPersistentObjectType(Type objectType) {
			return typeof(IXPSimpleObject).IsAssignableFrom(objectType) || objectType.GetCustomAttributes(PersistentAttribute.AttributeType, true).Length > 0 || objectType.GetCustomAttributes(NonPersistentAttribute.AttributeType, true).Length > 0;
		}
		public override string ToString() {
			return FullName;
		}
		public string TableName {
			get {
				if (tableName == null) {
					tableName = GetTableName();
				}
				return tableName;
			}
		}
		protected virtual string GetDefaultTableName() {
			return FullName;
		}
		/// <summary>
		/// A persistent class with its own table uses a non-empty PersistentAttribute.MapTo, else
		/// the default full name. Any other class borrows its base class's table name, or null at
		/// the root; e.g. a class mapped to its parent's table reports the parent's name.
		/// </summary>
		protected virtual string GetTableName() {
			if (IsPersistent && GetTableMapType() == MapInheritanceType.OwnTable) {
				PersistentAttribute attr = (PersistentAttribute)FindAttributeInfo(typeof(PersistentAttribute));
				if (attr != null && attr.MapTo != null && attr.MapTo.Length > 0) {
					return attr.MapTo;
				}
				return GetDefaultTableName();
			} else {
				if (BaseClass != null) {
					return BaseClass.TableName;
				}
				return null;
			}
		}
		/// <summary>
		/// A non-persistent target fails the check, and the error is wrapped with the referring
		/// class and member names. Otherwise the target is added once to the dictionary, which
		/// serves as a set.
		/// </summary>
		static void AddClassToDirectlyRefTypes(IDictionary targetList, XPClassInfo info, string refClassName, string refMemberName) {
			try {
				info.CheckAbstractReference();
			} catch (Exception e) {
				throw new UnableToFillRefTypeException(refClassName, refMemberName, e);
			}
			if (!targetList.Contains(info)) {
				targetList.Add(info, null);
			}
		}
		/// <summary>
		/// Gathers, once per cache lifetime, the persistent base class, the target of each
		/// reference property, the element type of each collection and, for many-to-many
		/// collections, the intermediate class. As a side effect, a class with its own table and at
		/// least one persistent own reference registers itself on its persistent base, so walking
		/// the base later also reaches this child.
		/// </summary>
		ICollection GetDirectlyRefTypes() {
			if (directlyRefTypes == null) {
				IDictionary newRef = new HybridDictionary();
				if (PersistentBaseClass != null) {
					AddClassToDirectlyRefTypes(newRef, PersistentBaseClass, FullName, KeyProperty.Name);
					if (TableMapType == MapInheritanceType.OwnTable) {
						foreach (XPMemberInfo member in OwnMembers) {
							if (member.IsPersistent && member.ReferenceType != null) {
								// One such member is enough: both paths break after the first
								// match, and the Contains check keeps the child from being listed
								// twice.
								if (PersistentBaseClass.childrenWithRelationsMappedToMe == null) {
									PersistentBaseClass.childrenWithRelationsMappedToMe = new ArrayList();
								}
								if (PersistentBaseClass.childrenWithRelationsMappedToMe.Contains(this)) {
									break;
								}
								PersistentBaseClass.childrenWithRelationsMappedToMe.Add(this);
								break;
							}
						}
					}
				}
				foreach (XPMemberInfo member in ObjectProperties) {
					AddClassToDirectlyRefTypes(newRef, member.ReferenceType, FullName, member.Name);
				}
				foreach (XPMemberInfo member in CollectionProperties) {
					AddClassToDirectlyRefTypes(newRef, member.CollectionElementType, FullName, member.Name);
					if (member.IsManyToMany) {
						AddClassToDirectlyRefTypes(newRef, member.IntermediateClass, FullName, member.Name);
					}
				}
				// The dictionary keys become the result, so a class referenced by several members
				// appears once.
				directlyRefTypes = new ArrayList(newRef.Keys);
			}
			return directlyRefTypes;
		}
		/// <summary>
		/// A depth-first closure over direct references and registered children. The filled check
		/// stops cycles, and the persistence check runs before it, so a non-persistent class throws
		/// even when revisited.
		/// </summary>
		void FillRefTypes(IDictionary filled) {
			CheckAbstractReference();
			if (filled.Contains(this))
				return;
			filled.Add(this, null);
			foreach (XPClassInfo classInfo in GetDirectlyRefTypes()) {
				classInfo.FillRefTypes(filled);
			}
			if (childrenWithRelationsMappedToMe != null) {
				foreach (XPClassInfo classInfo in childrenWithRelationsMappedToMe) {
					classInfo.FillRefTypes(filled);
				}
			}
		}
		/// <summary>
		/// The returned set always includes this class itself.
		/// </summary>
		public ICollection GetRefTypes() {
			IDictionary fillDic = new HybridDictionary();
			FillRefTypes(fillDic);
			ArrayList result = new ArrayList(fillDic.Keys);
			IDictionary testDic = new HybridDictionary();
			FillRefTypes(testDic);
			return result;
		}
		/// <summary>
		/// A class sharing its base's table name reuses the base's DBTable instance, so one
		/// hierarchy can share a single table object. Only persistent classes are passed to
		/// DBTableHelper.ProcessClassInfo. The result is cached until DropCache.
		/// </summary>
		public DBTable Table {
			get {
				if (table == null) {
					DBTable result;
					if (BaseClass != null && BaseClass.TableName == TableName) {
						result = BaseClass.Table;
					} else {
						result = new DBTable(TableName);
					}
					if (IsPersistent)
						DBTableHelper.ProcessClassInfo(result, this);
					table = result;
				}
				return table;
			}
		}
		/// <summary>
		/// Resolved through IdClass, so every class in a hierarchy shares the root persistent
		/// class's key. It gives null when neither this class nor an ancestor is persistent, and
		/// throws when a persistent chain has no key.
		/// </summary>
		public XPMemberInfo KeyProperty {
			get {
				if (key == null) {
					if (IdClass != null) {
						key = IdClass.GetKeyPropertyOfIdClass();
						if (key == null)
							throw new KeyPropertyAbsentException(FullName);
					}
				}
				return key;
			}
		}
		public MapInheritanceType TableMapType {
			get {
				return GetTableMapType();
			}
		}
		/// <summary>
		/// The nearest persistent ancestor, skipping non-persistent classes in between; this class
		/// itself is not considered.
		/// </summary>
		public XPClassInfo PersistentBaseClass {
			get {
				for (XPClassInfo clas = BaseClass; clas != null; clas = clas.BaseClass) {
					if (clas.IsPersistent)
						return clas;
				}
				return null;
			}
		}
		public abstract string AssemblyName { get; }
		XPClassInfo idClass;
		/// <summary>
		/// The loop does not stop at the first hit, so it ends on the topmost persistent class;
		/// e.g. for C : B : A with A and C persistent, IdClass is A. A null result is not cached,
		/// so it is searched again on each read.
		/// </summary>
		public XPClassInfo IdClass {
			get {
				if (idClass == null) {
					for (XPClassInfo clas = this; clas != null; clas = clas.BaseClass) {
						if (clas.IsPersistent)
							idClass = clas;
					}
				}
				return idClass;
			}
		}
		/// <summary>
		/// An identity walk up the base chain; interfaces play no part.
		/// </summary>
		public bool IsAssignableTo(XPClassInfo classInfo) {
			if (ReferenceEquals(classInfo, this))
				return true;
			if (BaseClass == null)
				return false;
			return BaseClass.IsAssignableTo(classInfo);
		}
		ArrayList persistentMembers;
		/// <summary>
		/// A filtered copy of Members cached until DropCache, whereas ObjectProperties and
		/// CollectionProperties enumerate Members afresh on every call.
		/// </summary>
		public IEnumerable PersistentProperties {
			get {
				if (persistentMembers == null) {
					persistentMembers = new ArrayList();
					foreach (XPMemberInfo info in new PersistentMemberEnumerator(Members)) {
						persistentMembers.Add(info);
					}
				}
				return persistentMembers;
			}
		}
		public IEnumerable ObjectProperties {
			get {
				return new ObjectMemberEnumerator(Members);
			}
		}
		public IEnumerable CollectionProperties {
			get {
				return new CollectionMemberEnumerator(Members);
			}
		}
		public void CheckAbstractReference() {
			if (!IsPersistent) {
				throw new NonPersistentReferenceFoundException(FullName);
			}
		}
		public XPDictionary Dictionary {
			get {
				return dictionary;
			}
		}
		bool isTypedObject;
		/// <summary>
		/// The flag lives on IdClass, so setting it once in InitServiceMembers applies to the whole
		/// hierarchy; without an IdClass the class's own flag is read.
		/// </summary>
		internal bool IsTypedObject {
			get {
				if (IdClass == null)
					return isTypedObject;
				return IdClass.isTypedObject;
			}
		}
		/// <summary>
		/// Scans every class in the dictionary, so the cost grows with the dictionary's size.
		/// </summary>
		public bool HasDescendants {
			get {
				foreach (XPClassInfo ci in Dictionary.Classes) {
					if (ReferenceEquals(ci.BaseClass, this))
						return true;
				}
				return false;
			}
		}
		/// <summary>
		/// True when this class or any ancestor declares the GC record member, since GetMember
		/// searches the base chain.
		/// </summary>
		internal bool IsGCRecordObject {
			get {
				return GetMember(GCRecordField.StaticName) != null;
			}
		}
		internal bool HasPurgebleObjectReferences() {
			foreach (XPMemberInfo member in ObjectProperties) {
				if (member.ReferenceType.IsGCRecordObject)
					return true;
			}
			return false;
		}
		/// <summary>
		/// Set only while CreateObject runs; CreateNewObject leaves it false.
		/// </summary>
		bool creation;
		public bool ObjectLoading {
			get {
				return creation;
			}
		}

		/// <summary>
		/// Locks on this instance so the flag reflects one call at a time, and the finally resets
		/// it even when construction throws.
		/// </summary>
		public virtual object CreateObject(Session session) {
			lock(this) {
				creation = true;
				try {
					return CreateObjectInstance(session);
				} finally {
					creation = false;
				}
			}
		}
		public virtual object CreateNewObject(Session session) {
			return CreateObjectInstance(session);
		}

		public XPClassInfo(XPDictionary dictionary) {
			this.dictionary = dictionary;
		}
		/// <summary>
		/// The member kind depends on whether ClassType implements IXPCustomPropertyStore. Each
		/// given attribute is attached before the member is returned.
		/// </summary>
		XPCustomMemberInfo CreateMember(string propertyName, Type propertyType, XPClassInfo referenceType, bool nonPersistent, bool nonPublic, params Attribute[] attributes) {
			XPCustomMemberInfo member;
			if (typeof(IXPCustomPropertyStore).IsAssignableFrom(ClassType)) {
				member = new XPCustomMemberInfoCustomPropertyStore(this, propertyName, propertyType, referenceType, nonPersistent, nonPublic);
			} else {
				member = new XPCustomMemberInfoSessionStore(this, propertyName, propertyType, referenceType, nonPersistent, nonPublic);
			}
			foreach (Attribute attr in attributes) {
				member.AddAttribute(attr);
			}
			return member;
		}

		/// <summary>
		/// The public overloads default nonPublic and then nonPersistent to false. The XPClassInfo
		/// forms pass the referenced class's ClassType as the member type.
		/// </summary>
		public XPCustomMemberInfo CreateMember(string propertyName, Type propertyType, bool nonPersistent, bool nonPublic, params Attribute[] attributes) {
			return CreateMember(propertyName, propertyType, null, nonPersistent, nonPublic, attributes);
		}
		public XPCustomMemberInfo CreateMember(string propertyName, Type propertyType, bool nonPersistent, params Attribute[] attributes) {
			return CreateMember(propertyName, propertyType, nonPersistent, false, attributes);
		}
		public XPCustomMemberInfo CreateMember(string propertyName, Type propertyType, params Attribute[] attributes) {
			return CreateMember(propertyName, propertyType, false, attributes);
		}

		public XPCustomMemberInfo CreateMember(string propertyName, XPClassInfo referenceType, bool nonPersistent, bool nonPublic, params Attribute[] attributes) {
			return CreateMember(propertyName, referenceType.ClassType, referenceType, nonPersistent, nonPublic, attributes);
		}
		public XPCustomMemberInfo CreateMember(string propertyName, XPClassInfo referenceType, bool nonPersistent, params Attribute[] attributes) {
			return CreateMember(propertyName, referenceType, nonPersistent, false, attributes);
		}
		public XPCustomMemberInfo CreateMember(string propertyName, XPClassInfo referenceType, params Attribute[] attributes) {
			return CreateMember(propertyName, referenceType, false, attributes);
		}

		/// <summary>
		/// Reads the key value and expands it: a compound key becomes an IdList, and a reference
		/// key becomes the referenced object's own id.
		/// </summary>
		public object GetId(object obj) {
			XPMemberInfo key = KeyProperty;
			return key.ExpandId(key.GetValue(obj));
		}
		/// <summary>
		/// Created on first request and cleared by DropCache.
		/// </summary>
		public DevExpress.Data.Filtering.Helpers.EvaluatorContextDescriptor GetEvaluatorContextDescriptor() {
			if (_evaluatorContextDescriptor == null) {
				_evaluatorContextDescriptor = new DevExpress.Xpo.Metadata.Helpers.EvaluatorContextDescriptorXpo(this);
			}
			return _evaluatorContextDescriptor;
		}
	}
}
