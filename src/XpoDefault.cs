/*
 * Wraps the framework's Guid.NewGuid behind one static helper that returns a new identifier.
 */
using System;

namespace DevExpress.Xpo {
	public static class XpoDefault {
		public static Guid NewGuid() {
			return Guid.NewGuid();
		}
	}
}
