/*
 * Read-only data of an object change: its reason and, for a property change, the property name
 * with its old and new values. The one-argument constructor leaves those three null.
 */
using System;

namespace DevExpress.Xpo {
	public class ObjectChangeEventArgs : EventArgs {
		ObjectChangeReason reason;
		string propertyName;
		object oldValue;
		object newValue;
		public ObjectChangeEventArgs(ObjectChangeReason reason) : this(reason, null, null, null) {
		}
		public ObjectChangeEventArgs(ObjectChangeReason reason, string propertyName, object oldValue, object newValue) {
			this.reason = reason;
			this.propertyName = propertyName;
			this.oldValue = oldValue;
			this.newValue = newValue;
		}
		public ObjectChangeReason Reason { get { return reason; } }
		public string PropertyName { get { return propertyName; } }
		public object OldValue { get { return oldValue; } }
		public object NewValue { get { return newValue; } }
	}
}
