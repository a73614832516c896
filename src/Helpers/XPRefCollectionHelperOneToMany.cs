/*
 * Maintains a one-to-many collection whose items point back to the owner through the associated
 * reference property. Add and Remove set or clear that back reference and record items that are
 * already persisted in added or removed. Save writes the removed items first, then the items in
 * the list. Reload drops the recorded changes.
 */
using System.Collections;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;
using DevExpress.Data.Filtering;

namespace DevExpress.Xpo.Helpers {
	public sealed class XPRefCollectionHelperOneToMany: XPRefCollectionHelper {
		ArrayList added;
		ArrayList removed;
		public XPRefCollectionHelperOneToMany(ObjectChangeEventHandler eventHandler, object ownerObject, XPMemberInfo refProperty)
			: base(eventHandler, ownerObject, refProperty) {
			Criteria = new BinaryOperator(new OperandProperty(RefProperty.GetAssociatedProperty().Name),
				new OperandValue(OwnerObject), BinaryOperatorType.Equal);
		}
		public override void ClearChangesCache() {
			added = null;
			removed = null;
		}
		public override void Save() {
			if(!Loaded)
				return ;
			if(removed != null) {
				foreach(object theObject in removed) {
					Session.Save(theObject);
				}
			}
			if(RefProperty.IsAggregated) {
				foreach(object obj in ObjList)
					Session.Save(obj);
			} else {
				foreach(object obj in ObjList) {
					// Without aggregation, only new items and explicitly added ones are saved,
					// which is why Add does not need to track new objects.
					if(Session.IsNewObject(obj)) {
						Session.Save(obj);
					}
				}
				if(added != null) {
					foreach(object obj in added)
						Session.Save(obj);
				}
			}
			Session.Cache.collections.Add(this);
		}
		void SetObjectPropertyValue(object theObject, object newValue) {
			GetObjectProperty().SetValue(theObject, newValue);
		}
		object GetObjectPropertyValue(object theObject) {
			return GetObjectProperty().GetValue(theObject);
		}
		XPMemberInfo GetObjectProperty() {
			return RefProperty.GetAssociatedProperty();
		}
		public override int Add(object newObject) {
			 if (!object.ReferenceEquals(GetObjectPropertyValue(newObject), OwnerObject))
				SetObjectPropertyValue(newObject, OwnerObject);
			if (!Session.IsNewObject(newObject)) {
				if(added == null)
					added = new ArrayList(4);
				added.Add(newObject);
				if(removed != null)
					removed.Remove(newObject);
			}
			return base.Add(newObject);
		}
		public override void Remove(object theObject) {
			if(theObject == null)
				throw new System.ArgumentNullException("theObject");
			// Presence is checked before the base removal, since afterwards the item is no longer
			// in the list.
			bool ok = ObjList.IndexOf(theObject) >= 0;
			base.Remove(theObject);
			if(ok && !Session.IsNewObject(theObject)) {
				if(added != null)
					added.Remove(theObject);
				if(removed == null)
					removed = new ArrayList(4);
				removed.Add(theObject);
			}
			// The back reference is cleared only if it still points to this owner, so an item
			// already moved to another owner keeps its new one.
			if(object.ReferenceEquals(GetObjectPropertyValue(theObject), OwnerObject))
				SetObjectPropertyValue(theObject, null);
		}
		public override void Reload() {
			ClearChangesCache();
			base.Reload();
		}
	};
}
