/*
 * Errors of a data store: a schema that lacks what a statement needs, and a modification that
 * touched another count of rows than it expected, as when a row changed since it was read.
 */
using System;
using System.Runtime.Serialization;

namespace DevExpress.Xpo.DB.Exceptions {
	[Serializable]
	public class SchemaCorrectionNeededException : Exception {
		protected SchemaCorrectionNeededException(SerializationInfo info, StreamingContext context) : base(info, context) {}
		public SchemaCorrectionNeededException(string message) : base(message) {}
	}
	[Serializable]
	public class LockingException : Exception {
		protected LockingException(SerializationInfo info, StreamingContext context) : base(info, context) {}
		public LockingException() : base(Res.GetString("Session_LockingException")) {}
	}
}
