/*
 * Declares delegate signatures for object change, schema initialization, and session and object
 * manipulation events, plus the reasons an object change can report.
 */
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.Generators;

namespace DevExpress.Xpo {
    public delegate void ObjectChangeEventHandler(object sender, ObjectChangeEventArgs e);
    /// <summary>
    /// Declaration order sets the numbers, so PropertyChanged is zero.
    /// </summary>
    public enum ObjectChangeReason { PropertyChanged, Reset, Delete, EndEdit, CancelEdit }


    public delegate void SchemaInitEventHandler(object sender, SchemaInitEventArgs e);


    public delegate void SessionManipulationEventHandler(object sender, SessionManipulationEventArgs e);

    public delegate void ObjectManipulationEventHandler(object sender, ObjectManipulationEventArgs e);
}
