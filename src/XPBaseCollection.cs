using System;
using System.Collections;
using System.ComponentModel;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.Helpers;
using DevExpress.Xpo.Metadata;

namespace DevExpress.Xpo {
	public abstract class XPBaseCollection : Component, IList {
		protected XPBaseCollection() { }
		protected XPBaseCollection(Session session, object theOwner, XPMemberInfo refProperty) { }
		protected XPBaseCollection(Session session, XPClassInfo objType, CriteriaOperator theCriteria, SortProperty[] sortProperties) { }
		protected XPBaseCollection(Session session, XPClassInfo objType, bool loadingEnabled) { }
		protected XPBaseCollection(Session session, XPBaseCollection originalCollection, CriteriaOperator copyFilter, bool caseSensitive) { }
		protected XPBaseCollection(PersistentCriteriaEvaluationBehavior criteriaEvaluationBehavior, Session session, XPClassInfo objType, CriteriaOperator condition) { }
		public Session Session { get { throw new NotImplementedException(); } }
		protected abstract void RenewObjectClassInfoOnSessionChange();
		protected abstract void AssignObjectClassInfoOnEndInit();
		public abstract XPClassInfo GetObjectClassInfo();
		public XPRefCollectionHelper Helper { get { throw new NotImplementedException(); } }
		protected bool Initializing { get { throw new NotImplementedException(); } }
		public SortingCollection Sorting { get { throw new NotImplementedException(); } }
		public string DisplayableProperties { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
		protected void InvokeListChanged(ListChangedType changedType, int newIndex) { throw new NotImplementedException(); }
		public int BaseIndexOf(object theObject) { throw new NotImplementedException(); }
		public int BaseAdd(object newObject) { throw new NotImplementedException(); }
		public bool BaseRemove(object theObject) { throw new NotImplementedException(); }
		public object BaseIndexer(int index) { throw new NotImplementedException(); }
		public bool IsLoaded { get { throw new NotImplementedException(); } }
		public bool LoadingEnabled { get { throw new NotImplementedException(); } }
		public int Count { get { throw new NotImplementedException(); } }
		public void Clear() { throw new NotImplementedException(); }
		public object this[int index] { get { throw new NotImplementedException(); } }
		public IEnumerator GetEnumerator() { throw new NotImplementedException(); }
		int IList.Add(object value) { throw new NotImplementedException(); }
		bool IList.Contains(object value) { throw new NotImplementedException(); }
		int IList.IndexOf(object value) { throw new NotImplementedException(); }
		void IList.Insert(int index, object value) { throw new NotImplementedException(); }
		void IList.Remove(object value) { throw new NotImplementedException(); }
		void IList.RemoveAt(int index) { throw new NotImplementedException(); }
		bool IList.IsFixedSize { get { throw new NotImplementedException(); } }
		bool IList.IsReadOnly { get { throw new NotImplementedException(); } }
		object IList.this[int index] { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
		void ICollection.CopyTo(Array array, int index) { throw new NotImplementedException(); }
		bool ICollection.IsSynchronized { get { throw new NotImplementedException(); } }
		object ICollection.SyncRoot { get { throw new NotImplementedException(); } }
	}
}
