/*
 * Keeps, for each persistent class, a table from key to object record, so a loaded object can be
 * found again by its key and a second live object cannot take the same key. ObjectCache registers
 * a change handler on each record it adds, and OnObjectChanged keeps the latest change reason per
 * object in objectChanges. Collected objects are dropped lazily: after a garbage collection, a
 * throwaway CompactObj's finalizer raises a shared flag, and the next Compact call sweeps dead
 * records and arms a new CompactObj. IdList gives composite keys value equality, hashing and
 * ordering so they can serve as table keys.
 */
using System;

using System.Collections;
using System.Collections.Specialized;

using DevExpress.Xpo;
using DevExpress.Xpo.Exceptions;
using DevExpress.Xpo.Metadata;
using DevExpress.Xpo.Metadata.Helpers;
using System.Collections.Generic;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.DB.Helpers;

using ICloneable = DevExpress.Xpo.DB.ICloneable;

namespace DevExpress.Xpo.Helpers {
	using De = DevExpress.Xpo.Exceptions.DXCustomException;
	using DevExpress.Xpo.DB.Exceptions;
	
	using System.Collections.Generic;

	/// <summary>
	/// Matches entries by reference identity: an ObjectRecord on either side is unwrapped to its
	/// Object before ReferenceEquals, so a record and its plain object count as the same key.
	/// </summary>
	internal sealed class ObjectHashTable : Hashtable {
		public ObjectHashTable() : this(0) {
		}
		public ObjectHashTable(int size) : base(size, (float)0.9) {
		}
		protected override int GetHash(object key) {
			return key.GetHashCode();
		}
		protected override bool KeyEquals(object item, object key) {
			ObjectRecord itemRec = key as ObjectRecord;
			if(itemRec != null)
				key = itemRec.Object;
			itemRec = item as ObjectRecord;
			if(itemRec != null)
				item = itemRec.Object;
			return object.ReferenceEquals(item, key);
		}
	}
	/// <summary>
	/// A sentinel whose only job is to be collected: the constructor clears the shared flag and the
	/// finalizer sets it, so the flag turns true once a collection has finalized an instance nobody
	/// references.
	/// </summary>
	public class CompactObj {
		public class NeedCompact {
			public bool Compact;
		}
		NeedCompact needCompact;
		public CompactObj(NeedCompact needCompact) {
			this.needCompact = needCompact;
			this.needCompact.Compact = false;
		}

		~CompactObj() {
			needCompact.Compact = true;
		}
	}

	public sealed class ObjectCache : IObjectChange {
		DevExpress.Xpo.Metadata.XPDictionary dictionary;
		DevExpress.Xpo.Metadata.XPDictionary Dictionary { get { return dictionary; } }

		HybridDictionary classes = new HybridDictionary();
		ObjectRecord objectChangeHadler;
		public Hashtable objectChanges = new Hashtable();
		CompactObj.NeedCompact needCompact = new CompactObj.NeedCompact();

		public ObjectCache(DevExpress.Xpo.Metadata.XPDictionary dictionary) {
			this.dictionary = dictionary;
			// The sentinel is not stored, so the next collection can finalize it and mark the
			// cache for compaction.
			new CompactObj(needCompact);
			objectChangeHadler = ObjectRecord.GetChangeHandler(this.OnObjectChanged);
		}

