/*
 * The namespace of the data helpers, which Helpers/Purger.cs imports.
 */
namespace DevExpress.Data.Helpers {
}
