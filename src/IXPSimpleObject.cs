/*
 * Exposes an object's change event, its session and its class metadata.
 */
using DevExpress.Xpo.Metadata;
using DevExpress.Data.Filtering;

namespace DevExpress.Xpo {
    public interface IXPSimpleObject {
        event ObjectChangeEventHandler Changed;
        Session Session { get; }
        XPClassInfo ClassInfo { get; }
    }
}
