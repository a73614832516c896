using System;
using System.Collections;
using System.ComponentModel;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Helpers;
using DevExpress.Xpo.Metadata;

namespace DevExpress.Xpo {
	public class Session : Component {
		protected XPDictionary dict;
		internal Processing processingSave;
		internal Processing processingDelete;
		public Session() { }
		public Session(XPDictionary dictionary) { dict = dictionary; }
		public Session(IDataLayer layer, params IDisposable[] disposeOnDisconnect) { }
		public virtual XPDictionary Dictionary { get { return dict; } }
		protected internal virtual bool IsUnitOfWork { get { return false; } }
		public static Session DefaultSession { get { throw new NotImplementedException(); } }
		protected static XPDictionary CreateDesignTimeDictionary(ISite site) { throw new NotImplementedException(); }
		public bool InTransaction { get { throw new NotImplementedException(); } }
		public void BeginTransaction() { throw new NotImplementedException(); }
		public void CommitTransaction() { throw new NotImplementedException(); }
		public void RollbackTransaction() { throw new NotImplementedException(); }
		public XPClassInfo GetClassInfo<T>() { return GetClassInfo(typeof(T)); }
		public XPClassInfo GetClassInfo(Type classType) { throw new NotImplementedException(); }
		public XPClassInfo GetClassInfo(object theObject) { throw new NotImplementedException(); }
		public object GetObjectByKey(XPClassInfo classInfo, object id) { throw new NotImplementedException(); }
		public ICollection GetObjects(XPClassInfo classInfo, CriteriaOperator criteria, SortProperty[] sorting, int topSelectedRecords, object arg5, bool arg6) { throw new NotImplementedException(); }
		public object FindObject(Type classType, CriteriaOperator criteria) { throw new NotImplementedException(); }
		public IDataLayer DataLayer { get { throw new NotImplementedException(); } }
		public void Save(object theObject) { throw new NotImplementedException(); }
		public void Delete(object theObject) { throw new NotImplementedException(); }
		public bool IsNewObject(object theObject) { throw new NotImplementedException(); }
		public SessionCache Cache { get { throw new NotImplementedException(); } }
		public XPObjectTypesManager TypesManager { get { throw new NotImplementedException(); } }
		public LockingOption LockingOption { get { throw new NotImplementedException(); } }
		internal void TriggerObjectSaving(object theObject) { throw new NotImplementedException(); }
		internal void TriggerObjectSaved(object theObject) { throw new NotImplementedException(); }
		internal XPObjectType GetObjectType(object theObject) { throw new NotImplementedException(); }
		internal void RegisterInsertedObject(object theObject) { throw new NotImplementedException(); }
		internal void RegisterDeletedObject(object theObject) { throw new NotImplementedException(); }
		internal void CheckDuplicateObjectInCache(object theObject) { throw new NotImplementedException(); }
		internal int IncrementObjectVersion(object theObject) { throw new NotImplementedException(); }
		internal void SetKeyValue(object theObject, object key) { throw new NotImplementedException(); }
		public void UpdateSchema(params XPClassInfo[] types) { throw new NotImplementedException(); }
	}
}
