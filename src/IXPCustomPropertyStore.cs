/*
 * Lets an object read and write property values keyed by member metadata.
 */
using DevExpress.Xpo.Metadata;

namespace DevExpress.Xpo {
    public interface IXPCustomPropertyStore {
        object GetCustomPropertyValue(XPMemberInfo property);
        void SetCustomPropertyValue(XPMemberInfo property, object theValue);
    }
}
