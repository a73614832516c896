/*
 * Defines the data layer contract: schema updates, batched selects and modifications, a schema
 * initialization event, and direct ADO.NET connection and command access.
 */
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;
using System.Data.Common;
using System.Data;

namespace DevExpress.Xpo {
    public interface IDataLayer {
        XPDictionary Dictionary { get; }
        /// <summary>
        /// Types is a params array, so callers may pass none.
        /// </summary>
        UpdateSchemaResult UpdateSchema(bool dontCreateIfFirstTableNotExist, params XPClassInfo[] types);
        SelectedData SelectData(params SelectStatement[] selects);
        ModificationResult ModifyData(params ModificationStatement[] dmlStatements);
        event SchemaInitEventHandler SchemaInit;
        IDbConnection Connection { get; }
        IDbCommand CreateCommand();
        AutoCreateOption AutoCreateOption { get; }
    }
}
