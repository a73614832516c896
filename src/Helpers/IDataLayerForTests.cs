/*
 * Extends the data layer contract with database clearing for tests, and declares contracts for
 * receiving object change notifications and for exposing a session.
 */
using DevExpress.Xpo.Metadata;
using DevExpress.Xpo.Metadata.Helpers;
using DevExpress.Data.Filtering.Helpers;
using DevExpress.Xpo.DB;
using DevExpress.Data.Filtering;
using System.Data.Common;

namespace DevExpress.Xpo.Helpers {
	public interface IDataLayerForTests : IDataLayer {
		void ClearDatabase();
	}
	interface IObjectChange {
		void OnObjectChanged(object sender, ObjectChangeEventArgs args);
	}
	public interface ISessionProvider {
		Session Session { get; }
	}
}
