/*
 * Exposes the stored ownerClassInfo through the read-only ClassInfo property.
 */
using System;

namespace DevExpress.Xpo.Metadata {
	#region XPClassInfoEventArgs
	public partial class ClassInfoEventArgs : EventArgs {
		public XPClassInfo ClassInfo { get { return ownerClassInfo; } }
	}
	#endregion
}
