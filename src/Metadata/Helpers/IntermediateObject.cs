/*
 * Carries the Left and Right records and an Oid for one many-to-many link; the class and its
 * fields are marked non-persistent.
 */
using DevExpress.Xpo;
using DevExpress.Xpo.Metadata;

namespace DevExpress.Xpo.Metadata.Helpers {
	[
	NonPersistent,
	MemberDesignTimeVisibility(false)
	]
	public sealed class IntermediateObject : XPBaseObject {
		[NonPersistent]
		public object Left;
		[NonPersistent]
		public object Right;
		[NonPersistent]
		public object Oid;
		public IntermediateObject(Session session, XPClassInfo classInfo) : base(session, classInfo) {}
	}
}
