/*
 * Caches a session's XPObjectType records by class type key and by Oid, loading all of them on
 * first use and adding missing ones on demand. GetAllTypes fills both tables once under a lock,
 * and the two GetObjectType lookups fall back to fetching or creating a single record. A record
 * created for a new class is saved through a separate session on the same data layer, then placed
 * in the managed session's loaded-objects cache.
 */
using System.Collections;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.DB.Exceptions;
using DevExpress.Xpo.Metadata;
using DevExpress.Xpo.Generators;
using DevExpress.Xpo.Exceptions;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.Metadata.Helpers;

namespace DevExpress.Xpo.Helpers {
	public sealed class XPObjectTypesManager {
		Session managedSession;
		Hashtable loadedTypes;
		Hashtable loadedTypesId;
		public XPObjectTypesManager(Session session) {
			managedSession = session;
		}
		private Hashtable GetAllTypes() {
			// A non-null id table means loading has finished, so readers skip the lock.
			if(loadedTypesId != null) {
				return loadedTypes;
			}
			lock(this) {
				if(loadedTypes == null) {
					// The load comes back here on this thread and reads the table as it fills; other
					// threads wait at the lock until the id table is set.
					loadedTypes = new Hashtable();
					Hashtable typesId = new Hashtable();
					XPClassInfo typeInfo = managedSession.GetClassInfo(typeof(XPObjectType));
					XPObjectType type = new XPObjectType(managedSession, typeInfo.AssemblyName, typeInfo.FullName);
					// The record for XPObjectType itself is added before the query, so re-entrant
					// lookups during the load find it.
					loadedTypes[type.TypeClassInfo.TypeKey] = type;
					ICollection loadedObjectTypes = managedSession.GetObjects(typeInfo, null,null,0,null,false);
					foreach(XPObjectType t in loadedObjectTypes) {
						// Records with IsValidType false are left out of both tables.
						if(t.IsValidType) {
							loadedTypes[t.TypeClassInfo.TypeKey] = t;
							typesId[t.Oid]= t;
						}
					}
					loadedTypesId = typesId;
				}
				return loadedTypes;
			}
		}
		public void EnsureIsTypedObjectValid() {
			GetAllTypes();
		}
		public Hashtable AllTypes {
			get { 
				return GetAllTypes();
			}
		}
		public XPObjectType GetObjectType(int id) {
			GetAllTypes();
			XPObjectType type = (XPObjectType)loadedTypesId[id];
			if(type != null) 
				return type;
			lock(this) {
				type = (XPObjectType)managedSession.GetObjectByKey(managedSession.Dictionary.GetClassInfo(typeof(XPObjectType)), id);
				if(type != null && type.IsValidType) {    
					loadedTypes[type.TypeClassInfo.TypeKey] = type;
					loadedTypesId[type.Oid] = type;
					return type;
				}
			}
			throw new TypeNotFoundException(id);
		}
		public XPObjectType GetObjectType(XPClassInfo objectType) {
			string key = objectType.TypeKey;
			XPObjectType type = (XPObjectType)GetAllTypes()[key];
			// On a miss, searches by full type name and assembly name; if nothing is stored, a new
			// record is created.
			if(type == null) {
				lock(this) {
					type = (XPObjectType)managedSession.FindObject(typeof(XPObjectType), 
						CriteriaOperator.And(new BinaryOperator("TypeName", objectType.FullName), new BinaryOperator("AssemblyName", objectType.AssemblyName)));
					if(type == null) {
						type = new XPObjectType(managedSession, objectType.AssemblyName, objectType.FullName);
						objectType.GetRefTypes();
						using(Session uos = new Session(managedSession.DataLayer)) {
							uos.Save(type);
						}
						managedSession.Cache.loadedObjects.Add(type, type.Oid);
					}
					loadedTypes[key] = type;
				}
			}
			return type;
		}
	}
}
