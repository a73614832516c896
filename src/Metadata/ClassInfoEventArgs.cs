using System;

namespace DevExpress.Xpo.Metadata {
	#region XPClassInfoEventArgs
	public class ClassInfoEventArgs : EventArgs {
		private XPClassInfo ci;
		public XPClassInfo ClassInfo { get { return ci; } }
		public ClassInfoEventArgs(XPClassInfo classInfo) {
			ci=classInfo;
		}
	}
	#endregion
}