		/// <summary>
		/// Creates the per-class table on first request, keyed by IdClass, so callers always get a
		/// table and never null.
		/// </summary>
		public IDictionary GetObjects(DevExpress.Xpo.Metadata.XPClassInfo classInfo) {
			Hashtable objects = (Hashtable)classes[classInfo.IdClass];
			if(objects == null) {
				objects = new Hashtable();
				classes[classInfo.IdClass] = objects;
			}
			return objects;
		}
		public object GetKey(object obj) {
			return ObjectRecord.GetObjectRecord(obj).id;
		}
		public static object Get(IDictionary objects, object id) {
			ObjectRecord rec = (ObjectRecord)objects[id];
			if(rec == null) return null;
			return rec.Object;
		}
		public object Get(DevExpress.Xpo.Metadata.XPClassInfo objectClass, object id) {
			if(id == null) return null;
			return Get(GetObjects(objectClass), id);
		}
		/// <summary>
		/// For a new id, the object's record is stamped with the id, added and subscribed to
		/// changes. A live record already under that id means a second object claims a loaded key,
		/// so ObjectCacheException is thrown. A dead record is replaced by the new object's record.
		/// </summary>
		public void Add(IDictionary objects, object theObject, object id) {
			ObjectRecord rec = (ObjectRecord)objects[id];
			if(rec == null) {
				rec = ObjectRecord.GetObjectRecord(theObject);
				rec.SetId(id);
				objects.Add(id, rec);
				ObjectRecord.AddChangeHandler(rec, objectChangeHadler);
			} else {
				if(rec.IsAlive) throw new ObjectCacheException(id, theObject);
				rec = ObjectRecord.GetObjectRecord(theObject);
				rec.SetId(id);
				objects[id] = rec;
				ObjectRecord.AddChangeHandler(rec, objectChangeHadler);
			}
		}
		/// <summary>
		/// Works like Add, but a new entry gets CreateObjectRecord, and a dead entry keeps its old
		/// record, which is pointed at the new object.
		/// </summary>
		public void Create(IDictionary objects, object theObject, object id) {
			ObjectRecord rec = (ObjectRecord)objects[id];
			if(rec == null) {
				rec = ObjectRecord.CreateObjectRecord(theObject);
				rec.SetId(id);
				objects.Add(id, rec);
				ObjectRecord.AddChangeHandler(rec, objectChangeHadler);
			}
			else {
				if(rec.IsAlive) throw new ObjectCacheException(id, theObject);
				rec.Object = theObject;
				ObjectRecord.AddCustomPropertyRecord(rec);
			}
		}
		/// <summary>
		/// A later PropertyChanged never overwrites Delete. For example, PropertyChanged then
		/// Delete leaves Delete, and Delete then PropertyChanged still leaves Delete. Reset forgets
		/// the object entirely.
		/// </summary>
		public void OnObjectChanged(object sender, ObjectChangeEventArgs args) {
			switch(args.Reason) {
				case ObjectChangeReason.Delete:
					objectChanges[sender] = args.Reason;
					break;
				case ObjectChangeReason.PropertyChanged:
					object obj = objectChanges[sender];
					if(obj == null || (ObjectChangeReason)obj != ObjectChangeReason.Delete)
						objectChanges[sender] = args.Reason;
					break;
				case ObjectChangeReason.Reset:
					objectChanges.Remove(sender);
					break;
			}
		}
		XPClassInfo GetClassInfo(object theObject) {
			IXPSimpleObject simpleObject = theObject as IXPSimpleObject;
			if(simpleObject == null)
				return Dictionary.GetClassInfo(theObject.GetType());
			else
				return simpleObject.ClassInfo;
		}
		public void Add(object theObject, object id) {
			Add(GetObjects(GetClassInfo(theObject)), theObject, id);
		}
		/// <summary>
		/// Removal goes by the id stored in the object's own record, and that id is then cleared.
		/// </summary>
		public void Remove(object theObject) {
			if(theObject == null) return;
			IDictionary objects = GetObjects(GetClassInfo(theObject));
			ObjectRecord rec = ObjectRecord.GetObjectRecord(theObject);
			ObjectRecord.RemoveChangeHandler(rec, objectChangeHadler);
			objects.Remove(rec.id);
			rec.SetId(null);
		}
		/// <summary>
		/// Spoils every cached XPBaseObject, detaches all handlers, and empties every table and the
		/// change log.
		/// </summary>
		public void Clear() {
			foreach(IDictionary objects in classes.Values) {
				foreach(ObjectRecord rec in objects.Values) {
					ObjectRecord.RemoveChangeHandler(rec, objectChangeHadler);
					XPBaseObject o = rec.Object as XPBaseObject;
					if(o != null)
						o.Spoil();
				}
				objects.Clear();
			}
			classes.Clear();
			objectChanges.Clear();
			ObjectRecord.Compact();
		}
		void CompactCache() {
			foreach(IDictionary objects in classes.Values) {
				// The values are copied first because removing from a Hashtable while enumerating
				// it would throw.
				foreach(ObjectRecord rec in new ArrayList(objects.Values))
					if(!rec.IsAlive) {
						objects.Remove(rec.id);
						ObjectRecord.RemoveChangeHandler(rec, objectChangeHadler);
					}
			}
			ObjectRecord.Compact();
			// Arms a fresh sentinel so the flag rises again after the next collection.
			new CompactObj(needCompact);
		}
		/// <summary>
		/// Sweeps only after a sentinel was finalized, so calls between collections cost just a
		/// flag check.
		/// </summary>
		public void Compact() {
			if(needCompact.Compact) CompactCache();
		}
	};

	public sealed class IdList : ArrayList, IComparable  {
		public IdList() {
		}
		public IdList(ICollection list) : base(list) {
		}
		/// <summary>
		/// Lists are equal only with the same count and with elements that are Equals pairwise in
		/// order. A null element at any position makes the lists unequal.
		/// </summary>
		public override bool Equals(object anotherObject) {
			IdList anotherList = anotherObject as IdList;;
			if(anotherList == null) {
				return false;
			}
			if(Count != anotherList.Count) {
				return false;
			}
			for(int i = 0; i < Count; i++) {
				if(this[i] == null) {
					return false;
				}
				if(!this[i].Equals(anotherList[i])) {
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// XOR of the element hashes, skipping nulls, so order does not matter: elements hashing 3
		/// and 5 give 6 either way, while Equals still tells the two orders apart.
		/// </summary>
		public override int GetHashCode() {
			int result = 0;
			foreach(object ob in this) {
				if(ob != null) {
					result ^= ob.GetHashCode();
				}
			}
			return result;
		}
		/// <summary>
		/// Compares elements pairwise with Comparer.Default over this list's count and stops at the
		/// first difference. Equal elements throughout, or an empty list, give 0.
		/// </summary>
		int IComparable.CompareTo(object anotherObject) {
			IdList anotherList = anotherObject as IdList;
			if(anotherObject == null) throw new ArgumentException("Argument is null", "anotherObject");
			int result = 0;
			for(int i = 0; i < Count; i++) {
				result = Comparer.Default.Compare(this[i], anotherList[i]);
				if(result != 0) break;
			}
			return result;
		}
	}
}
