/*
 * Tracks a reference graph among stored objects and tallies the outcome of a purge. Each record
 * holds two lists, the objects it references and the objects that refer to it. The clear methods
 * keep the two sides in step by removing the record from each neighbour's opposite list. A uid
 * gives a value identity built from a class's IdClass and a key, suited to hashing and lookups.
 * The result class is a set of plain counters.
 */
using System;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.DB.Exceptions;
using DevExpress.Xpo.Metadata;
using System.Collections;
using System.Collections.Generic;
using DevExpress.Data.Filtering;
using DevExpress.Data.Helpers;

namespace DevExpress.Xpo.Helpers {
    public class PurgerObjectRecord {
        public readonly Purger Owner;
        public readonly XPClassInfo ClassInfo;
        public readonly object Key;
        ArrayList _ReferencedObjects;
        ArrayList _ReferredByObjects;
        public IList ReferencedObjects {
            get {
                if(_ReferencedObjects == null) {
                    _ReferencedObjects = new ArrayList();
                }
                return _ReferencedObjects;
            }
        }
        /// <summary>
        /// Checks the field rather than the property so a record whose list was never touched
        /// reports false without allocating one.
        /// </summary>
        public bool IsReferredBy {
            get {
                if(_ReferredByObjects == null) {
                    return false;
                }
                return ReferredByObjects.Count > 0;
            }
        }
        public IList ReferredByObjects {
            get {
                if(_ReferredByObjects == null) {
                    _ReferredByObjects = new ArrayList();
                }
                return _ReferredByObjects;
            }
        }
        public PurgerObjectRecord(Purger owner, XPClassInfo classInfo, object key) {
            ClassInfo = classInfo;
            Key = key;
            Owner = owner;
        }
        public PurgerObjectUid GetUid() {
            return new PurgerObjectUid(ClassInfo, Key);
        }
        public void ClearReferencedObjects() {
            if(_ReferencedObjects == null) {
                return;
            }
            // The field is nulled before the loop, so afterwards the property hands out a fresh
            // empty list rather than the entries being removed.
            IEnumerable toClear = _ReferencedObjects;
            _ReferencedObjects = null;
            foreach(PurgerObjectRecord record in toClear) {
                // Reading a neighbour's ReferredByObjects allocates its list if it had none;
                // ArrayList.Remove drops only the first matching entry.
                record.ReferredByObjects.Remove(this);
            }
        }
        public void ClearReferredByObjects() {
            if(_ReferredByObjects == null) {
                return;
            }
            IEnumerable toClear = _ReferredByObjects;
            _ReferredByObjects = null;
            foreach(PurgerObjectRecord record in toClear) {
                record.ReferencedObjects.Remove(this);
            }
        }
    }
    public class PurgerObjectUid {
        public readonly XPClassInfo IdClass;
        public readonly object Key;
        public PurgerObjectUid(XPClassInfo classInfo, object key) {
            // Storing IdClass instead of the class itself makes records of different classes that
            // share an IdClass and a key compare equal.
            IdClass = classInfo.IdClass;
            Key = key;
        }
        public override int GetHashCode() {
            // Hashes only the key, which stays consistent with Equals because equal uids always
            // have equal keys.
            return Key.GetHashCode();
        }
        public override bool Equals(object obj) {
            PurgerObjectUid uid = obj as PurgerObjectUid;
            if(uid == null) {
                return false;
            }
            return object.Equals(IdClass, uid.IdClass) && object.Equals(Key, uid.Key);
        }
    }
    /// <summary>
    /// Every counter starts at zero, and the class holds no logic of its own.
    /// </summary>
    public class PurgeResult {
        public int Processed;
        public int Purged;
        public int NonPurged;
        public int ReferencedByNonDeletedObjects;
    }
}
