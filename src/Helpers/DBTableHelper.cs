using System;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;

namespace DevExpress.Xpo.Helpers {
	public static class DBTableHelper {
		public static void ProcessClassInfo(DBTable table, XPClassInfo classInfo) { throw new NotImplementedException(); }
	}
	public class Purger {
	}
}
