/*
 * Keeps an ordered list of objects matched by reference, and speeds up lookups with a hash index
 * from each object to its position. Only IndexOf builds the index, and only once the list holds
 * more than TerminalSize items. After that, Insert, RemoveAt and the indexer keep it in step,
 * renumbering the entries after any shifted position. Clear drops the index, so IndexOf rebuilds
 * it when needed.
 */
using System;
using System.Collections;

namespace DevExpress.Xpo.Helpers {
	public class ObjectList: IList {
		public const int TerminalSize = 128;
		public IDictionary Index;
		public IList List;
		public ObjectList():this(0) {
		}
		public ObjectList(int suggestedSize) {
			List = new ArrayList(suggestedSize);
			Index = null;
		}
		public ObjectList(ICollection fillBy) : this(fillBy.Count) {
			foreach(object value in fillBy)
				Add(value);
		}
		public int Add(object value) {
			int result = Count;
			Insert(result, value);
			return result;
		}
		public void Clear() {
			List.Clear();
			Index = null;
		}
		public bool Contains(object value) {
			if(Index != null)
				return Index.Contains(value);
			// Without an index, Contains scans by reference and does not build one, unlike
			// IndexOf.
			return GetIndexOfByList(value) >= 0;
		}
		private int GetIndexOfByIndex(object value) {
			object idx = Index[value];
			if(idx == null) return -1;
			return (int)idx;
		}
		private int GetIndexOfByList(object value) {
			for(int q = 0; q < List.Count; q++) {
				if(object.ReferenceEquals(List[q], value)) return q;
			}
			return -1;
		}
		public int IndexOf(object value) {
			if(Index == null && Count > TerminalSize) {
				// The comparer returns 0 only for the same reference, so two distinct objects that
				// are Equals still get separate keys. While the index exists each object may
				// appear only once, because Hashtable.Add throws on a key that is already present.
				Index = new Hashtable(Count, new DumbHashCodeProvider(), new DumbRefEqualsComparer());
				for(int q = 0; q < Count; q++) {
					Index.Add(List[q], q);
				}
			}
			if(Index != null)
				return GetIndexOfByIndex(value);
			return GetIndexOfByList(value);
		}
		private void UpdateIndexes(int startIndex) {
			for(int q = startIndex; q < List.Count; q++)
				Index[List[q]] = q;
		}
		public void Insert(int index, object value) {
			List.Insert(index, value);
			if(Index != null) {
				Index.Add(value, index);
				// Every item after the insertion point has moved one place to the right. For
				// example, inserting at 5 into a list of 200 resets the stored positions of the
				// items now at 6 through 200.
				UpdateIndexes(index + 1);
			}
		}
		public bool IsFixedSize { get { return false; } }
		public bool IsReadOnly { get { return false; } }
		public void Remove(object value) {
			int index = IndexOf(value);
			if(index >= 0)
				RemoveAt(index);
		}
		public void RemoveAt(int index) {
			object value = this[index];
			List.RemoveAt(index);
			if(Index != null) {
				Index.Remove(value);
				// The former next item now holds the removed slot, so renumbering starts at the
				// removed index itself.
				UpdateIndexes(index);
			}
		}
		public object this[int index] {
			get { return List[index]; }
			set {
				if(Index != null) {
					// The new item takes the old item's key at the same position, so no other
					// position shifts.
					object oldValue = this[index];
					Index.Remove(oldValue);
					Index.Add(value, index);
				}
				List[index] = value;
			}
		}
		public void CopyTo(Array array, int index) {
			List.CopyTo(array, index);
		}
		public int Count { get { return List.Count; } }
		public bool IsSynchronized { get { return false; } }
		public object SyncRoot { get { return this; } }
		public IEnumerator GetEnumerator() {
			return List.GetEnumerator();
		}
		class DumbHashCodeProvider: IHashCodeProvider{
			public int GetHashCode(object obj) {
				return obj.GetHashCode();
			}
		}
		class DumbRefEqualsComparer: IComparer {
			public int Compare(object x, object y) {
				if(object.ReferenceEquals(x, y))
					return 0;
				return -1;
			}
		}
	}
}
