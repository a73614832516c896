/*
 * Carries the details of one collection change: the kind of change, the object involved and its
 * new index. The two-argument constructor sets NewIndex to -1.
 */
using System;

namespace DevExpress.Xpo {
	public class XPCollectionChangedEventArgs : EventArgs {
		public XPCollectionChangedType CollectionChangedType;
		public object ChangedObject;
		public int NewIndex;
		public XPCollectionChangedEventArgs(XPCollectionChangedType collectionChangedType, object changedObject, int newIndex) {
			CollectionChangedType = collectionChangedType;
			ChangedObject = changedObject;
			NewIndex = newIndex;
		}
		public XPCollectionChangedEventArgs(XPCollectionChangedType collectionChangedType, object changedObject)
			: this(collectionChangedType, changedObject, -1) {
		}
	}
}
