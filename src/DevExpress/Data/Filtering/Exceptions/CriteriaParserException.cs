/*
 * Thrown when criteria text cannot be parsed; the message names the character position of the
 * error and what was wrong there.
 */
using System;

namespace DevExpress.Data.Filtering.Exceptions {
	public class CriteriaParserException : Exception {
		public CriteriaParserException(string message) : base(message) {
		}
	}
}
