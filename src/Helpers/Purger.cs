/*
 * Tracks a reference graph among stored objects and tallies the outcome of a purge. Each record
 * holds two lists, the objects it references and the objects that refer to it. The clear methods
 * keep the two sides in step by removing the record from each neighbour's opposite list. A uid
 * gives a value identity built from a class's IdClass and a key, suited to hashing and lookups.
 * The result class is a set of plain counters. The purger reads the objects marked deleted and the
 * references to them, keeps those that a live object refers to and what they refer to, and deletes
 * the rest.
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
using DevExpress.Xpo.Generators;
using DevExpress.Xpo.Metadata.Helpers;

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
    public class Purger {
        readonly Session session;
        readonly Hashtable records = new Hashtable();
        readonly ArrayList referencedByLive = new ArrayList();
        public Purger(Session session) {
            this.session = session;
        }
        PurgerObjectRecord GetRecord(XPClassInfo classInfo, object key) {
            return (PurgerObjectRecord)records[new PurgerObjectUid(classInfo, key)];
        }
        void ReadDeletedObjects(ArrayList classes) {
            foreach(XPClassInfo classInfo in classes) {
                if(classInfo != classInfo.IdClass || !classInfo.IsGCRecordObject) {
                    continue;
                }
                CriteriaOperator deleted = new UnaryOperator(UnaryOperatorType.Not, new NullOperator(GCRecordField.StaticName));
                XPMemberInfo objectType = classInfo.GetMember("ObjectType");
                foreach(object[] row in session.SelectRows(classInfo, deleted, objectType == null ? new XPMemberInfo[] { classInfo.KeyProperty } : new XPMemberInfo[] { classInfo.KeyProperty, objectType }, null, null, 0)) {
                    XPClassInfo rowClass = objectType == null || row[1] == null || row[1] == DBNull.Value ? classInfo : session.TypesManager.GetObjectType(Convert.ToInt32(row[1])).TypeClassInfo;
                    PurgerObjectRecord record = new PurgerObjectRecord(this, rowClass, row[0]);
                    records[record.GetUid()] = record;
                }
            }
        }
        void ReadReferences() {
            foreach(XPMemberInfo member in session.GetReferenceMembers()) {
                if(!member.ReferenceType.IsGCRecordObject) {
                    continue;
                }
                XPClassInfo classInfo = member.Owner;
                XPMemberInfo gcRecord = classInfo.GetMember(GCRecordField.StaticName);
                XPMemberInfo[] members = gcRecord == null ? new XPMemberInfo[] { classInfo.KeyProperty, member } : new XPMemberInfo[] { classInfo.KeyProperty, member, gcRecord };
                foreach(object[] row in session.SelectRows(classInfo, new UnaryOperator(UnaryOperatorType.Not, new NullOperator(member.Name)), members, null, null, 0)) {
                    PurgerObjectRecord target = GetRecord(member.ReferenceType, row[1]);
                    if(target == null) {
                        continue;
                    }
                    PurgerObjectRecord source = gcRecord == null || row[2] == null || row[2] == DBNull.Value ? null : GetRecord(classInfo, row[0]);
                    if(source == null) {
                        if(!referencedByLive.Contains(target)) {
                            referencedByLive.Add(target);
                        }
                    } else {
                        source.ReferencedObjects.Add(target);
                        target.ReferredByObjects.Add(source);
                    }
                }
            }
        }
        /// <summary>
        /// Deletes the rows of the objects marked deleted that no live object refers to, directly
        /// or through other deleted objects; a group of deleted objects that only refer to each
        /// other is deleted too.
        /// </summary>
        public PurgeResult Purge() {
            PurgeResult result = new PurgeResult();
            records.Clear();
            referencedByLive.Clear();
            session.TypesManager.EnsureIsTypedObjectValid();
            ArrayList classes = new ArrayList(session.Dictionary.Classes);
            ReadDeletedObjects(classes);
            ReadReferences();
            Hashtable kept = new Hashtable();
            Stack toKeep = new Stack(referencedByLive);
            while(toKeep.Count > 0) {
                PurgerObjectRecord record = (PurgerObjectRecord)toKeep.Pop();
                if(kept.Contains(record)) {
                    continue;
                }
                kept.Add(record, null);
                foreach(PurgerObjectRecord referenced in record.ReferencedObjects) {
                    toKeep.Push(referenced);
                }
            }
            Hashtable keysByClass = new Hashtable();
            foreach(PurgerObjectRecord record in records.Values) {
                result.Processed++;
                if(kept.Contains(record)) {
                    result.NonPurged++;
                    continue;
                }
                result.Purged++;
                if(keysByClass[record.ClassInfo] == null) {
                    keysByClass[record.ClassInfo] = new ArrayList();
                }
                ((ArrayList)keysByClass[record.ClassInfo]).Add(record.Key);
                object cached = session.Cache.loadedObjects.Get(record.ClassInfo, record.Key);
                if(cached != null) {
                    session.Cache.loadedObjects.Remove(cached);
                }
            }
            result.ReferencedByNonDeletedObjects = referencedByLive.Count;
            ArrayList statements = new ArrayList();
            foreach(DictionaryEntry entry in keysByClass) {
                XPClassInfo classInfo = (XPClassInfo)entry.Key;
                ICollection keys = (ICollection)entry.Value;
                foreach(DeleteStatement delete in DeleteQueryGenerator.GenerateDelete(classInfo, new InOperator(classInfo.KeyProperty.Name, keys))) {
                    delete.RecordsAffected = keys.Count;
                    statements.Add(delete);
                }
            }
            if(statements.Count > 0) {
                session.DataLayer.ModifyData((ModificationStatement[])statements.ToArray(typeof(ModificationStatement)));
            }
            return result;
        }
    }
}
