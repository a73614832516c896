/*
 * Session subclass that reports itself as a unit of work and whose commit only calls
 * CommitTransaction while InTransaction is true, so committing with no open transaction does
 * nothing.
 */
using System;
using System.Data.Common;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.Metadata;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Generators;
namespace DevExpress.Xpo {
    public class UnitOfWork : Session {
        protected internal override bool IsUnitOfWork { get { return true; } }
        public UnitOfWork() : base() {
        }
        public UnitOfWork(XPDictionary dictionary) : base(dictionary) {
        }
        public UnitOfWork(IDataLayer layer, params IDisposable[] disposeOnDisconnect)
            : base(layer, disposeOnDisconnect) {
        }
#pragma warning disable 612,618
        public void CommitChanges() {
            if(InTransaction)
                CommitTransaction();
        }
#pragma warning restore 612,618
    }
}
