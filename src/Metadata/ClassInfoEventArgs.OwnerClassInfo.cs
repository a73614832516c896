/*
 * Event data holding an owner class info that is set at construction and read-only afterwards,
 * plus its handler delegate.
 */
using System;
namespace DevExpress.Xpo.Metadata {
	public partial class ClassInfoEventArgs : EventArgs {
		public ClassInfoEventArgs(XPClassInfo ownerClassInfo) {
			this.ownerClassInfo = ownerClassInfo;
		}
		XPClassInfo ownerClassInfo;
		public XPClassInfo OwnerClassInfo { get { return ownerClassInfo; } }
	}
	public delegate void ClassInfoEventHandler(object sender, ClassInfoEventArgs e);
}
