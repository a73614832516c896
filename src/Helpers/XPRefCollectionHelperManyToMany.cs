/*
 * Maintains one side of a many-to-many link, in which each pairing is stored as an intermediate
 * object holding references to both ends. Hash maps each referred object to its intermediate
 * object. The added and removed lists queue intermediates for Save to write or delete. Add and
 * Remove update this list and mirror the change in the referred object's collection for the
 * opposite side. Loading feeds intermediates through InternalAddObject, which puts the referred
 * object into the list.
 */
using System.Collections;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.Metadata.Helpers;

namespace DevExpress.Xpo.Helpers {
	public sealed class XPRefCollectionHelperManyToMany: XPRefCollectionHelper {
		Hashtable hash;
		ArrayList added;
		ArrayList removed;
		Hashtable Hash { get { if(hash == null) hash = new Hashtable(); return hash;}}
		public override ICollection IntObjList { get { return Hash.Values; } }
		public XPRefCollectionHelperManyToMany(ObjectChangeEventHandler eventHandler, object ownerObject, XPMemberInfo refProperty)
			: base(eventHandler, ownerObject, refProperty) {
			// Loading selects intermediate objects, of class InternalObjectClassInfo, whose
			// opposite-side reference equals the owner.
			Criteria = new BinaryOperator(new OperandProperty(RefProperty.ManyToManyRelatedProperty.Name),
				new OperandValue(OwnerObject), BinaryOperatorType.Equal);
		}
		IntermediateObject GetIntermediateObject(object referred) {
			return (IntermediateObject)Hash[referred];
		}
		protected override string GetPrefix() {
			return RefProperty.Name + ".";
		}
		internal void AddIntermediateObject(IntermediateObject iObject, object referred) {
			// A referred object that is already registered keeps its first intermediate; later
			// registrations are ignored.
			if(GetIntermediateObject(referred) == null) {
				Hash.Add(referred, iObject);
			}
		}
		IntermediateObject CreateIntermediateObject(object referred) {
			IntermediateObject intermediateObject = GetIntermediateObject(referred);
			// A new intermediate gets the owner in the opposite-side field and the referred object
			// in this side's field. It is not put into Hash here.
			if(intermediateObject == null) {
				intermediateObject = new IntermediateObject(Session, InternalObjectClassInfo);
				IntermediateClassInfo ici = (IntermediateClassInfo)intermediateObject.ClassInfo;
				ici.GetFieldInfo(RefProperty.ManyToManyRelatedProperty).SetValue(intermediateObject, OwnerObject);
				ici.GetFieldInfo(RefProperty).SetValue(intermediateObject, referred);
			}
			return intermediateObject;
		}
		object GetReferredObject(IntermediateObject io) {
			return io.ClassInfo.GetMember(RefProperty.Name).GetValue(io);
		}
		XPBaseCollection GetReferredCollection(IntermediateObject io) {
			return GetReferredCollection(GetReferredObject(io));
		}
		XPBaseCollection GetReferredCollection(object obj) {
			return (XPBaseCollection)RefProperty.ManyToManyRelatedProperty.GetValue(obj);
		}
		XPRefCollectionHelperManyToMany GetReferredHelper(IntermediateObject io) {
			return (XPRefCollectionHelperManyToMany)GetReferredCollection(io).Helper;
		}
		public override void ClearChangesCache() {
			added = null;
			removed = null;
		}
		public override void Save() {
			// Nothing is written for a collection that was never loaded.
			if(!Loaded)
				return ;
			if(added != null) {
				foreach(IntermediateObject io in added) {
					io.Save();
				}
			}
			if(removed != null) {
				foreach(IntermediateObject io in removed) {
					io.Delete();
				}
			}
			Session.Cache.collections.Add(this);
		}
		public override int Add(object newObject) {
			IntermediateObject intermediateObject = CreateIntermediateObject(newObject);
			if(added == null)
				added = new ArrayList(4);
			added.Add(intermediateObject);
			// If the same intermediate is queued for deletion, adding it again takes it off that
			// queue.
			if(removed != null)
				removed.Remove(intermediateObject);
			int result = base.Add(newObject);
			XPBaseCollection rc = GetReferredCollection(newObject);
			((XPRefCollectionHelperManyToMany)rc.Helper).AddIntermediateObject(intermediateObject, OwnerObject);
			rc.BaseAdd(OwnerObject);
			return result;
		}
		public override void Remove(object theObject) {
			if(theObject == null)
				throw new System.ArgumentNullException("theObject");
			// Objects that are not in the list are ignored. Otherwise the intermediate is queued
			// for deletion and the owner is dropped from the opposite collection.
			if(ObjList.IndexOf(theObject) >= 0) {
				base.Remove(theObject);
				IntermediateObject iObject = GetIntermediateObject(theObject);
				if(added != null)
					added.Remove(iObject);
				if(removed == null)
					removed = new ArrayList(4);
				removed.Add(iObject);
				Hash.Remove(theObject);
				GetReferredCollection(theObject).BaseRemove(OwnerObject);
			}
		}
		public override XPClassInfo InternalObjectClassInfo {
			get { return RefProperty.IntermediateClass; }
		}
		public override int InternalAddObject(object newObject) {
			XPMemberInfo refProperty = Session.GetClassInfo(newObject).GetMember(RefProperty.Name);
			object val = refProperty.GetValue(newObject);
			// During loading, newObject is an intermediate object; the list receives the object it
			// refers to, not the intermediate.
			AddIntermediateObject((IntermediateObject)newObject, val);
			return base.InternalAddObject(val);
		}
	};
}
