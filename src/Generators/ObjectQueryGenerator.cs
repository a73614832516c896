/*
 * Turns a persistent object, or a class with a key filter, into insert, update and delete
 * statements, with one statement for each table in the class hierarchy.
 * BaseObjectQueryGenerator.GenerateSql walks up the base classes, sets ClassInfo to each
 * persistent class that has its own table, and generates one statement per class. A caller can
 * share a parameters table that maps objects to OperandValues. An insert registers an
 * IdentityValue there, and later statements that write that object as a reference value reuse the
 * same parameter. Deletes are batched into IN lists of at most 256 keys. Classes that no other
 * class in the batch references are deleted first. Classes left in reference cycles first get
 * updates of their reference columns, then deletes.
 */
using System;
using System.Collections;
using System.Collections.Specialized;

using DevExpress.Xpo.Metadata;
using DevExpress.Xpo.Metadata.Helpers;

using DevExpress.Xpo.Exceptions;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.DB.Exceptions;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;

namespace DevExpress.Xpo.Generators {
	public abstract class BaseObjectQueryGenerator : BaseQueryGenerator {
		protected object theObject;
		protected Hashtable parameters;
		protected MemberInfoCollection properties;
		/// <summary>
		/// Reads the member directly from theObject, with no converter applied.
		/// </summary>
		protected object GetPropValueForSql(XPMemberInfo propertyInfo) {
			return propertyInfo.GetValue(theObject);
		}
		protected override OperandValue ProcessOperand(OperandValue theOperand) {
			return new OperandValue(theOperand.Value);
		}
		protected ArrayList GenerateSql(CriteriaOperator criteria, MemberInfoCollection properties) {
			return GenerateSql(criteria, properties, true);
		}
		/// <summary>
		/// When properties is null, every persistent property of the starting class is used. The
		/// walk runs from the most derived class to the root, so reverse=true gives
		/// base-table-first order, as inserts and updates use, and false gives derived-first order,
		/// as deletes use. ClassInfo is reassigned on each pass and stays at the last class
		/// processed.
		/// </summary>
		protected ArrayList GenerateSql(CriteriaOperator criteria, MemberInfoCollection properties, bool reverse) {
			if(properties == null) {
				properties = new MemberInfoCollection();
				foreach(XPMemberInfo mi in ClassInfo.PersistentProperties) {
					properties.Add(mi);
				}
			}
			this.properties = properties;
			ArrayList classInfos = new ArrayList();
			XPClassInfo ci = ClassInfo;
			XPClassInfo current = ci;
			do {
				if(ci.IsPersistent && ci.TableMapType == MapInheritanceType.OwnTable) {
					classInfos.Add(current);
					current = ci.BaseClass;
					while(current != null && !current.IsPersistent) {
						current = current.BaseClass;
					}
				}
				ci = ci.BaseClass;
			} while(ci != null);
			if(reverse) {
				classInfos.Reverse();
			}
			ArrayList result = new ArrayList(classInfos.Count);
			for(int i=0; i < classInfos.Count; i++) {
				ClassInfo = (XPClassInfo)classInfos[i];
				JoinNode statement = GenerateSql(criteria);
				result.Add(statement);
			}
			return result;
		}
		/// <summary>
		/// A null value always gets a fresh OperandValue. A value already present in parameters,
		/// such as an object with a pending IdentityValue, returns that shared instance. Anything
		/// else goes to the base implementation.
		/// </summary>
		protected override OperandValue GetConstParameter(object value) {
			if(value == null) {
				return new OperandValue(value);
			}
			OperandValue pLink = (OperandValue)parameters[value];
			if(ReferenceEquals(null, pLink)) {
				return base.GetConstParameter(value);
			} else {
				return pLink;
			}
		}
		/// <summary>
		/// A null owner yields a null parameter. For a key member, the object itself is the value,
		/// so GetConstParameter can find a parameter registered for that object. The converter, if
		/// any, runs before that lookup.
		/// </summary>
		OperandValue GetMemberParameter(XPMemberInfo member, object theObject) {
			if(theObject == null)
				return new OperandValue(null); 
			object value;
			if(member.IsKey) {
				value = theObject;
			} else {
				value = member.GetValue(theObject);
			}
			ValueConverter converter = member.Converter;
			if(converter != null) {
				value = converter.ConvertToStorageType(value);
			}
			return GetConstParameter(value);
		}
		protected virtual bool ShoudPersist(XPMemberInfo member) {
			return member.IsMappingClass(ClassInfo);
		}
		protected virtual void AddParameter(OperandValue parameter) {
		}
		/// <summary>
		/// For each member that ShoudPersist accepts, GetMembers gives its column records. The
		/// source object is theObject for plain members, or when the first record is the member
		/// itself. Otherwise it is the referenced object read from theObject. Each record adds one
		/// column operand and one AddParameter call in the same order, which keeps operands and
		/// parameters aligned by index.
		/// </summary>
		protected ArrayList GetFieldList() {
			ArrayList list = new ArrayList();
			foreach(XPMemberInfo member in properties) {
				if(ShoudPersist(member)) {
					ArrayList members = GetMembers(member);
					object valuePersistentObject = 
						(member.ReferenceType == null || ((MemberRecord)members[0]).Member == member ) ?
						theObject : member.GetValue(theObject); 
					foreach(MemberRecord record in members) {
						Root.Operands.Add(new QueryOperand(Root.GetColumn(record.MappingField), null));
						AddParameter(GetMemberParameter(record.Member, valuePersistentObject));
						list.Add(record);
					}
				}
			}
			return list;
		}
		protected static CriteriaOperator BuildKeyCriteria(XPDictionary dictionary, object theObject) {
			return new BinaryOperator(new OperandProperty(dictionary.GetClassInfo(theObject).KeyProperty.Name), new OperandValue(theObject), BinaryOperatorType.Equal);
		}
		protected override void InitData() {
			base.InitData();
			Root.Alias = null;
		}
		protected BaseObjectQueryGenerator(XPDictionary dictionary, Hashtable parameters, object theObject)  
			: base(dictionary.GetClassInfo( theObject )) {
			this.theObject = theObject;
			this.parameters = parameters;
		}
		protected BaseObjectQueryGenerator(XPClassInfo classInfo) : base(classInfo) {
			parameters = new Hashtable();
		}
	}
	public class InsertQueryGenerator : BaseObjectQueryGenerator {
		bool autoIncrement;
		protected InsertStatement Root { get { return (InsertStatement)base.Root; } }
		protected override void InitData() {
			base.InitData();
			XPMemberInfo keyMemberInfo = ClassInfo.KeyProperty;
			// The key is auto-incremented only when this class's table is the id class's table,
			// the Key attribute has AutoGenerate set, and the key type is int.
			if(
				(ClassInfo.TableName == ClassInfo.IdClass.TableName) &&
				((KeyAttribute)keyMemberInfo.GetAttributeInfo(typeof(KeyAttribute))).AutoGenerate && 
				keyMemberInfo.MemberType == typeof(int)) {
				IdentityValue identity = (IdentityValue)parameters[theObject];
				if(ReferenceEquals(null, identity)) {
					// A new identity is numbered by the current table size; for example, with two
					// entries already present it gets 2. An identity already stored for this
					// object is reused.
					identity = new IdentityValue(parameters.Count); 
					parameters[theObject] = identity;
				}
				Root.IdentityParameter = identity;
				Root.IdentityColumn = keyMemberInfo.MappingField;
				autoIncrement = true;
			} else
				autoIncrement = false; 
		}
		protected override void AddParameter(OperandValue parameter) {
			Root.Parameters.Add(parameter);
		}
		protected override bool ShoudPersist(XPMemberInfo member) {
			// An auto-incremented key column is left out of the inserted columns.
			if(autoIncrement && member.IsKey) return false;
			else return base.ShoudPersist (member);
		}
		protected override void InternalGenerateSql(CriteriaOperator criteria) {
			GetFieldList();
		}
		private InsertQueryGenerator(XPDictionary dictionary, Hashtable parameters, object theObject) 
			: base(dictionary, parameters, theObject) {
		}
		public static ArrayList GenerateInsert(XPDictionary dictionary, object theObject, MemberInfoCollection properties) {
			return GenerateInsert(dictionary, new Hashtable(), theObject, properties);
		}
		public static ArrayList GenerateInsert(XPDictionary dictionary, Hashtable parameters, object theObject, MemberInfoCollection properties) {
			return new InsertQueryGenerator(dictionary, parameters, theObject).GenerateSql(null, properties);
		}
		protected override BaseStatement CreateRootStatement(DBTable table, string alias) {
			return new InsertStatement(table, alias);
		}
	}
	public class UpdateQueryGenerator : BaseObjectQueryGenerator {
		protected UpdateStatement Root { get { return (UpdateStatement)base.Root; } }
		protected override void InitData() {
			base.InitData();
			Root.RecordsAffected = 1;
		}
		protected override void AddParameter(OperandValue parameter) {
			Root.Parameters.Add(parameter);
		}
		CriteriaOperator GetFeaturedCriteria(CriteriaOperator criteria) {
			// The extra id-class filter is added only for the statement on the id class's own
			// table.
			if(ClassInfo.IdClass.TableName != ClassInfo.TableName)
				return criteria;
			else
				return CriteriaOperator.And(criteria, idClassCriteria);
		}
		readonly CriteriaOperator idClassCriteria;
		protected override void InternalGenerateSql(CriteriaOperator criteria) {
			// This removes the key from the collection that GenerateSql stored, which is the
			// caller's collection when one was passed in.
			properties.Remove(ClassInfo.KeyProperty);
			ArrayList updateFields = GetFieldList();
			// The filter tree is built only when this table has at least one column to set. The
			// statement is still returned either way.
			if(updateFields.Count != 0) {
				BuildAssociationTree(GetFeaturedCriteria(criteria)); 
			}
		}
		UpdateQueryGenerator(XPDictionary dictionary, Hashtable parameters, object theObject, CriteriaOperator idClassCriteria) 
			: base(dictionary, parameters, theObject) {
			this.idClassCriteria = idClassCriteria; 
		}
		UpdateQueryGenerator(XPClassInfo classInfo)
			: base(classInfo) {
		}
		public static ArrayList GenerateUpdate(XPDictionary dictionary, Hashtable parameters, object theObject, MemberInfoCollection properties, CriteriaOperator criteria, CriteriaOperator idClassCriteria) {
			// The update always targets the object's own key, combined with any extra filter by
			// And.
			CriteriaOperator pkCriteria = UpdateQueryGenerator.BuildKeyCriteria(dictionary, theObject);
			CriteriaOperator featuredCriteria = CriteriaOperator.And(pkCriteria, criteria);
			return new UpdateQueryGenerator(dictionary,  parameters, theObject, idClassCriteria).GenerateSql(featuredCriteria, properties);
		}
		public static ArrayList GenerateUpdate(XPDictionary dictionary, object theObject, MemberInfoCollection properties, CriteriaOperator criteria, CriteriaOperator idClassCriteria) {
			return GenerateUpdate(dictionary, new Hashtable(), theObject, properties, criteria, idClassCriteria);
		}
		public static ArrayList GenerateUpdate(XPClassInfo classInfo, MemberInfoCollection properties, CriteriaOperator criteria) {
			return new UpdateQueryGenerator(classInfo).GenerateSql(criteria, properties);
		}
		public static ArrayList GenerateUpdate(XPDictionary dictionary, Hashtable parameters, object theObject, MemberInfoCollection properties, CriteriaOperator criteria) {
			return GenerateUpdate(dictionary, parameters, theObject, properties, criteria, null);
		}
		public static ArrayList GenerateUpdate(XPDictionary dictionary, Hashtable parameters, object theObject, MemberInfoCollection properties) {
			return GenerateUpdate(dictionary, parameters, theObject, properties, null);
		}
		protected override BaseStatement CreateRootStatement(DBTable table, string alias) {
			return new UpdateStatement(table, alias);
		}
	}
	public class DeleteQueryGenerator : BaseObjectQueryGenerator {
		protected DeleteStatement Root { get { return (DeleteStatement)base.Root; } }
		protected override void InitData() {
			base.InitData();
			Root.RecordsAffected = 1;
		}
		protected override void InternalGenerateSql(CriteriaOperator criteria) {
			BuildAssociationTree(criteria);
		}
		DeleteQueryGenerator(XPDictionary dictionary, object theObject) 
			: base(dictionary, new Hashtable(), theObject) {
		}
		DeleteQueryGenerator(XPClassInfo classInfo)
			: base(classInfo) {
		}
		public static ArrayList GenerateDelete(XPDictionary dictionary, object theObject) {
			// reverse=false makes this emit derived-table deletes before base-table deletes.
			return new DeleteQueryGenerator(dictionary, theObject).GenerateSql(UpdateQueryGenerator.BuildKeyCriteria(dictionary, theObject), null, false);
		}
		/// <summary>
		/// A member counts as part of the key if it is the key or if any ValueParent above it is
		/// the key.
		/// </summary>
		static bool IsContainedInKey(XPMemberInfo mi) {
			if(mi.IsKey) return true;
			if(mi.ValueParent != null) return IsContainedInKey(mi.ValueParent);
			return false;
		}
		/// <summary>
		/// Builds updates over the non-key reference members that lack NoForeignKey and are not
		/// ServiceField. It returns an empty list for no keys or no such members. With no source
		/// object, GetMemberParameter gives a null value wherever the source object is null.
		/// </summary>
		public static ArrayList GenerateUpdatesBeforeDelete(XPClassInfo classInfo, IList keys) {			
			ArrayList updaters = new ArrayList();
			if(keys.Count == 0)
				return updaters;	
			MemberInfoCollection properties = new MemberInfoCollection();
			foreach(XPMemberInfo mi in classInfo.ObjectProperties) {
				if(!IsContainedInKey(mi)) {
					if(!mi.HasAttribute(typeof(NoForeignKeyAttribute))) {
						if(!(mi is ServiceField)) {
							properties.Add(mi);
						}
					}
				}
			}
			if(properties.Count == 0)
				return updaters;	
			// Lists over 256 keys are split in half recursively. For example, 600 keys become 300
			// and 300, then four lists of 150, so each IN list holds at most 256 entries.
			if(keys.Count > 256) {
				updaters.AddRange(GenerateUpdatesBeforeDelete(classInfo, new ArrayList(keys).GetRange(0, keys.Count / 2)));
				updaters.AddRange(GenerateUpdatesBeforeDelete(classInfo, new ArrayList(keys).GetRange(keys.Count / 2, keys.Count - keys.Count / 2)));
			} else {
				CriteriaOperator criteria = new InOperator(classInfo.KeyProperty.Name, keys);
				ArrayList updates = UpdateQueryGenerator.GenerateUpdate(classInfo, properties, criteria);
				foreach(UpdateStatement updater in updates) {
					// Each statement expects one affected row per key in its IN list.
					updater.RecordsAffected = keys.Count;
				}
				updaters.AddRange(updates);
			}
			return updaters;
		}
		public static ArrayList GenerateDelete(XPClassInfo classInfo, IList keys) {
			// A single key is deleted through the per-object overload, so that element is used as
			// the object whose class and key filter are resolved.
			if(keys.Count == 1) {
				return GenerateDelete(classInfo.Dictionary, keys[0]);
			}
			ArrayList deleters = new ArrayList();
			if(keys.Count > 256) {
				deleters.AddRange(GenerateDelete(classInfo, new ArrayList(keys).GetRange(0, keys.Count / 2)));
				deleters.AddRange(GenerateDelete(classInfo, new ArrayList(keys).GetRange(keys.Count / 2, keys.Count - keys.Count / 2)));
			} else {
				CriteriaOperator criteria = new InOperator(classInfo.KeyProperty.Name, keys);
				ArrayList deletes = new DeleteQueryGenerator(classInfo).GenerateSql(criteria, null, false);
				foreach(DeleteStatement deleter in deletes) {
					deleter.RecordsAffected = keys.Count;
				}
				deleters.AddRange(deletes);
			}
			return deleters;
		}
		/// <summary>
		/// Checks whether any object property of any class in the set can hold a ci. Because the
		/// set includes ci itself, a class with a reference to its own type is never picked as
		/// unreferenced.
		/// </summary>
		static bool AreReferences(XPClassInfo ci, ICollection classInfos) {
			foreach(XPClassInfo clsInfo in classInfos) {
				foreach(XPMemberInfo mi in clsInfo.ObjectProperties) {
					if(ci.IsAssignableTo(mi.ReferenceType)) {
						return true;
					}
				}
			}
			return false;
		}
		static XPClassInfo GetNonReferencedClassInfo(ICollection classInfos) {
			foreach(XPClassInfo ci in classInfos) {
				if(!AreReferences(ci, classInfos)) {
					return ci;
				}
			}
			return null;
		}
		public static ArrayList GenerateDelete(XPDictionary dictionary, ICollection objects) {
			ArrayList deleters = new ArrayList();
			IDictionary groupedObjects = new HybridDictionary();
			// Groups the objects by class, so each class can be deleted in batches.
			foreach(object o in objects) {
				XPClassInfo ci = dictionary.GetClassInfo(o);
				IList classObjects = (IList)groupedObjects[ci];
				if(classObjects == null) {
					classObjects = new ArrayList();
					groupedObjects.Add(ci, classObjects);
				}
				classObjects.Add(o);
			}
			// This repeatedly takes the first class that no remaining class references and deletes
			// its objects. For example, if A references B, A goes first and then B. The loop stops
			// when every remaining class is referenced by some class in the set.
			while(true) {
				XPClassInfo ci = GetNonReferencedClassInfo(groupedObjects.Keys);
				if (ci == null) break;
				deleters.AddRange(GenerateDelete(ci, (IList)groupedObjects[ci]));
				groupedObjects.Remove(ci);
			}
			// Classes left here reference each other, so their reference columns are updated first
			// in one pass, before any of their deletes in the next.
			foreach(DictionaryEntry entry in groupedObjects) {
				deleters.AddRange(GenerateUpdatesBeforeDelete((XPClassInfo)entry.Key, (IList)entry.Value));
			}
			foreach(DictionaryEntry entry in groupedObjects) {
				deleters.AddRange(GenerateDelete((XPClassInfo)entry.Key, (IList)entry.Value));
			}
			return deleters;
		}
		public static ArrayList GenerateDelete(XPClassInfo classInfo, CriteriaOperator criteria) {
			// The caller's filter selects the rows, and deletes run in derived-table-first order.
			return new DeleteQueryGenerator(classInfo).GenerateSql(criteria, null, false);
		}
		protected override BaseStatement CreateRootStatement(DBTable table, string alias) {
			return new DeleteStatement(table, alias);
		}
	}
}
