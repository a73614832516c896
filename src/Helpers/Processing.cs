/*
 * Collects a graph of persistent objects reachable from a starting object or collection, sorts
 * them so that referenced objects come before the objects that refer to them, and turns them into
 * database statements. Static Process opens a transaction when the session has none. The private
 * ProcessObjectList(object) queues the roots. The public ProcessObjectList() drains the queue
 * through ProcessObjectCore, which records each object's references and calls the subclass hooks,
 * then sorts the result and hands it to ProcessCollectedObjects. ProcessingSave builds insert and
 * update statements, and ProcessingDelete builds delete statements in reverse order, both working
 * on processedObjectsDictionary and processedObjectsList shared with the base class.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using DevExpress.Xpo.Metadata.Helpers;
using DevExpress.Xpo.Metadata;
using DevExpress.Xpo.Generators;
using DevExpress.Xpo.Exceptions;
using DevExpress.Data.Filtering;
namespace DevExpress.Xpo.Helpers {
	public abstract class Processing {
		/// <summary>
		/// Pairs an object with its references to other processed objects, so Order can hold the
		/// object back until those references are placed.
		/// </summary>
		class Entry {
			public object Obj;
			public ArrayList Refs;
			public Entry(object obj, ArrayList refs) {
				Obj = obj;
				Refs = refs;
			}
		}
		/// <summary>
		/// Keyed by every object queued so far; the value is null until ProcessObjectCore replaces
		/// it with the dictionary from GetRefs, so Order can only run after Process.
		/// </summary>
		protected IDictionary processedObjectsDictionary;// the value holds the objects referenced by this object
		protected XPSimpleObjectCollection processedObjectsList;// result
		/// <summary>
		/// Objects queued but not yet passed to ProcessObjectCore; Process swaps in a fresh list
		/// each round.
		/// </summary>
		ArrayList processingList;
		Session session;
		protected Session Session {
			get {
				return session;
			}
		}
		protected abstract void ProcessObject(object theObject);
		protected abstract void ProcessObjectsMember(object theObject, XPMemberInfo m);
		protected abstract void ProcessCollectionsMember(XPBaseCollection collection);
		protected abstract ArrayList ProcessCollectedObjects();
		public ICollection ProcessingList { 
			get { 
				return processingList; 
			}
		}
		public ICollection ProcessedList { 
			get { 
				return processedObjectsDictionary.Keys; 
			}
		}
		protected virtual void BeforeProcessObject(object theObject) {}
		public bool IsAlreadyProcessed(object theObject) {
			return processedObjectsDictionary.Contains(theObject);
		}
		/// <summary>
		/// Objects that are not IXPSimpleObject skip the session check. An object bound to another
		/// session throws SessionMixingException, an object already seen is ignored, and otherwise
		/// the object is queued and marked as seen with a null placeholder value.
		/// </summary>
		private void ProcessNextObject(object theObject) {
			IXPSimpleObject o = theObject as IXPSimpleObject;
			if(o != null) {
				if(!object.ReferenceEquals(o.Session, session))
					throw new SessionMixingException(o.Session, theObject);
			}
			if( IsAlreadyProcessed(theObject) )
				return;
			processingList.Add(theObject);
			processedObjectsDictionary.Add(theObject, null);
		}
		/// <summary>
		/// Locks the session so that only one pass at a time runs on it. With no open transaction
		/// it starts one, commits it unless the session is a unit of work, and on any exception
		/// rolls back and rethrows. Inside an existing transaction it only queues the object,
		/// leaving commit or rollback to the outer caller.
		/// </summary>
		public static void Process(Session session, ref Processing processing, object theObject) {
			lock(session) {
				if(!session.InTransaction) {
					session.BeginTransaction();
					try {
						processing.ProcessObjectList(theObject);
						if(!session.IsUnitOfWork)
							session.CommitTransaction();
					}
					catch {
						session.RollbackTransaction();
						throw;
					}
				} else {
					processing.ProcessObjectList(theObject);
				}
			}
		}
		/// <summary>
		/// Builds a set from the non-null values of the class's reference properties; two
		/// properties pointing to the same object give a single key.
		/// </summary>
		private static IDictionary GetRefs(XPClassInfo ci, object theObject) {
			IDictionary references = new HybridDictionary();
			foreach(XPMemberInfo mi in ci.ObjectProperties) {
				object val = mi.GetValue(theObject);
				if(val != null)
					references[val] = null;
			}
			return references;
		}
		/// <summary>
		/// BeforeProcessObject runs first, so anything it changes is already seen when the
		/// references are captured. The order is: references, then reference properties, then
		/// collection properties, and last ProcessObject.
		/// </summary>
		private void ProcessObjectCore(object theObject) {
			BeforeProcessObject(theObject);
			XPClassInfo ci = this.Session.GetClassInfo(theObject);
			// Remember object's references
			processedObjectsDictionary[theObject] = GetRefs(ci, theObject);
			// Process Object Properties
			foreach(XPMemberInfo mi in ci.ObjectProperties) {
				ProcessObjectsMember(theObject, mi);
			}
			// Process Collections
			foreach(XPMemberInfo mi in ci.CollectionProperties) {
				ProcessCollectionsMember((XPBaseCollection)mi.GetValue(theObject));
			}
			ProcessObject(theObject);
		}
		// Reorder processedObjectsList so it have proper order for the inserts and updates
		private void Order() {
			ArrayList pending = new ArrayList();
			processedObjectsList = new XPSimpleObjectCollection();
			Hashtable addedObjects = new Hashtable();

			// First split in 2 groups : objects with references to processed objects and on without
			foreach(DictionaryEntry ent in processedObjectsDictionary) {
				// Only references to objects in this pass count; a reference to an object outside
				// the pass never delays placement.
				ArrayList refs = new ArrayList();
				foreach(object refed in ((IDictionary)ent.Value).Keys)
					if(IsAlreadyProcessed(refed)) {
						refs.Add(refed);
					}
				if(refs.Count > 0)
					pending.Add(new Entry(ent.Key, refs));
				else {
					processedObjectsList.Add(ent.Key);
					addedObjects.Add(ent.Key, null);
				}
			}
			// Repeatedly places every pending object whose processed references are all placed.
			// Example: if A references B and B references nothing processed, B goes into the list
			// in the first split and A is placed in the first round.
			while(pending.Count > 0) {
				bool nothingChanged = true;// The situation that we can't change anything indicate a cycle
				// Walking backwards lets RemoveAt(i) drop the current entry without shifting the
				// entries not yet visited.
				for(int i = pending.Count - 1; i >= 0; i--) {
					Entry ent = (Entry)pending[i];
					ArrayList refs = ent.Refs;
					bool hasRefsUnprocessed = false;
					for(int j = 0; j < refs.Count; j++) {
						if(!addedObjects.Contains(refs[j])) {
							hasRefsUnprocessed = true;
							break;
						}
					}
					if(!hasRefsUnprocessed) {
						processedObjectsList.Add(ent.Obj);
						addedObjects.Add(ent.Obj, null);
						nothingChanged = false;
						pending.RemoveAt(i);
					}
				}
				
				if(nothingChanged) {// break the cycle by taking the first pending object
					// If A and B reference each other, neither can be placed, so the first pending
					// entry is added regardless of its references and the loop goes on.
					Entry ent = (Entry)pending[0];
					processedObjectsList.Add(ent.Obj);
					addedObjects.Add(ent.Obj, null);
					pending.RemoveAt(0);
				}
			}
		}
		public virtual void ProcessResults(DevExpress.Xpo.DB.ModificationResult res) { }
		/// <summary>
		/// The queue is swapped for a new list before iterating, so objects queued while a round
		/// runs are handled in the next round and the list being enumerated is not changed;
		/// processing ends when a round queues nothing.
		/// </summary>
		public void Process() {
			do {
				IList toProcess = processingList;
				processingList = new ArrayList();
				foreach(object obj in toProcess)
					ProcessObjectCore(obj);
			} while(processingList.Count > 0);
		}
		/// <summary>
		/// After Process and Order, each object is moved up to sit right after the nearest earlier
		/// object of its own class, unless an object it references lies between them, so that
		/// objects of the same class gather together.
		/// </summary>
		public ArrayList ProcessObjectList() {
			Process();
			Order();
			// Example: for [X1, Y, X2] where X2 does not reference Y, at i = 2 the backward walk
			// passes Y and stops at X1, so X2 moves to index 1, giving [X1, X2, Y]. Then Y at
			// index 2 finds no earlier object of its class, ends with newindex 0 and i advances.
			for(int i = 0; i < processedObjectsList.Count; ) {
				// If the jobject have references, 
				// bacwark to see if they are somewhere in the collection also with a type this
				object job = processedObjectsList[i];
				XPClassInfo ci = this.Session.GetClassInfo(job);
				// Put this object before reference with the same type as this
				IDictionary refs = (IDictionary)processedObjectsDictionary[job];
				int newindex = i - 1;
				for(; newindex >= 0;newindex--) {
					if(this.Session.GetClassInfo(processedObjectsList[newindex]) == ci)
						break;
					// Reaching an object this one references resets newindex so that it becomes i
					// after the increment, and the object stays after what it references.
					if(refs.Contains(processedObjectsList[newindex])) {
						newindex = i - 1;
						break;
					}
				}
				newindex++;
				// newindex 0 means the walk found neither a same-class object nor a reference.
				// After a move, i is not advanced, so the object shifted into position i is
				// checked next.
				if(newindex == i || newindex == 0)
					i++;
				else {
					processedObjectsList.RemoveAt(i);
					processedObjectsList.Insert(newindex, job);
				}
			}
			return ProcessCollectedObjects();
		}
		

		/// <summary>
		/// A collection argument queues each of its elements; anything else is queued as a single
		/// object.
		/// </summary>
		private void ProcessObjectList(object theObject) {
			if(theObject is ICollection) {
				foreach(object loo in (ICollection)theObject) {
					ProcessNextObject(loo);
				}
			} else {
				ProcessNextObject(theObject);
			}
		}
		protected Processing(Session session) {
			this.session = session;
			processedObjectsDictionary = new HybridDictionary();
			processedObjectsList = new XPSimpleObjectCollection();
			processingList = new ArrayList();
		}
	}
	internal sealed class ProcessingSave : Processing {
		/// <summary>
		/// Old version numbers of updated objects, restored by RollbackVersions.
		/// </summary>
		ArrayList versions = new ArrayList();
		/// <summary>
		/// Objects whose insert returns a generated key, in the order the inserts were built;
		/// ProcessResults pairs them with the result identities by position.
		/// </summary>
		ArrayList insertList = new ArrayList();
		/// <summary>
		/// Passed to the query generators with every insert and update built in this pass;
		/// ProcessResults resets it.
		/// </summary>
		Hashtable insertKeys = new Hashtable();
		struct Version {
			public object Object;
			public int OldVersion;
			public Version(object theObject, int oldVersion) {
				Object = theObject;
				OldVersion = oldVersion;
			}
		}
		/// <summary>
		/// Restores each updated object's version to the value it had before InternalUpdateObject
		/// incremented it.
		/// </summary>
		public void RollbackVersions() {
			foreach(Version version in versions) {
				ObjectRecord.SetVersion(version.Object, version.OldVersion);
			}
		}
		public ProcessingSave(Session session) : base (session) {
		}
		protected override void ProcessObject(object theObject) {
		}
		/// <summary>
		/// Raises the saving trigger, sets the ObjectType member on typed objects, and adds the
		/// object to the cache's savedInTransaction.
		/// </summary>
		protected override void BeforeProcessObject(object theObject) {
			this.Session.TriggerObjectSaving(theObject);
			XPClassInfo ci = this.Session.GetClassInfo(theObject);
			// The type is stored for every saved class, so that a new program meets them all.
			XPObjectType objectType = this.Session.GetObjectType(theObject);
			if(ci.IsTypedObject) {
				ci.GetMember("ObjectType").SetValue(theObject, objectType);
			}
			this.Session.Cache.savedInTransaction.Add(theObject);
		}
		/// <summary>
		/// Saves a referenced object if it is new, or if the reference is aggregated and the
		/// session is not a unit of work. A referenced object from another session throws
		/// SessionMixingException.
		/// </summary>
		protected override void ProcessObjectsMember(object theObject, XPMemberInfo m) { 
			//process object references
			object value = m.GetValue(theObject);
			if(value == null) {
				return;
			}
			IXPSimpleObject so = value as IXPSimpleObject;
			if(so != null) {
				if(!object.ReferenceEquals(so.Session, this.Session))
					throw new SessionMixingException(so.Session, theObject);
			}
			if(this.Session.IsNewObject(value) || (m.IsAggregated && !this.Session.IsUnitOfWork ) ) {
				this.Session.Save(value);
			}
		}
		/// <summary>
		/// A loaded collection with loading disabled is rejected with NotSupportedException;
		/// otherwise the collection's helper saves it.
		/// </summary>
		protected override void ProcessCollectionsMember(XPBaseCollection collection) {
			if(collection.IsLoaded && !collection.LoadingEnabled)
				throw new NotSupportedException("//TODO message: association collection state broken (LoadingEnabled is not true)");
			collection.Helper.Save(); 
		}
		enum GetPropertiesActionClass {
			Update,
			Insert
		}
		static MemberInfoCollection GetProperties(Session session, object theObject, GetPropertiesActionClass propertiesClass) {
			// Collect persistent members, except:
			// - key and ObjectTypeField members when updating
			// - delayed members that are not loaded
			MemberInfoCollection toSave = new MemberInfoCollection();
			foreach(XPMemberInfo mi in session.GetClassInfo(theObject).PersistentProperties) {
				if( propertiesClass != GetPropertiesActionClass.Insert && (mi is ObjectTypeField || mi.IsKey))
					continue;
				if( mi.IsDelayed )
					if(! XPDelayedProperty.GetDelayedPropertyContainer(theObject, mi).IsLoaded ) {
						continue;
					}
				toSave.Add(mi);
			}
			return toSave;
		}
		/// <summary>
		/// A follow-up update for a just-inserted object, holding the reference members that were
		/// left out of its insert.
		/// </summary>
		class InsertUpdate {
			public readonly object TheObject;
			public readonly MemberInfoCollection Updateble;
			public InsertUpdate(object theObject, MemberInfoCollection updateble) {
				TheObject = theObject;
				Updateble = updateble; 
			}
		}
		/// <summary>
		/// Members that share the key's mapping field are skipped unless they are the key member
		/// itself. A reference to a new object that is not in insertKeys is left out of the insert,
		/// and its column is written by a later update.
		/// </summary>
		private void InternalInsertObject(ArrayList insertList, ArrayList updateList, object theObject) {
			XPClassInfo ci = this.Session.GetClassInfo(theObject);
			XPMemberInfo pk = ci.KeyProperty;
			MemberInfoCollection membersToUpdate = new MemberInfoCollection();
			MemberInfoCollection nullUpdateBefore = new MemberInfoCollection();
			foreach(XPMemberInfo mi in GetProperties(this.Session, theObject, GetPropertiesActionClass.Insert))
				if(!(pk.MappingField == mi.MappingField) || ReferenceEquals(pk, mi)) {
					if(mi.ReferenceType != null) {
						object value = mi.GetValue(theObject);
						if(value != null && this.Session.IsNewObject(value) && ! insertKeys.Contains(value))
							nullUpdateBefore.Add(mi);
						else
							membersToUpdate.Add(mi);
					} else
						membersToUpdate.Add(mi);
				}
			if(((KeyAttribute)pk.GetAttributeInfo(typeof(KeyAttribute))).AutoGenerate) {
				if(pk.MemberType == typeof(Guid)) {
					object val = pk.GetValue(theObject);
					if(val == null || (Guid)val == Guid.Empty) {
						pk.SetValue(theObject, XpoDefault.NewGuid());
					}
					this.Session.RegisterInsertedObject(theObject);
				} else if(pk.MemberType != typeof(Int32)) {
					throw new KeysAutogenerationNonSupportedTypeException(ci.FullName);
				}
			} else {
				this.Session.CheckDuplicateObjectInCache(theObject);
				this.Session.RegisterInsertedObject(theObject);
			}
			ArrayList q = InsertQueryGenerator.GenerateInsert(this.Session.Dictionary, insertKeys, theObject, membersToUpdate);
			// The first generated statement is this object's insert; a non-null IdentityParameter
			// means its key comes back in the result.
			DevExpress.Xpo.DB.InsertStatement st = (DevExpress.Xpo.DB.InsertStatement)q[0];
			// Remember objects whose key is returned by the insert
			if(!object.ReferenceEquals(st.IdentityParameter, null))
				this.insertList.Add(theObject);
			insertList.AddRange(q);
			if(nullUpdateBefore.Count > 0)
				updateList.Add(new InsertUpdate(theObject, nullUpdateBefore));
		}
		/// <summary>
		/// The version is incremented before the update is built, so the new value is included.
		/// Under optimistic locking the update applies only where the stored version equals the old
		/// one or is null; for example, with old version 4 the condition is version = 4 or version
		/// is null.
		/// </summary>
		private void InternalUpdateObject(ArrayList updateList, object theObject) {
			this.Session.CheckDuplicateObjectInCache(theObject);
			XPMemberInfo lockProperty = this.Session.GetClassInfo(theObject).OptimisticLockField;
			MemberInfoCollection toSave = GetProperties(this.Session, theObject, GetPropertiesActionClass.Update);
			if(lockProperty != null) {
				int oldVersion = this.Session.IncrementObjectVersion(theObject); // Increment before the precondition will be generated
				versions.Add(new Version(theObject, oldVersion));
				if(this.Session.LockingOption == LockingOption.Optimistic) {
					CriteriaOperator condition = CriteriaOperator.Or(new BinaryOperator(lockProperty.Name, oldVersion), new NullOperator(lockProperty.Name));
					updateList.AddRange(UpdateQueryGenerator.GenerateUpdate(this.Session.Dictionary, insertKeys, theObject, toSave, null, condition));
				} else {
					updateList.AddRange(UpdateQueryGenerator.GenerateUpdate(this.Session.Dictionary, insertKeys, theObject, toSave));
				}
			} else {
				updateList.AddRange(UpdateQueryGenerator.GenerateUpdate(this.Session.Dictionary, insertKeys, theObject, toSave));
			}
		}
		/// <summary>
		/// Updates the schema for every involved class, then emits statements in three groups:
		/// inserts of new objects in sorted order, the follow-up updates for references deferred
		/// during those inserts, and updates of existing objects. The deferred updates therefore
		/// follow every insert of the pass.
		/// </summary>
		protected override ArrayList ProcessCollectedObjects() {
			ArrayList classesToUpdateSchemaFor = new ArrayList();
			foreach(object li in processedObjectsList) {
				classesToUpdateSchemaFor.Add(this.Session.GetClassInfo(li));
			}
			
			this.Session.UpdateSchema((XPClassInfo[])classesToUpdateSchemaFor.ToArray(typeof(XPClassInfo)));
			ArrayList updateList = new ArrayList();
			ArrayList insertUpdates = new ArrayList();
			ArrayList existingObjects = new ArrayList();
			foreach(object theObject in processedObjectsList) {
				if(this.Session.IsNewObject(theObject)) {
					// The statement list is passed as the method's insert list and insertUpdates
					// as its update list.
					InternalInsertObject(updateList, insertUpdates, theObject);
				} else {
					existingObjects.Add(theObject);
				}
			}
			foreach(InsertUpdate iu in insertUpdates)
				updateList.AddRange(UpdateQueryGenerator.GenerateUpdate(this.Session.Dictionary, insertKeys, iu.TheObject, iu.Updateble));
			foreach(object theObject in existingObjects) {
				InternalUpdateObject(updateList, theObject);
			}
			return updateList;
		}

		/// <summary>
		/// Copies generated keys into the objects in insertList, pairing the i-th object with the
		/// i-th identity, registers each one, then raises the saved trigger for every processed
		/// object.
		/// </summary>
		public override void ProcessResults(DevExpress.Xpo.DB.ModificationResult result) {
			insertKeys = new Hashtable();
			for(int i = 0; i < insertList.Count; i++) {
				this.Session.SetKeyValue(insertList[i], ((OperandValue)result.Identities[i]).Value);
				this.Session.RegisterInsertedObject(insertList[i]);
			}
			foreach(object theObj in processedObjectsList) {
				this.Session.TriggerObjectSaved(theObj);
			}
			insertKeys = new Hashtable();
		}


	}
	/// <summary>
	/// Deletes the processed graph. References are not followed; many-to-many collections are
	/// emptied and saved, and delete statements are built in reverse of the sorted order.
	/// </summary>
	internal sealed class ProcessingDelete : Processing  {
		public ProcessingDelete(Session session) : base (session) {
		}
		protected override void ProcessObject(object theObject) {
		}
		protected override void ProcessObjectsMember(object theObject, XPMemberInfo m) { 
		}
		protected override void ProcessCollectionsMember(XPBaseCollection collection) {
			if(RemoveManyToManyElements(collection))
				collection.Helper.Save();
		}
		// Empties a many-to-many collection, so that its helper deletes the link objects when it saves.
		internal static bool RemoveManyToManyElements(XPBaseCollection collection) {
			if(!(collection.Helper is XPRefCollectionHelperManyToMany))
				return false;
			// The elements are copied first so that removing them does not change the collection
			// being enumerated; for other helper types the method returns false and leaves the
			// collection alone.
			foreach(object theObject in new ArrayList(collection))
				collection.BaseRemove(theObject);
			return true;
		}
		/// <summary>
		/// Reversing the sorted order puts objects that refer to others before the objects they
		/// refer to. New objects are skipped and are not registered as deleted.
		/// </summary>
		protected override ArrayList ProcessCollectedObjects() {
			ArrayList forDelete = new ArrayList();
			// Reversed order for delete query
			for(int i = processedObjectsList.Count - 1; i >= 0; i--) {
				object l = processedObjectsList[i];
				if(!this.Session.IsNewObject(l)) {
					this.Session.RegisterDeletedObject(l);
					forDelete.Add(l);
				}
			}
			return DeleteQueryGenerator.GenerateDelete(this.Session.Dictionary, forDelete);
		}		 
	}
}
