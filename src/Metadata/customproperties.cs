/*
 * Holds two custom member infos that differ only in where values are kept: in the object itself as
 * an IXPCustomPropertyStore, or in the store ObjectRecord keeps for the object.
 */
using System;
using System.Reflection;
using DevExpress.Xpo;
using DevExpress.Xpo.Helpers;

namespace DevExpress.Xpo.Metadata {
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1010:CollectionsShouldImplementGenericInterface")]
	public class XPCustomMemberInfoCustomPropertyStore: XPCustomMemberInfo {
		public XPCustomMemberInfoCustomPropertyStore(XPClassInfo owner, string propertyName, Type propertyType, XPClassInfo referenceType, bool nonPersistent, bool nonPublic) : base(owner, propertyName, propertyType, referenceType, nonPersistent, nonPublic) { }
		protected override IXPCustomPropertyStore GetStore(object theObject) {
			// The object itself must implement IXPCustomPropertyStore; any other object throws
			// InvalidCastException on the cast.
			return (IXPCustomPropertyStore)theObject;
		}
	}
	
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1010:CollectionsShouldImplementGenericInterface")]
	public class XPCustomMemberInfoSessionStore: XPCustomMemberInfo {
		public XPCustomMemberInfoSessionStore(XPClassInfo owner, string propertyName, Type propertyType, XPClassInfo referenceType, bool nonPersistent, bool nonPublic) : base(owner, propertyName, propertyType, referenceType, nonPersistent, nonPublic) {
			// Reference and collection members are refused here at construction, so this store
			// only ever holds plain values.
			if(ReferenceType != null || typeof(XPBaseCollection).IsAssignableFrom(MemberType)) {
				throw new ArgumentException(Res.GetString("Metadata_CustomProperties_ReferenceOrCollectionInSessionStore", owner.FullName, propertyName, typeof(IXPCustomPropertyStore).FullName));
			}
		}
		protected override IXPCustomPropertyStore GetStore(object theObject) {
			return ObjectRecord.GetCustomPropertyStore(theObject);
		}
	}
}
