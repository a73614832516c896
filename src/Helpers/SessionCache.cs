/*
 * Supplies a design-time session whose metadata dictionary is built lazily from its component
 * site, and a cache that groups a session's loaded, new, deleted and transaction-saved objects and
 * its collections.
 */
using System.Collections;
using System.ComponentModel;
using System.Xml.XPath;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.DB.Exceptions;
using DevExpress.Xpo.Helpers;
using DevExpress.Xpo.Generators;
using DevExpress.Xpo.Metadata;
using DevExpress.Xpo.Metadata.Helpers;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.Exceptions;

namespace DevExpress.Xpo.Helpers {
	/// <summary>
	/// Internal-use class. Not intended for direct use from your code.
	/// </summary>
	[ToolboxItem(false)]
	public sealed class DefaultSession : Session {
		/// <summary>
		/// The site is stored before any dictionary access, because the Dictionary getter builds
		/// from it.
		/// </summary>
		public DefaultSession(System.ComponentModel.ISite site) {
			this.Site = site;
		}
		public override DevExpress.Xpo.Metadata.XPDictionary Dictionary {
			get {
				// Built on the first read only, then the same instance is returned on every later
				// read.
				if (dict == null) {
					dict = Session.CreateDesignTimeDictionary(Site);
				}
				return dict;
			}
		}
	}
	public sealed class SessionCache {
		public ObjectCache loadedObjects;
		public ArrayList savedInTransaction = new ArrayList();
		public ArrayList newObjects = new ArrayList();
		public ArrayList deletedObjects = new ArrayList();
		public ArrayList collections = new ArrayList();
		/// <summary>
		/// The loaded-object cache is bound to the given dictionary.
		/// </summary>
		public SessionCache(XPDictionary dictionary) {
			this.loadedObjects = new ObjectCache(dictionary);
		}
		/// <summary>
		/// The lists are emptied in place, so code holding references to them sees them empty.
		/// </summary>
		public void Clear() {
			savedInTransaction.Clear();
			newObjects.Clear();
			deletedObjects.Clear();
			collections.Clear();
			loadedObjects.Clear();
		}
	}
}
