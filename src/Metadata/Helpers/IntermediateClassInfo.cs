/*
 * Builds the runtime class metadata for the link object of a many-to-many relation; it has no CLR
 * type of its own, and instances are IntermediateObject objects bound to this info. The
 * constructor first reflects over IntermediateObject's own fields and properties. It then adds a
 * left link field for the given reference property and a right one for its
 * ManyToManyRelatedProperty, followed by a key field and an "OptimisticLockField" member. Only
 * after that does it register the class with the dictionary. GetFieldInfo maps a reference
 * property back to the link field for its side.
 */
using System;
using System.Reflection;
using System.Collections;
using DevExpress.Xpo;
using DevExpress.Xpo.Metadata;

namespace DevExpress.Xpo.Metadata.Helpers {
	public sealed class IntermediateClassInfo : XPClassInfo {
		private string name;
		internal IntermediateObjectFieldInfo intermediateObjectFieldInfoLeft;
		internal IntermediateObjectFieldInfo intermediateObjectFieldInfoRight;
		/// <summary>
		/// DeclaredOnly limits reflection to members written directly on currentType, so inherited
		/// members are not picked up here.
		/// </summary>
		void internalCollectMembers(Type currentType) {
			FieldInfo[] fi=currentType.GetFields(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.DeclaredOnly);
			foreach(FieldInfo ffi in fi) {
				new ReflectionFieldInfo(this,ffi,null);
			}
			PropertyInfo[] pi=currentType.GetProperties(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.DeclaredOnly);
			foreach(PropertyInfo ppi in pi) {
				new ReflectionPropertyInfo(this,ppi,null);
			}
		}
		/// <summary>
		/// Holds only members passed to this instance's AddMember; OwnMembers returns this list,
		/// while the base class keeps its own registration.
		/// </summary>
		IList ownMembers=new ArrayList();
		public override void AddMember(XPMemberInfo newMember) {
			ownMembers.Add(newMember);
			base.AddMember(newMember);
		}
		public IntermediateClassInfo(XPMemberInfo refProperty, XPDictionary dictionary, string name) : base(dictionary) {
			this.name=name;
			internalCollectMembers(typeof(IntermediateObject));
			intermediateObjectFieldInfoLeft=new IntermediateObjectFieldInfo(refProperty,this,true);
			intermediateObjectFieldInfoRight=new IntermediateObjectFieldInfo(refProperty.ManyToManyRelatedProperty,this,false);
			// The key is int unless both related classes use Guid keys; for example, Guid on one
			// side and int on the other still gives int.
			var keyType=typeof(int);
			if(intermediateObjectFieldInfoLeft.ReferenceType.KeyProperty.MemberType==typeof(Guid)
				&& intermediateObjectFieldInfoRight.ReferenceType.KeyProperty.MemberType==typeof(Guid))
				keyType=typeof(Guid);
			new IntermediateObjectKeyFieldInfo(this,keyType);
			new OptimisticLockField(this, "OptimisticLockField");
			// Registration comes last, so the dictionary receives the class with its link, key and
			// lock members already created.
			Dictionary.AddClassInfo(this);
		}
		/// <summary>
		/// There is no base of its own, so this reports the dictionary's class info for
		/// IntermediateObject's base type.
		/// </summary>
		public override XPClassInfo BaseClass { get { return Dictionary.QueryClassInfo(typeof(IntermediateObject).BaseType); } }
		public override ICollection OwnMembers { get { return ownMembers;} }
		public override string FullName { get { return name; } }
		public override string AssemblyName { get { return typeof(IntermediateObject).Assembly.GetName().Name; } }
		protected override bool CanPersist { get { return true; } }
		public override Type ClassType { get { return null; } }
		protected override object CreateObjectInstance(Session session) { return new IntermediateObject(session, this);}
		/// <summary>
		/// Matching is by reference identity against each side's refProperty; a property from
		/// neither side yields null.
		/// </summary>
		public IntermediateObjectFieldInfo GetFieldInfo(XPMemberInfo refProperty){
			if (intermediateObjectFieldInfoLeft.refProperty == refProperty)
				return intermediateObjectFieldInfoLeft;
			if (intermediateObjectFieldInfoRight.refProperty == refProperty)
				return intermediateObjectFieldInfoRight;
			return null;
		}
	}
}
