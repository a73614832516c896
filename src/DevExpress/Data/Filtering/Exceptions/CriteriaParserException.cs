/*
 * Thrown when criteria text cannot be parsed; the message names the character position of the
 * error and what was wrong there.
 */
using System;
using System.Runtime.Serialization;

namespace DevExpress.Data.Filtering.Exceptions {
	[Serializable]
	public class CriteriaParserException : Exception {
		protected CriteriaParserException(SerializationInfo info, StreamingContext context) : base(info, context) {}
		public CriteriaParserException(string message) : base(message) {
		}
	}
}
