/*
 * Supports evaluating expressions per group. InMemoryGroup is a hashable key built from one row's
 * grouped values. InMemoryGroupDescriptor lets an evaluator use a group, an IList of rows, as its
 * context. Property and nested lookups read from the group's first row through the wrapped
 * descriptor. An empty collection name exposes all rows in the group.
 */
using System;
using System.Collections;
using DevExpress.Utils;
using DevExpress.Xpo;
using DevExpress.Data.Filtering.Helpers;

namespace DevExpress.Xpo.DB.Helpers {
	public class InMemoryGroup {
		public readonly object[] GroupValues;
		public InMemoryGroup(object[] groupValues) {
			this.GroupValues = groupValues;
		}
		/// <summary>
		/// Compares element by element with object.Equals, so two null values count as equal.
		/// </summary>
		public override bool Equals(object obj) {
			InMemoryGroup c = obj as InMemoryGroup;
			if(c == null)
				return false;
			if(GroupValues.Length != c.GroupValues.Length)
				return false;
			for(int i = 0; i < GroupValues.Length; i++) {
				if(!object.Equals(GroupValues[i], c.GroupValues[i]))
					return false;
			}
			return true;
		}
		/// <summary>
		/// XORs the element hashes and skips nulls. Equal keys therefore always hash alike. {1,
		/// null} and {1} also hash alike but are unequal because their lengths differ.
		/// </summary>
		public override int GetHashCode() {
			int hash = 0;
			foreach(object o in GroupValues) {
				if(o != null)
					hash ^= o.GetHashCode();
			}
			return hash;
		}
	}
	public class InMemoryGroupDescriptor : EvaluatorContextDescriptor {
		public readonly EvaluatorContextDescriptor InnerDescriptor;
		public InMemoryGroupDescriptor(EvaluatorContextDescriptor innerDescriptor) {
			this.InnerDescriptor = innerDescriptor;
		}
		/// <summary>
		/// The source must be an IList, or the cast throws. A null or empty group gives null, and
		/// every lookup then returns null.
		/// </summary>
		object GetInnerSource(object outerSource) {
			if(outerSource == null)
				return null;
			IList list = (IList)outerSource;
			if(list.Count == 0)
				return null;
			return list[0];
		}
		public override object GetPropertyValue(object source, string propertyPath) {
			object innerSource = GetInnerSource(source);
			if(innerSource == null)
				return null;
			return InnerDescriptor.GetPropertyValue(innerSource, propertyPath);
		}
		public override EvaluatorContext GetNestedContext(object source, string propertyPath) {
			object innerSource = GetInnerSource(source);
			if(innerSource == null)
				return null;
			return InnerDescriptor.GetNestedContext(innerSource, propertyPath);
		}
		public override IEnumerable GetCollectionContexts(object source, string collectionName) {
			// A non-empty name reaches into the first row's collection. An empty name wraps the
			// group's own rows with the inner descriptor.
			if(collectionName != "") {
				object innerSource = GetInnerSource(source);
				if(innerSource == null)
					return null;
				return InnerDescriptor.GetCollectionContexts(innerSource, collectionName);
			}
			return new CollectionContexts(InnerDescriptor, (IList)source);
		}
	}
}
