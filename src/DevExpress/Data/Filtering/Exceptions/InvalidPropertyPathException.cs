using System;

namespace DevExpress.Data.Filtering.Exceptions {
	public class InvalidPropertyPathException : Exception {
		public InvalidPropertyPathException(string message) : base(message) {
		}
	}
}
