/*
 * Event argument classes that carry, read-only, what a handler receives: an affected object, a
 * class info paired with a database command, or a session. Each value is set once in the
 * constructor and exposed only through a getter.
 */
using System;
using System.Data;

namespace DevExpress.Xpo {
    using DevExpress.Xpo.Metadata;

    public class ObjectManipulationEventArgs : EventArgs {
        private object theObject;
        public object Object { 
            get { 
                return theObject; 
            }
        }
        public ObjectManipulationEventArgs(object theObject) { 
            this.theObject = theObject;
        }
    }

    public class SchemaInitEventArgs : EventArgs {
        private XPClassInfo table;
        /// <summary>
        /// The command is typed as the System.Data interface, so it is not tied to one ADO.NET
        /// provider.
        /// </summary>
        private IDbCommand command;
        public XPClassInfo Table {
            get {
                return table;
            }
        }
        public IDbCommand Command {
            get {
                return command;
            }
        }
        public SchemaInitEventArgs(XPClassInfo table, IDbCommand command) {
            this.table = table;
            this.command = command;
        }
    }
    public class SessionManipulationEventArgs : EventArgs {
        private Session session;
        public Session Session { 
            get { 
                return session; 
            }
        }
        public SessionManipulationEventArgs(Session session) { 
            this.session = session;
        }
    }
}
