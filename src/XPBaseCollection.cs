/*
 * A bindable list of persistent objects of one class. It loads its objects lazily, on first use
 * of its contents, from the store through its session (criteria and sorting), from another
 * collection (a filtered copy), or from the store plus the session's pending changes (criteria
 * evaluated in the transaction); an association collection loads the objects of its owner
 * through its helper and keeps the links in step on Add and Remove. Sorting set after loading is
 * applied in memory. Changes are announced through ListChanged and CollectionChanged.
 */
using System;
using System.Collections;
using System.ComponentModel;
using DevExpress.Data.Filtering;
using DevExpress.Data.Filtering.Helpers;
using DevExpress.Xpo.Exceptions;
using DevExpress.Xpo.Helpers;
using DevExpress.Xpo.Metadata;
using DevExpress.Xpo.Metadata.Helpers;

namespace DevExpress.Xpo {
	/// <summary>
	/// Subclasses supply the element class through the three abstract members. The contents live in
	/// Helper.ObjList and are filled by Load on first use of Count, the indexers, the enumerator,
	/// IndexOf or CopyTo.
	/// </summary>
	public abstract class XPBaseCollection : Component, IList, IBindingList, ITypedList, ISupportInitialize {
		Session session;
		XPRefCollectionHelper helper;
		SortingCollection sorting;
		/// <summary>
		/// When false, Load marks the helper loaded without fetching anything, so the collection
		/// holds only the objects added to it.
		/// </summary>
		bool loadingEnabled = true;
		bool initializing;
		string displayableProperties;
		CollectionBindingBehavior bindingBehavior = CollectionBindingBehavior.AllowNew | CollectionBindingBehavior.AllowRemove;
		/// <summary>
		/// When set, the contents are this collection's objects that the filter fits, evaluated in
		/// memory with caseSensitive.
		/// </summary>
		XPBaseCollection originalCollection;
		/// <summary>
		/// Holds either the copy filter or the in-transaction condition; both are evaluated in
		/// memory, never sent to the store as criteria.
		/// </summary>
		CriteriaOperator filter;
		bool caseSensitive;
		bool inTransaction;
		/// <summary>
		/// The object that the outermost BaseAdd is adding. It is saved and restored around
		/// Helper.Add, so nested adds of other objects leave it as it was.
		/// </summary>
		object adding;
		public event ListChangedEventHandler ListChanged;
		public event XPCollectionChangedEventHandler CollectionChanged;
		protected XPBaseCollection() : this(Session.DefaultSession, null, null, null) { }
		/// <summary>
		/// An association collection: the helper kind follows the member's many-to-many flag, and
		/// OnObjectChanged is passed so that changes to elements raise ItemChanged.
		/// </summary>
		protected XPBaseCollection(Session session, object theOwner, XPMemberInfo refProperty) {
			this.session = session;
			if(refProperty.IsManyToMany)
				helper = new XPRefCollectionHelperManyToMany(new ObjectChangeEventHandler(OnObjectChanged), theOwner, refProperty);
			else
				helper = new XPRefCollectionHelperOneToMany(new ObjectChangeEventHandler(OnObjectChanged), theOwner, refProperty);
			helper.ObjInfo = refProperty.CollectionElementType;
			sorting = new SortingCollection(this);
		}
		/// <summary>
		/// A plain collection: the helper queries the store with these criteria, and Load passes on
		/// the sort properties.
		/// </summary>
		protected XPBaseCollection(Session session, XPClassInfo objType, CriteriaOperator theCriteria, SortProperty[] sortProperties) {
			this.session = session;
			helper = new XPCollectionHelper(new ObjectChangeEventHandler(OnObjectChanged), session);
			helper.ObjInfo = objType;
			helper.Criteria = theCriteria;
			sorting = new SortingCollection(this);
			if(sortProperties != null)
				sorting.AddRange(sortProperties);
		}
		protected XPBaseCollection(Session session, XPClassInfo objType, bool loadingEnabled) : this(session, objType, null, null) {
			this.loadingEnabled = loadingEnabled;
		}
		/// <summary>
		/// objType is null here, so the element class comes only from GetObjectClassInfo.
		/// </summary>
		protected XPBaseCollection(Session session, XPBaseCollection originalCollection, CriteriaOperator copyFilter, bool caseSensitive) : this(session, null, null, null) {
			this.originalCollection = originalCollection;
			this.filter = copyFilter;
			this.caseSensitive = caseSensitive;
		}
		protected XPBaseCollection(PersistentCriteriaEvaluationBehavior criteriaEvaluationBehavior, Session session, XPClassInfo objType, CriteriaOperator condition) : this(session, objType, null, null) {
			// In transaction, the condition is kept as the filter and checked in memory against
			// stored plus pending objects; otherwise it goes to the store as the helper's
			// criteria.
			if(criteriaEvaluationBehavior == PersistentCriteriaEvaluationBehavior.InTransaction) {
				inTransaction = true;
				filter = condition;
			} else
				helper.Criteria = condition;
		}
		public Session Session { get { return session; } }
		protected abstract void RenewObjectClassInfoOnSessionChange();
		protected abstract void AssignObjectClassInfoOnEndInit();
		public abstract XPClassInfo GetObjectClassInfo();
		public XPRefCollectionHelper Helper { get { return helper; } }
		protected bool Initializing { get { return initializing; } }
		public void BeginInit() {
			initializing = true;
		}
		public void EndInit() {
			// Runs while Initializing is still true.
			AssignObjectClassInfoOnEndInit();
			initializing = false;
		}
		public bool IsLoaded { get { return Helper.Loaded; } }
		public bool LoadingEnabled { get { return loadingEnabled; } }
		#region Loading
		/// <summary>
		/// Loaded is set even when loading is disabled, so later calls never try to fetch again.
		/// </summary>
		void Load() {
			if(Helper.Loaded)
				return;
			if(loadingEnabled) {
				foreach(object theObject in GetLoadedObjects())
					Helper.InternalAddObject(theObject);
			}
			Helper.Loaded = true;
		}
		/// <summary>
		/// Each name gets the helper's sorting prefix, so a sort on "Name" reaches the store as
		/// that prefix followed by "Name".
		/// </summary>
		SortProperty[] GetSortProperties() {
			SortProperty[] result = new SortProperty[Sorting.Count];
			for(int i = 0; i < result.Length; i++)
				result[i] = new SortProperty(Helper.GetSortingPrefix() + Sorting[i].PropertyName, Sorting[i].Direction);
			return result;
		}
		ICollection GetLoadedObjects() {
			XPClassInfo classInfo = GetObjectClassInfo();
			// The cases are checked in order: a copy, a new owner, a plain query, then the
			// in-transaction evaluation. A new owner returns nothing because it has no stored rows
			// yet.
			if(originalCollection != null)
				return Fit(originalCollection, classInfo, filter, caseSensitive);
			if(Helper.OwnerObject != null && Session.IsNewObject(Helper.OwnerObject))
				return new object[0];
			if(!inTransaction)
				return Session.GetObjects(Helper.InternalObjectClassInfo, Helper.Criteria, GetSortProperties(), 0, null, false);
			// The hint only narrows the store query; the full filter is applied afterwards by Fit.
			CriteriaOperator hint = PersistentCriteriaInTransactionHintCriteriaGenerator.GetHintCriteria(Session, classInfo, filter);
			ArrayList objects = new ArrayList(Session.GetObjects(classInfo, hint, GetSortProperties(), 0, null, false));
			// Objects being saved are added if their class is assignable to the element class;
			// objects being deleted or deferred-deleted are removed, so the result reflects the
			// session's pending changes.
			if(Session.processingSave != null)
				AddPending(objects, classInfo, Session.processingSave.ProcessedList);
			if(Session.processingDelete != null) {
				foreach(object theObject in Session.processingDelete.ProcessedList)
					objects.Remove(theObject);
			}
			foreach(object theObject in Session.deferredDeleted)
				objects.Remove(theObject);
			// The filter is evaluated case-insensitively here, whatever caseSensitive holds.
			ArrayList result = Fit(objects, classInfo, filter, false);
			// Pending objects are appended after the store's sorted rows, so the merged list is
			// sorted again in memory.
			if(Sorting.Count > 0)
				Sort(result, classInfo);
			return result;
		}
		void AddPending(ArrayList objects, XPClassInfo classInfo, ICollection pending) {
			foreach(object theObject in pending) {
				// The Contains check keeps an object that is both stored and pending from
				// appearing twice.
				if(Session.GetClassInfo(theObject).IsAssignableTo(classInfo) && !objects.Contains(theObject))
					objects.Add(theObject);
			}
		}
		static ArrayList Fit(IEnumerable objects, XPClassInfo classInfo, CriteriaOperator criteria, bool caseSensitive) {
			ArrayList result = new ArrayList();
			// One evaluator serves every object; only objects it fits are kept, in their input
			// order.
			ExpressionEvaluator evaluator = new ExpressionEvaluator(classInfo.GetEvaluatorContextDescriptor(), criteria, caseSensitive);
			foreach(object theObject in objects) {
				if(evaluator.Fit(theObject))
					result.Add(theObject);
			}
			return result;
		}
		#endregion
		#region Sorting
		public SortingCollection Sorting {
			get { return sorting; }
			set {
				SortingCollection previous = sorting;
				// The new sort is kept in a fresh collection. Before loading it is only stored,
				// and it takes effect through GetSortProperties or Sort when Load runs.
				sorting = new SortingCollection(this);
				if(value != null)
					sorting.Add(value);
				if(!IsLoaded)
					return;
				if(sorting.Count > 0) {
					ArrayList objects = new ArrayList(Helper.ObjList);
					// If sorting throws, the previous sort is restored before rethrowing, so
					// Sorting keeps matching the order of the list.
					try {
						Sort(objects, GetObjectClassInfo());
					} catch {
						sorting = previous;
						throw;
					}
					// The list is refilled in place rather than replaced.
					Helper.ObjList.Clear();
					foreach(object theObject in objects)
						Helper.ObjList.Add(theObject);
				}
				// A reset is raised even when the sort was removed and the order did not change.
				InvokeListChanged(ListChangedType.Reset, -1);
			}
		}
		void Sort(ArrayList objects, XPClassInfo classInfo) {
			// One descriptor per sort property, in sort order; the comparer uses the collection's
			// caseSensitive setting.
			PropertyDescriptorCollection descriptors = new PropertyDescriptorCollection(null);
			foreach(SortProperty sp in Sorting)
				descriptors.Add(new MemberPathDescriptor(classInfo, sp.PropertyName));
			objects.Sort(XPCollectionCompare.CreateComparer(Sorting, caseSensitive, descriptors));
		}
		#endregion
		#region Binding
		public string DisplayableProperties {
			get {
				// Without an explicit value the list is computed again from the class on every
				// read.
				if(displayableProperties != null)
					return displayableProperties;
				return GetDisplayableProperties(GetObjectClassInfo());
			}
			set { displayableProperties = value; }
		}
		static string GetDisplayableProperties(XPClassInfo classInfo) {
			ArrayList names = new ArrayList();
			foreach(XPMemberInfo member in classInfo.Members) {
				// Only public members that are persistent or are collections; for public
				// persistent A and private B the result is "A".
				if(member.IsPublic && (member.IsPersistent || member.IsCollection))
					names.Add(member.Name);
			}
			return string.Join(";", (string[])names.ToArray(typeof(string)));
		}
		public CollectionBindingBehavior BindingBehavior { get { return bindingBehavior; } set { bindingBehavior = value; } }
		protected void InvokeListChanged(ListChangedType changedType, int newIndex) {
			if(ListChanged != null)
				ListChanged(this, new ListChangedEventArgs(changedType, newIndex));
		}
		void InvokeCollectionChanged(XPCollectionChangedType changedType, object theObject, int index) {
			if(CollectionChanged != null)
				CollectionChanged(this, new XPCollectionChangedEventArgs(changedType, theObject, index));
		}
		void OnObjectChanged(object sender, ObjectChangeEventArgs e) {
			// Looked up directly in ObjList without loading, so changes from objects not in the
			// list raise nothing.
			int index = Helper.ObjList.IndexOf(sender);
			if(index >= 0)
				InvokeListChanged(ListChangedType.ItemChanged, index);
		}
		PropertyDescriptorCollection ITypedList.GetItemProperties(PropertyDescriptor[] listAccessors) {
			PropertyDescriptorCollection result = new PropertyDescriptorCollection(null);
			XPClassInfo classInfo = GetListClassInfo(listAccessors);
			// For a nested list the element class's own displayable properties are used, ignoring
			// this collection's DisplayableProperties. Empty names, such as the single one an
			// empty string splits into, are skipped.
			string names = listAccessors != null && listAccessors.Length > 0 ? GetDisplayableProperties(classInfo) : DisplayableProperties;
			foreach(string name in names.Split(';')) {
				if(name.Length > 0)
					result.Add(new MemberPathDescriptor(classInfo, name));
			}
			return result;
		}
		string ITypedList.GetListName(PropertyDescriptor[] listAccessors) {
			return GetListClassInfo(listAccessors).FullName;
		}
		// The element class of the collection that the last list accessor leads to.
		XPClassInfo GetListClassInfo(PropertyDescriptor[] listAccessors) {
			// Each accessor name is resolved from the current class, and the element type of its
			// last member becomes the class for the next accessor; with "Orders" then "Items" the
			// result is the element class of Items.
			XPClassInfo classInfo = GetObjectClassInfo();
			if(listAccessors != null) {
				foreach(PropertyDescriptor accessor in listAccessors) {
					MemberInfoCollection path = new MemberInfoCollection(classInfo, accessor.Name, true);
					classInfo = path[path.Count - 1].CollectionElementType;
				}
			}
			return classInfo;
		}
		bool IBindingList.AllowEdit { get { return true; } }
		bool IBindingList.AllowNew { get { return (BindingBehavior & CollectionBindingBehavior.AllowNew) != 0; } }
		bool IBindingList.AllowRemove { get { return (BindingBehavior & CollectionBindingBehavior.AllowRemove) != 0; } }
		object IBindingList.AddNew() {
			// The object is created in this collection's session, then added through BaseAdd,
			// which raises the add events.
			object newObject = GetObjectClassInfo().CreateNewObject(Session);
			BaseAdd(newObject);
			return newObject;
		}
		bool IBindingList.SupportsChangeNotification { get { return true; } }
		bool IBindingList.SupportsSearching { get { return true; } }
		bool IBindingList.SupportsSorting { get { return true; } }
		bool IBindingList.IsSorted { get { return Sorting.Count > 0; } }
		PropertyDescriptor IBindingList.SortProperty {
			// Only the first sort property is reported, though Sorting may hold more.
			get { return Sorting.Count > 0 ? new MemberPathDescriptor(GetObjectClassInfo(), Sorting[0].PropertyName) : null; }
		}
		ListSortDirection IBindingList.SortDirection {
			get { return Sorting.Count > 0 && Sorting[0].Direction == SortingDirection.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending; }
		}
		void IBindingList.ApplySort(PropertyDescriptor property, ListSortDirection direction) {
			// Replaces the whole sort with this single property.
			Sorting = new SortingCollection(this, new SortProperty(property.Name, direction == ListSortDirection.Descending ? SortingDirection.Descending : SortingDirection.Ascending));
		}
		void IBindingList.RemoveSort() {
			Sorting = null;
		}
		int IBindingList.Find(PropertyDescriptor property, object key) {
			// A linear scan that loads the collection; static Equals also matches a null value
			// with a null key.
			for(int i = 0; i < Count; i++) {
				if(Equals(property.GetValue(BaseIndexer(i)), key))
					return i;
			}
			return -1;
		}
		void IBindingList.AddIndex(PropertyDescriptor property) {
		}
		void IBindingList.RemoveIndex(PropertyDescriptor property) {
		}
		#endregion
		#region List
		public int BaseIndexOf(object theObject) {
			// Loads first, so every caller sees the full contents.
			Load();
			return Helper.ObjList.IndexOf(theObject);
		}
		/// <summary>
		/// An association helper sets the object's reference to the owner, which comes back here
		/// through the reference change; that inner call finds the object in `adding` and leaves
		/// the adding to the outer one.
		/// </summary>
		public int BaseAdd(object newObject) {
			IXPSimpleObject simpleObject = newObject as IXPSimpleObject;
			// Only objects implementing IXPSimpleObject are checked for their session; others are
			// added as they are.
			if(simpleObject != null && !ReferenceEquals(simpleObject.Session, Session))
				throw new SessionMixingException(simpleObject.Session, newObject);
			int index = BaseIndexOf(newObject);
			// An object already present returns its index with no events; the inner call for the
			// object being added returns -1.
			if(index >= 0 || ReferenceEquals(newObject, adding))
				return index;
			InvokeCollectionChanged(XPCollectionChangedType.BeforeAdd, newObject, -1);
			object previous = adding;
			adding = newObject;
			try {
				index = Helper.Add(newObject);
			} finally {
				adding = previous;
			}
			InvokeCollectionChanged(XPCollectionChangedType.AfterAdd, newObject, index);
			InvokeListChanged(ListChangedType.ItemAdded, index);
			return index;
		}
		public bool BaseRemove(object theObject) {
			int index = BaseIndexOf(theObject);
			// Helper.Remove is called whatever the index, but events fire only when the object was
			// in the list, and the result says whether it was.
			if(index >= 0)
				InvokeCollectionChanged(XPCollectionChangedType.BeforeRemove, theObject, index);
			Helper.Remove(theObject);
			if(index < 0)
				return false;
			InvokeCollectionChanged(XPCollectionChangedType.AfterRemove, theObject, index);
			InvokeListChanged(ListChangedType.ItemDeleted, index);
			return true;
		}
		public object BaseIndexer(int index) {
			Load();
			return Helper.ObjList[index];
		}
		public int Count {
			get {
				Load();
				return Helper.ObjList.Count;
			}
		}
		/// <summary>
		/// Drops the objects in memory; the next use loads them again.
		/// </summary>
		public void Clear() {
			Helper.Reload();
			InvokeListChanged(ListChangedType.Reset, -1);
		}
		public object this[int index] { get { return BaseIndexer(index); } }
		public IEnumerator GetEnumerator() {
			Load();
			return Helper.ObjList.GetEnumerator();
		}
		int IList.Add(object value) {
			return BaseAdd(value);
		}
		bool IList.Contains(object value) {
			return BaseIndexOf(value) >= 0;
		}
		int IList.IndexOf(object value) {
			return BaseIndexOf(value);
		}
		void IList.Insert(int index, object value) {
			// The index is not used; the object goes where Helper.Add puts it.
			BaseAdd(value);
		}
		void IList.Remove(object value) {
			BaseRemove(value);
		}
		void IList.RemoveAt(int index) {
			// Reading the object by index loads the collection before removing it.
			BaseRemove(BaseIndexer(index));
		}
		bool IList.IsFixedSize { get { return false; } }
		bool IList.IsReadOnly { get { return false; } }
		object IList.this[int index] {
			get { return BaseIndexer(index); }
			set { throw new NotSupportedException(); }
		}
		void ICollection.CopyTo(Array array, int index) {
			Load();
			Helper.ObjList.CopyTo(array, index);
		}
		bool ICollection.IsSynchronized { get { return false; } }
		object ICollection.SyncRoot { get { return this; } }
		#endregion
		/// <summary>
		/// A member, or a dotted path of reference members, of the element class, read and written
		/// through the class's member infos.
		/// </summary>
		sealed class MemberPathDescriptor : PropertyDescriptor {
			XPClassInfo classInfo;
			MemberInfoCollection path;
			public MemberPathDescriptor(XPClassInfo classInfo, string name) : base(name, null) {
				this.classInfo = classInfo;
				// The path is resolved once, when the descriptor is created.
				this.path = new MemberInfoCollection(classInfo, name, true);
			}
			XPMemberInfo Member { get { return path[path.Count - 1]; } }
			/// <summary>
			/// Falls back to object when the class info has no class type.
			/// </summary>
			public override Type ComponentType { get { return classInfo.ClassType != null ? classInfo.ClassType : typeof(object); } }
			/// <summary>
			/// A dotted path is always read-only; a single member is read-only as its member info
			/// says.
			/// </summary>
			public override bool IsReadOnly { get { return path.Count > 1 || Member.IsReadOnly; } }
			public override Type PropertyType { get { return Member.MemberType; } }
			public override bool CanResetValue(object component) {
				return false;
			}
			public override object GetValue(object component) {
				object value = component;
				// Walks the path from the component; a null at any step gives null, so
				// "Customer.Name" with no Customer reads as null.
				foreach(XPMemberInfo member in path) {
					if(value == null)
						return null;
					value = member.GetValue(value);
				}
				return value;
			}
			public override void SetValue(object component, object value) {
				// Writes the last member on the component itself, which matches the path only when
				// it has one member, the only case IsReadOnly allows.
				Member.SetValue(component, value);
				OnValueChanged(component, EventArgs.Empty);
			}
			public override void ResetValue(object component) {
			}
			public override bool ShouldSerializeValue(object component) {
				return false;
			}
		}
	}
}
