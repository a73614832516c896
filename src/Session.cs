/*
 * A session saves, loads and deletes persistent objects through a data layer. It keeps an identity
 * map of the objects it loaded or saved, collects saves and deletes of a transaction in the
 * processing queues, and sends their statements to the data layer when the transaction commits;
 * a rollback puts the cache and the objects' versions back as they were. A session made without a
 * data layer connects on first use to one over a new in-memory store.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using DevExpress.Data.Filtering;
using DevExpress.Data.Filtering.Helpers;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Exceptions;
using DevExpress.Xpo.Generators;
using DevExpress.Xpo.Helpers;
using DevExpress.Xpo.Metadata;
using DevExpress.Xpo.Metadata.Helpers;

namespace DevExpress.Xpo {
	/// <summary>
	/// Cache, types manager, data layer and dictionary are each created on first read and then
	/// kept, so an unconfigured session works as soon as it is used.
	/// </summary>
	public class Session : Component {
		/// <summary>
		/// Shared by the whole process and created by the first read of DefaultSession.
		/// </summary>
		static Session defaultSession;
		protected XPDictionary dict;
		IDataLayer dataLayer;
		IDisposable[] disposeOnDisconnect;
		SessionCache cache;
		XPObjectTypesManager typesManager;
		LockingOption lockingOption = LockingOption.Optimistic;
		bool inTransaction;
		/// <summary>
		/// Objects of deferred-deletion classes marked deleted by Delete. Commit clears references
		/// to them along with the really deleted objects, rollback unmarks them, and both empty the
		/// list.
		/// </summary>
		internal ArrayList deferredDeleted = new ArrayList();
		/// <summary>
		/// Both queues are created by BeginTransaction and set to null when the transaction ends;
		/// Save and Delete hand them over by reference.
		/// </summary>
		internal Processing processingSave;
		internal Processing processingDelete;
		public event ObjectManipulationEventHandler ObjectSaving;
		public event ObjectManipulationEventHandler ObjectSaved;
		public Session() {
		}
		public Session(XPDictionary dictionary) {
			this.dict = dictionary;
		}
		public Session(IDataLayer layer, params IDisposable[] disposeOnDisconnect) {
			this.dataLayer = layer;
			this.dict = layer.Dictionary;
			this.disposeOnDisconnect = disposeOnDisconnect;
		}
		public virtual XPDictionary Dictionary {
			get {
				if(dict == null)
					dict = new XPDictionary();
				return dict;
			}
		}
		protected internal virtual bool IsUnitOfWork { get { return false; } }
		public static Session DefaultSession {
			get {
				if(defaultSession == null)
					defaultSession = new Session();
				return defaultSession;
			}
		}
		protected static XPDictionary CreateDesignTimeDictionary(ISite site) {
			XPDictionary dictionary = new XPDictionary();
			// Without a site or a type discovery service the dictionary stays empty; otherwise
			// every discovered type is offered to QueryClassInfo, which builds infos only for
			// persistent classes.
			ITypeDiscoveryService discovery = site == null ? null : (ITypeDiscoveryService)site.GetService(typeof(ITypeDiscoveryService));
			if(discovery != null) {
				foreach(Type type in discovery.GetTypes(typeof(object), false))
					dictionary.QueryClassInfo(type);
			}
			return dictionary;
		}
		public IDataLayer DataLayer {
			get {
				// The store is created with DatabaseAndSchema, so its tables are created when
				// first needed.
				if(dataLayer == null)
					dataLayer = new SimpleDataLayer(Dictionary, new InMemoryDataStore(new DataSet(), AutoCreateOption.DatabaseAndSchema));
				return dataLayer;
			}
		}
		public SessionCache Cache {
			get {
				if(cache == null)
					cache = new SessionCache(Dictionary);
				return cache;
			}
		}
		public XPObjectTypesManager TypesManager {
			get {
				if(typesManager == null)
					typesManager = new XPObjectTypesManager(this);
				return typesManager;
			}
		}
		public LockingOption LockingOption { get { return lockingOption; } set { lockingOption = value; } }
		public XPClassInfo GetClassInfo<T>() {
			return GetClassInfo(typeof(T));
		}
		public XPClassInfo GetClassInfo(Type classType) {
			return Dictionary.GetClassInfo(classType);
		}
		public XPClassInfo GetClassInfo(object theObject) {
			return Dictionary.GetClassInfo(theObject);
		}
		#region Transactions
		public bool InTransaction { get { return inTransaction; } }
		public void BeginTransaction() {
			// Transactions do not nest; each one starts with fresh save and delete queues.
			if(inTransaction)
				throw new TransactionSequenceException("A transaction is already open.");
			inTransaction = true;
			processingSave = new ProcessingSave(this);
			processingDelete = new ProcessingDelete(this);
		}
		/// <summary>
		/// Saves first, then clears the references to the deleted objects, then deletes them, all
		/// in one batch; on failure the transaction stays open for a rollback.
		/// </summary>
		public void CommitTransaction() {
			if(!inTransaction)
				throw new TransactionSequenceException("No transaction is open.");
			// Save statements come first in the batch, then the reference updates, then the
			// deletes, so no remaining row still refers to a row when that row goes.
			ArrayList statements = new ArrayList(processingSave.ProcessObjectList());
			processingDelete.Process();
			ArrayList deleted = new ArrayList(processingDelete.ProcessedList);
			deleted.AddRange(deferredDeleted);
			foreach(object theObject in deleted) {
				// For each persistent reference member that can hold the object, one update is
				// limited to rows whose member equals it; for a class with deferred deletion, rows
				// already marked deleted are left alone.
				foreach(XPMemberInfo member in GetReferencesTo(theObject)) {
					MemberInfoCollection properties = new MemberInfoCollection(member);
					CriteriaOperator criteria = new BinaryOperator(member.Name, theObject);
					if(member.Owner.IsGCRecordObject)
						criteria = CriteriaOperator.And(criteria, new NullOperator(GCRecordField.StaticName));
					foreach(UpdateStatement update in UpdateQueryGenerator.GenerateUpdate(member.Owner, properties, criteria)) {
						update.RecordsAffected = 0;
						statements.Add(update);
					}
				}
			}
			statements.AddRange(processingDelete.ProcessObjectList());
			// One call carries the whole batch; if it throws, no in-memory object after it is
			// touched.
			ModificationResult result = DataLayer.ModifyData((ModificationStatement[])statements.ToArray(typeof(ModificationStatement)));
			processingSave.ProcessResults(result);
			// In memory, each deleted object is taken out of the loaded objects that point to it,
			// its own references that pair with a collection are set to null, and its OnDeleted
			// hook runs.
			foreach(object theObject in deleted) {
				ClearLoadedReferences(theObject);
				foreach(XPMemberInfo member in GetClassInfo(theObject).ObjectProperties) {
					if(member.GetAssociatedCollectionProperty() != null)
						member.SetValue(theObject, null);
				}
				IXPObject xpObject = theObject as IXPObject;
				if(xpObject != null)
					xpObject.OnDeleted();
			}
			// Every collection in the cache's list drops its record of pending changes.
			foreach(XPRefCollectionHelper helper in Cache.collections)
				helper.ClearChangesCache();
			EndTransaction();
		}
		/// <summary>
		/// Puts back the versions, the identity map and the deletion marks as they were before the
		/// transaction.
		/// </summary>
		public void RollbackTransaction() {
			if(!inTransaction)
				throw new TransactionSequenceException("No transaction is open.");
			((ProcessingSave)processingSave).RollbackVersions();
			// Objects the transaction inserted leave the identity map, and objects it deleted
			// return to it under their ids, undoing RegisterInsertedObject and
			// RegisterDeletedObject.
			foreach(object theObject in Cache.newObjects)
				Cache.loadedObjects.Remove(theObject);
			foreach(object theObject in Cache.deletedObjects)
				Cache.loadedObjects.Add(theObject, GetClassInfo(theObject).GetId(theObject));
			foreach(object theObject in deferredDeleted)
				GetClassInfo(theObject).GetMember(GCRecordField.StaticName).SetValue(theObject, null);
			EndTransaction();
		}
		void EndTransaction() {
			// Only the per-transaction lists are emptied. The identity map keeps what it holds, so
			// objects loaded or saved in the transaction stay cached after it ends.
			inTransaction = false;
			processingSave = null;
			processingDelete = null;
			deferredDeleted.Clear();
			Cache.savedInTransaction.Clear();
			Cache.newObjects.Clear();
			Cache.deletedObjects.Clear();
			Cache.collections.Clear();
		}
		#endregion
		#region Saving and deleting
		public void Save(object theObject) {
			Processing.Process(this, ref processingSave, theObject);
		}
		/// <summary>
		/// An object of a class with deferred deletion leaves its many-to-many collections and is marked in its GCRecord field and saved;
		/// any other is deleted with its row. References to it are cleared either way.
		/// </summary>
		public void Delete(object theObject) {
			IXPObject xpObject = theObject as IXPObject;
			if(xpObject != null)
				xpObject.OnDeleting();
			XPClassInfo ci = GetClassInfo(theObject);
			if(ci.IsGCRecordObject) {
				// The & binds tighter than the |, so the mark is the tick count with its sign bit
				// cleared and its lowest bit set: never negative, never zero and never null. A
				// tick count of 10 gives 11; one of -5 gives 2147483643.
				ci.GetMember(GCRecordField.StaticName).SetValue(theObject, Environment.TickCount & int.MaxValue | 1);
				deferredDeleted.Add(theObject);
				foreach(XPMemberInfo mi in ci.CollectionProperties)
					ProcessingDelete.RemoveManyToManyElements((XPBaseCollection)mi.GetValue(theObject));
				Save(theObject);
			} else
				Processing.Process(this, ref processingDelete, theObject);
		}
		/// <summary>
		/// Reads only each persistent class's own members, so a member a subclass inherits is not
		/// counted again; service fields are left out. The list is rebuilt on every call.
		/// </summary>
		internal ArrayList GetReferenceMembers() {
			ArrayList result = new ArrayList();
			// The stored types bring every class whose objects are stored into the dictionary.
			TypesManager.EnsureIsTypedObjectValid();
			foreach(XPClassInfo owner in new ArrayList(Dictionary.Classes)) {
				if(!owner.IsPersistent)
					continue;
				foreach(XPMemberInfo member in owner.OwnMembers) {
					if(member.IsPersistent && member.ReferenceType != null && !(member is ServiceField))
						result.Add(member);
				}
			}
			return result;
		}
		ArrayList GetReferencesTo(object theObject) {
			ArrayList result = new ArrayList();
			XPClassInfo ci = GetClassInfo(theObject);
			foreach(XPMemberInfo member in GetReferenceMembers()) {
				// Matches members whose referenced class the object's class is assignable to: a
				// member typed Person matches a deleted Employee when Employee derives from
				// Person.
				if(ci.IsAssignableTo(member.ReferenceType))
					result.Add(member);
			}
			return result;
		}
		void ClearLoadedReferences(object theObject) {
			foreach(XPMemberInfo member in GetReferencesTo(theObject)) {
				// Only objects in the identity map are visited, and their records are copied
				// before the loop. Owners of another class, owners themselves marked deleted, and
				// owners pointing elsewhere by identity are skipped.
				foreach(ObjectRecord record in new ArrayList(Cache.loadedObjects.GetObjects(member.Owner).Values)) {
					object owner = record.Object;
					if(owner == null || !GetClassInfo(owner).IsAssignableTo(member.Owner))
						continue;
					if(member.Owner.IsGCRecordObject && member.Owner.GetMember(GCRecordField.StaticName).GetValue(owner) != null)
						continue;
					if(ReferenceEquals(member.GetValue(owner), theObject))
						member.SetValue(owner, null);
				}
			}
		}
		public bool IsNewObject(object theObject) {
			// An object is new when it has no recorded id, or when the identity map holds another
			// object or nothing under that id; after RegisterInsertedObject it no longer counts as
			// new.
			object id = ObjectRecord.GetObjectRecord(theObject).id;
			return id == null || !ReferenceEquals(Cache.loadedObjects.Get(GetClassInfo(theObject), id), theObject);
		}
		internal void TriggerObjectSaving(object theObject) {
			IXPObject xpObject = theObject as IXPObject;
			if(xpObject != null)
				xpObject.OnSaving();
			if(ObjectSaving != null)
				ObjectSaving(this, new ObjectManipulationEventArgs(theObject));
		}
		internal void TriggerObjectSaved(object theObject) {
			IXPObject xpObject = theObject as IXPObject;
			if(xpObject != null)
				xpObject.OnSaved();
			if(ObjectSaved != null)
				ObjectSaved(this, new ObjectManipulationEventArgs(theObject));
		}
		internal XPObjectType GetObjectType(object theObject) {
			return TypesManager.GetObjectType(GetClassInfo(theObject));
		}
		internal void RegisterInsertedObject(object theObject) {
			object id = GetClassInfo(theObject).GetId(theObject);
			// Only an object not already mapped under its id is added, so saving it twice in a
			// transaction lists it once in newObjects, which rollback uses to unmap it.
			if(!ReferenceEquals(Cache.loadedObjects.Get(GetClassInfo(theObject), id), theObject)) {
				Cache.loadedObjects.Add(theObject, id);
				Cache.newObjects.Add(theObject);
			}
		}
		internal void RegisterDeletedObject(object theObject) {
			Cache.loadedObjects.Remove(theObject);
			Cache.deletedObjects.Add(theObject);
		}
		internal void CheckDuplicateObjectInCache(object theObject) {
			object cached = Cache.loadedObjects.Get(GetClassInfo(theObject), GetClassInfo(theObject).GetId(theObject));
			// The same instance, or no cached object, under this key passes; another instance
			// throws.
			if(cached != null && !ReferenceEquals(cached, theObject))
				throw new DifferentObjectsWithSameKeyException();
		}
		/// <summary>
		/// Gives the version the object had, which the update's condition checks, and keeps the
		/// next one in the object.
		/// </summary>
		internal int IncrementObjectVersion(object theObject) {
			// If the stored version is 4, the update checks for 4 and the object now holds 5.
			int version = OptimisticLockField.ConvertDbVersionToInt(ObjectRecord.GetVersion(theObject));
			ObjectRecord.SetVersion(theObject, version + 1);
			return version;
		}
		internal void SetKeyValue(object theObject, object key) {
			XPMemberInfo keyProperty = GetClassInfo(theObject).KeyProperty;
			// The stored key may come back as another numeric type; for example, a long 7 becomes
			// an int 7 for an int key.
			keyProperty.SetValue(theObject, Convert.ChangeType(key, keyProperty.MemberType));
		}
		public void UpdateSchema(params XPClassInfo[] types) {
			DataLayer.UpdateSchema(false, types);
		}
		#endregion
		#region Loading
		public object GetObjectByKey(XPClassInfo classInfo, object id) {
			object cached = Cache.loadedObjects.Get(classInfo, id);
			// A cached object is returned unless it carries a deletion mark, and one whose class
			// is not assignable to the requested class gives null without a query. Otherwise the
			// store is asked for one row by key.
			if(cached != null && !(classInfo.IsGCRecordObject && classInfo.GetMember(GCRecordField.StaticName).GetValue(cached) != null))
				return GetClassInfo(cached).IsAssignableTo(classInfo) ? cached : null;
			foreach(object theObject in GetObjects(classInfo, GetKeyCriteria(classInfo, id), null, 1, null, false))
				return theObject;
			return null;
		}
		static CriteriaOperator GetKeyCriteria(XPClassInfo classInfo, object id) {
			return new BinaryOperator(new OperandProperty(classInfo.KeyProperty.Name), new OperandValue(id), BinaryOperatorType.Equal);
		}
		public object FindObject(Type classType, CriteriaOperator criteria) {
			foreach(object theObject in GetObjects(GetClassInfo(classType), criteria, null, 1, null, false))
				return theObject;
			return null;
		}
		public ICollection GetObjects(XPClassInfo classInfo, CriteriaOperator criteria, SortProperty[] sorting, int topSelectedRecords) {
			return GetObjects(classInfo, criteria, sorting, topSelectedRecords, null, false);
		}
		/// <summary>
		/// Loads the objects that fit the criteria. Criteria the store cannot run whole, such as
		/// non-persistent members, narrow the query as far as they can and are checked on the
		/// loaded objects. Objects already in the identity map are returned as they are.
		/// </summary>
		public ICollection GetObjects(XPClassInfo classInfo, CriteriaOperator criteria, SortProperty[] sorting, int topSelectedRecords, CollectionCriteriaPatcher patcher, bool selectDeleted) {
			TypesManager.EnsureIsTypedObjectValid();
			ExpandedCriteriaHolder expanded = PersistentAliasesExpander.GetExpandedTopLevelCriteria(classInfo, criteria);
			ArrayList members = new ArrayList();
			// Delayed members are not selected; LoadDelayedValue reads such a member on its own.
			foreach(XPMemberInfo member in classInfo.PersistentProperties) {
				if(!member.IsDelayed)
					members.Add(member);
			}
			if(patcher == null)
				patcher = new CollectionCriteriaPatcher(selectDeleted, TypesManager);
			ArrayList result = new ArrayList();
			// With post-processing, the evaluator checks the original criteria on each loaded
			// object, and the store gets 0 instead of the row limit so it does not stop at rows
			// the evaluator drops. With a limit of 5, if rows 2 and 4 fail, the loop ends after
			// row 7.
			ExpressionEvaluator evaluator = expanded.RequiresPostProcessing ? new ExpressionEvaluator(classInfo.GetEvaluatorContextDescriptor(), criteria) : null;
			foreach(object[] row in SelectRows(classInfo, expanded.ExpandedCriteria, members, new SortingCollection(null, sorting == null ? new SortProperty[0] : sorting),
				patcher, expanded.RequiresPostProcessing ? 0 : topSelectedRecords)) {
				object theObject = GetLoadedObject(classInfo, members, row);
				if(evaluator != null && !evaluator.Fit(theObject))
					continue;
				result.Add(theObject);
				// A limit of 0 never stops the loop, as the count is at least 1 after an Add, so
				// all fitting objects are returned.
				if(result.Count == topSelectedRecords)
					break;
			}
			return result;
		}
		internal object[][] SelectRows(XPClassInfo classInfo, CriteriaOperator criteria, ICollection members, SortingCollection sorting, CollectionCriteriaPatcher patcher, int topSelectedRecords) {
			CriteriaOperatorCollection properties = new CriteriaOperatorCollection();
			// Columns follow the member order, so value i of each row belongs to members[i].
			foreach(XPMemberInfo member in members)
				properties.Add(new OperandProperty(member.Name));
			SelectStatement select = ClientSelectSqlGenerator.GenerateSelect(classInfo, criteria, properties, sorting, null, null, patcher, topSelectedRecords);
			UpdateSchema(classInfo);
			return DataLayer.SelectData(select).ResultSet[0].Rows;
		}
		/// <summary>
		/// The object of a row: from the identity map, or loaded as the class its ObjectType names,
		/// or built from the row's values.
		/// </summary>
		object GetLoadedObject(XPClassInfo classInfo, ArrayList members, object[] row) {
			XPMemberInfo key = classInfo.KeyProperty;
			object id = row[members.IndexOf(key)];
			// A cached object is returned without copying the row's values onto it, so its unsaved
			// changes are not overwritten.
			object theObject = Cache.loadedObjects.Get(classInfo, id);
			if(theObject != null)
				return theObject;
			XPClassInfo objectClass = classInfo;
			int typeIndex = members.IndexOf(classInfo.GetMember("ObjectType"));
			// For a typed class, the row's ObjectType names the class that stored it. If that is a
			// subclass, such as an Employee found through a query on Person, the object is loaded
			// by key as that class so its own members are read.
			if(classInfo.IsTypedObject && typeIndex >= 0 && row[typeIndex] != null && row[typeIndex] != DBNull.Value) {
				XPObjectType objectType = TypesManager.GetObjectType(Convert.ToInt32(row[typeIndex]));
				objectClass = objectType.TypeClassInfo;
				if(objectClass != classInfo)
					return GetObjectByKey(objectClass, id);
			}
			theObject = objectClass.CreateObject(this);
			IXPObject xpObject = theObject as IXPObject;
			if(xpObject != null)
				xpObject.OnLoading();
			try {
				// The key is set and the object put in the identity map before other members are
				// read, so a reference leading back to this object resolves through GetObjectByKey
				// to it instead of loading a second copy.
				key.SetValue(theObject, ConvertFromStorage(key, id));
				Cache.loadedObjects.Add(theObject, key.ExpandId(key.GetValue(theObject)));
				for(int i = 0; i < members.Count; i++) {
					XPMemberInfo member = (XPMemberInfo)members[i];
					if(member == key)
						continue;
					// DBNull becomes null; a non-null reference value is a key and is loaded by
					// key, which may query again.
					object value = row[i] == DBNull.Value ? null : row[i];
					if(member.ReferenceType != null) {
						if(value != null)
							value = GetObjectByKey(member.ReferenceType, value);
					} else
						value = ConvertFromStorage(member, value);
					member.SetValue(theObject, value);
				}
			} finally {
				if(xpObject != null)
					xpObject.OnLoaded();
			}
			return theObject;
		}
		static object ConvertFromStorage(XPMemberInfo member, object value) {
			ValueConverter converter = member.Converter;
			// A converter, as for enum members, gets every value, null included. Otherwise null
			// stays null and the value is converted to the member type, using the underlying type
			// of a nullable: a long 3 for an int? member becomes int 3.
			if(converter != null)
				return converter.ConvertFromStorageType(value);
			Type type = Nullable.GetUnderlyingType(member.MemberType);
			if(value == null)
				return value;
			return Convert.ChangeType(value, type != null ? type : member.MemberType);
		}
		/// <summary>
		/// Reads one [Delayed] member of a saved object from the store.
		/// </summary>
		internal object LoadDelayedValue(object theObject, XPMemberInfo member) {
			XPClassInfo ci = GetClassInfo(theObject);
			// Selects only this one column of the object's row by key; when no row comes back, the
			// value is null.
			foreach(object[] row in SelectRows(ci, GetKeyCriteria(ci, ci.GetId(theObject)), new XPMemberInfo[] { member }, null, null, 1))
				return ConvertFromStorage(member, row[0] == DBNull.Value ? null : row[0]);
			return null;
		}
		#endregion
		protected override void Dispose(bool disposing) {
			if(disposing) {
				// The cache is emptied, not dropped, and the disposables given at construction are
				// disposed; the data layer itself is disposed only if it was among them.
				if(cache != null)
					cache.Clear();
				if(disposeOnDisconnect != null) {
					foreach(IDisposable disposable in disposeOnDisconnect)
						disposable.Dispose();
				}
			}
			base.Dispose(disposing);
		}
	}
}
