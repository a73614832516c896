/*
 * An untyped list of objects held in CollectionBase's inner list; Add, Insert and the read-only
 * indexer work on that list directly.
 */
using System;
using System.Collections;

namespace DevExpress.Xpo {
	public class XPSimpleObjectCollection : CollectionBase {
		public int Add(object theObject) {
			return InnerList.Add(theObject);
		}
		public void Insert(int index, object theObject) {
			InnerList.Insert(index, theObject);
		}
		public object this[int index] { get { return InnerList[index]; } }
	}
}
