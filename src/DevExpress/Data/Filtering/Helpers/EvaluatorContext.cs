/*
 * What an evaluator needs to read an object: a descriptor that knows how to get a property's
 * value, the context of a referenced object and the contexts of a collection's elements, and the
 * context that pairs a descriptor with one source object.
 */
using System;
using System.Collections;

namespace DevExpress.Data.Filtering.Helpers {
	public abstract class EvaluatorContextDescriptor {
		public abstract object GetPropertyValue(object source, string propertyPath);
		public abstract EvaluatorContext GetNestedContext(object source, string propertyPath);
		public abstract IEnumerable GetCollectionContexts(object source, string collectionName);
	}
	public class EvaluatorContext {
		public readonly EvaluatorContextDescriptor Descriptor;
		public readonly object Source;
		public EvaluatorContext(EvaluatorContextDescriptor descriptor, object source) {
			this.Descriptor = descriptor;
			this.Source = source;
		}
	}
	public class CollectionContexts : IEnumerable {
		EvaluatorContextDescriptor descriptor;
		IList collection;
		public CollectionContexts(EvaluatorContextDescriptor descriptor, IList collection) {
			this.descriptor = descriptor;
			this.collection = collection;
		}
		public IEnumerator GetEnumerator() {
			ArrayList contexts = new ArrayList();
			foreach(object item in collection)
				contexts.Add(new EvaluatorContext(descriptor, item));
			return contexts.GetEnumerator();
		}
	}
}
