/*
 * Narrows a collection-loading criterion by AND-ing extra conditions onto the caller's criterion.
 * Deleted-record exclusion depends only on SelectDeleted; the type restriction applies only when a
 * types manager is present.
 */
using System.Collections;

using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;
using DevExpress.Xpo.DB.Exceptions;
using DevExpress.Xpo.Exceptions;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.Helpers;
using DevExpress.Xpo.Metadata.Helpers;

namespace DevExpress.Xpo.Generators
{
	public class CollectionCriteriaPatcher {
		public DevExpress.Data.Filtering.CriteriaOperator PatchCriteria(XPClassInfo classInfo, DevExpress.Data.Filtering.CriteriaOperator originalCriteria) {
			DevExpress.Data.Filtering.CriteriaOperator crit = originalCriteria;
			// Unless deleted rows were requested, classes that carry the deletion field get the
			// extra condition that this field is null.
			if (!SelectDeleted && classInfo.IsGCRecordObject) {
				crit = CriteriaOperator.And(new NullOperator(GCRecordField.StaticName), crit);
			}
			if (TypesPatchManager != null) {
				TypesPatchManager.EnsureIsTypedObjectValid();
				TypesPatchManager.GetObjectType(classInfo);
				if (classInfo.IsTypedObject){
					ArrayList arrTypes = new ArrayList();
					// The list contains every registered type assignable to classInfo, so the
					// class itself and all its subclasses pass.
					foreach (XPObjectType objType in TypesPatchManager.AllTypes.Values) {
						if (objType.TypeClassInfo.IsAssignableTo(classInfo)) 
							arrTypes.Add(objType);
					}
					CriteriaOperator objType_in_XPObjectTypes = new InOperator("ObjectType", arrTypes);
					// A row of the class that holds ObjectType, saved before it was typed, has none.
					if (classInfo == classInfo.IdClass)
						objType_in_XPObjectTypes = CriteriaOperator.Or(objType_in_XPObjectTypes, new NullOperator("ObjectType"));
					crit = CriteriaOperator.And(objType_in_XPObjectTypes, crit);
				}
			}
			return crit;
		}
		public readonly bool SelectDeleted;
		public readonly XPObjectTypesManager TypesPatchManager;
		public CollectionCriteriaPatcher(bool selectDeleted, XPObjectTypesManager typesPatchManager) {
			SelectDeleted = selectDeleted;
			TypesPatchManager = typesPatchManager;
		}
		public static CollectionCriteriaPatcher CloneToAnotherSession(CollectionCriteriaPatcher original, Session targetSession) {
			// Without a types manager there is nothing tied to a session, so the same instance is
			// returned.
			if (original == null || original.TypesPatchManager == null) return original;
			return new CollectionCriteriaPatcher(original.SelectDeleted, targetSession.TypesManager);
		}
	}
}
