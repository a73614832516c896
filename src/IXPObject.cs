/*
 * Adds before-and-after hooks for loading, saving and deleting to the simple persistent-object
 * contract.
 */
using DevExpress.Xpo.Metadata;
using DevExpress.Data.Filtering;

namespace DevExpress.Xpo {
    public interface IXPObject : IXPSimpleObject {
        void OnLoading();
        void OnLoaded();
        void OnSaving();
        void OnSaved();
        void OnDeleting();
        void OnDeleted();
    }
}
