/*
 * Presents a persistent collection as a strongly typed IList<T>, taking the element class info
 * from T. Constructors pass their arguments on to XPBaseCollection. Where arguments are left out,
 * they fill in the default session, an empty sort list or case-insensitive copying. Typed members
 * delegate to the base Base* methods or to the non-generic IList and ICollection members and cast
 * results to T, and the generic enumerator wraps the non-generic one.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Collections;
using System.Collections.Generic;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;

namespace DevExpress.Xpo {
	[DefaultProperty("Session")]
	[DefaultEvent("ListChanged")]
	[DesignerSerializer("DevExpress.Xpo.Design.XPCollectionSerializer, DevExpress.Xpo.v6.1.Design", "System.ComponentModel.Design.Serialization.CodeDomSerializer, System.Design")]
	public class XPCollection<T> : XPBaseCollection, IList<T> {
		public XPCollection(Session session, object theOwner, XPMemberInfo refProperty) : base(session, theOwner, refProperty) { }
		public XPCollection() { }
		public XPCollection(CriteriaOperator theCriteria, params SortProperty[] sortProperties) : this(Session.DefaultSession, theCriteria, sortProperties) { }
		public XPCollection(Session session) : this(session, null, new SortProperty[] { }) { }
		public XPCollection(Session session, CriteriaOperator theCriteria, params SortProperty[] sortProperties)
			: base(session, session.GetClassInfo<T>(), theCriteria, sortProperties) { }
		public XPCollection(Session session, bool loadingEnabled) : base(session, session.GetClassInfo<T>(), loadingEnabled) { }
		public XPCollection(Session session, XPBaseCollection originalCollection, CriteriaOperator copyFilter, bool caseSensitive)
			: base(session, originalCollection, copyFilter, caseSensitive) { }
		public XPCollection(Session session, XPBaseCollection originalCollection, CriteriaOperator copyFilter)
			: this(session, originalCollection, copyFilter, false) { }
		public XPCollection(XPBaseCollection originalCollection, CriteriaOperator filter) : this(originalCollection.Session, originalCollection, filter) { }
		public XPCollection(XPBaseCollection originalCollection, CriteriaOperator filter, bool caseSensitive)
			: this(originalCollection.Session, originalCollection, filter, caseSensitive) { }
		public XPCollection(XPBaseCollection originalCollection) : this(originalCollection, null) { }
		public XPCollection(Session session, XPBaseCollection originalCollection) : this(session, originalCollection, null) { }
		public XPCollection(PersistentCriteriaEvaluationBehavior criteriaEvaluationBehavior, Session session, CriteriaOperator condition)
			: base(criteriaEvaluationBehavior, session, session.GetClassInfo<T>(), condition) {
		}
		protected override void RenewObjectClassInfoOnSessionChange() {
			this.ObjectClassInfo = this.Session.GetClassInfo(typeof(T));
		}
		protected override void AssignObjectClassInfoOnEndInit() {
			this.ObjectClassInfo = this.Session.GetClassInfo(typeof(T));
		}
		public override XPClassInfo GetObjectClassInfo() {
			// The helper's class info is filled from T on first use if it is still unset.
			if(this.Helper.ObjInfo == null)
				this.Helper.ObjInfo = this.Session.GetClassInfo(typeof(T));
			return this.ObjectClassInfo;
		}
		protected XPClassInfo ObjectClassInfo {
			get { return this.Helper.ObjInfo; }
			set {
				// Class info may be assigned only in design mode or while initializing; any other
				// assignment throws.
				if(!this.DesignMode && !this.Initializing)
					throw new NotSupportedException(Res.GetString("Collection_CannotAssignProperty", "ObjectClassInfo"));
				if(this.Helper.ObjInfo != value) {
					this.Helper.ObjInfo = value;
					// Resetting is skipped while initializing, so only a design-time change made
					// outside initialization clears sorting, criteria, items and displayable
					// properties.
					if(!this.Initializing) {
						this.Sorting.Clear();
						this.Helper.Criteria = null;
						this.Clear();
						this.DisplayableProperties = null;
					}
					// Raised whenever the class actually changes, whether or not initialization is
					// in progress; -1 refers to no particular row.
					InvokeListChanged(ListChangedType.PropertyDescriptorChanged, -1);
				}
			}
		}
		public T Lookup(object key) {
			// The session may return an object that is not in this collection. Such an object
			// yields default(T), which is null for reference types.
			object obj = this.Session.GetObjectByKey(GetObjectClassInfo(), key);
			if(obj != null)
				if(BaseIndexOf(obj) >= 0)
					return (T)obj;
			return default(T);
		}

		public void Add(T newObject) {
			base.BaseAdd(newObject);
		}
		public int IndexOf(T theObject) {
			return base.BaseIndexOf(theObject);
		}
		public bool Remove(T theObject) {
			return base.BaseRemove(theObject);
		}
		[Browsable(false)]
		[System.Runtime.CompilerServices.IndexerName("Object")]
		public new T this[int index] {
			get { return (T)BaseIndexer(index); }
		}
		void IList<T>.Insert(int index, T item) {
			// The requested index is ignored, and the item is added just as Add adds it.
			Add(item);
		}

		void IList<T>.RemoveAt(int index) {
			((IList)this).RemoveAt(index);
		}

		T IList<T>.this[int index] {
			get { return this[index]; }
			// Setting goes through the non-generic IList indexer, since the typed indexer has no
			// setter.
			set { ((IList)this)[index] = value; }
		}

		void ICollection<T>.Clear() {
			((IList)this).Clear();
		}

		bool ICollection<T>.Contains(T item) {
			return ((IList)this).Contains(item);
		}

		void ICollection<T>.CopyTo(T[] array, int arrayIndex) {
			((ICollection)this).CopyTo(array, arrayIndex);
		}

		int ICollection<T>.Count {
			get { return Count; }
		}

		bool ICollection<T>.IsReadOnly {
			get { return ((IList)this).IsReadOnly; }
		}

		IEnumerator<T> IEnumerable<T>.GetEnumerator() {
			return new TypedCollectionEnumeratorWrapper(((IEnumerable)this).GetEnumerator());
		}

		class TypedCollectionEnumeratorWrapper: IEnumerator<T> {
			readonly IEnumerator nested;
			public TypedCollectionEnumeratorWrapper(IEnumerator nestedEnumerator) {
				this.nested = nestedEnumerator;
			}
			T IEnumerator<T>.Current {
				// Each item is cast to T, so an element of another type makes this throw.
				get { return (T)Current; }
			}
			public void Dispose() {
				// The nested enumerator is disposed only when it implements IDisposable.
				IDisposable disposable = nested as IDisposable;
				if (disposable != null) {
					disposable.Dispose();
				}
			}
			public object Current {
				get { return nested.Current; }
			}
			public bool MoveNext() {
				return nested.MoveNext();
			}
			public void Reset() {
				nested.Reset();
			}
		}
	}
}
