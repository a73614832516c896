/*
 * Defines conversion of values to and from the type used for storage.
 */
using System;

namespace DevExpress.Xpo.Metadata {
	public abstract class ValueConverter {
		public abstract Type StorageType { get;}
		public abstract object ConvertToStorageType(object value);
		public abstract object ConvertFromStorageType(object value);
	}
}
