/*
 * An exception that carries only a message, with the protected constructor used to rebuild a
 * serialized instance.
 */
using System;
using System.Runtime.Serialization;

namespace DevExpress.Data.Filtering.Exceptions {
	[Serializable]
	public class InvalidPropertyPathException : Exception {
		protected InvalidPropertyPathException(SerializationInfo info, StreamingContext context) : base(info, context) {}
		public InvalidPropertyPathException(string message) : base(message) {
		}
	}
}
