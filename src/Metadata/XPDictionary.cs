using System;
using System.Collections;
using System.Reflection;
using DevExpress.Xpo.Helpers;

namespace DevExpress.Xpo.Metadata {
	public class XPDictionary {
		public event ClassInfoEventHandler ClassInfoChanged;
		public void TriggerClassInfoChanged(XPClassInfo classInfo) { if(ClassInfoChanged != null) ClassInfoChanged(this, new ClassInfoEventArgs(classInfo)); }
		public ValueConverter GetConverter(Type type) { throw new NotImplementedException(); }
		public XPClassInfo GetClassInfo(string assemblyName, string typeName) { throw new NotImplementedException(); }
		public XPClassInfo GetClassInfo(Type classType) { throw new NotImplementedException(); }
		public XPClassInfo GetClassInfo(object theObject) { throw new NotImplementedException(); }
		public XPClassInfo QueryClassInfo(string assemblyName, string typeName) { throw new NotImplementedException(); }
		public XPClassInfo QueryClassInfo(Type classType) { throw new NotImplementedException(); }
		public void AddClassInfo(XPClassInfo info) { throw new NotImplementedException(); }
		public ICollection Classes { get { throw new NotImplementedException(); } }
	}
	public abstract class XPCustomMemberInfo : XPMemberInfo {
		protected XPCustomMemberInfo(XPClassInfo owner, string propertyName, Type propertyType, XPClassInfo referenceType, bool nonPersistent, bool nonPublic) : base(owner, false) { throw new NotImplementedException(); }
		protected abstract IXPCustomPropertyStore GetStore(object theObject);
		public override string Name { get { throw new NotImplementedException(); } }
		public override Type MemberType { get { throw new NotImplementedException(); } }
		public override bool IsPublic { get { throw new NotImplementedException(); } }
		public override object GetValue(object theObject) { throw new NotImplementedException(); }
		public override void SetValue(object theObject, object theValue) { throw new NotImplementedException(); }
		protected override bool CanPersist { get { throw new NotImplementedException(); } }
	}
	public class ReflectionFieldInfo : XPMemberInfo {
		public ReflectionFieldInfo(XPClassInfo owner, FieldInfo fieldInfo, XPMemberInfo valueParent) : base(owner, false) { throw new NotImplementedException(); }
		public override string Name { get { throw new NotImplementedException(); } }
		public override Type MemberType { get { throw new NotImplementedException(); } }
		public override bool IsPublic { get { throw new NotImplementedException(); } }
		public override object GetValue(object theObject) { throw new NotImplementedException(); }
		public override void SetValue(object theObject, object theValue) { throw new NotImplementedException(); }
		protected override bool CanPersist { get { throw new NotImplementedException(); } }
	}
	public class ReflectionPropertyInfo : XPMemberInfo {
		public ReflectionPropertyInfo(XPClassInfo owner, PropertyInfo propertyInfo, XPMemberInfo valueParent) : base(owner, false) { throw new NotImplementedException(); }
		public override string Name { get { throw new NotImplementedException(); } }
		public override Type MemberType { get { throw new NotImplementedException(); } }
		public override bool IsPublic { get { throw new NotImplementedException(); } }
		public override object GetValue(object theObject) { throw new NotImplementedException(); }
		public override void SetValue(object theObject, object theValue) { throw new NotImplementedException(); }
		protected override bool CanPersist { get { throw new NotImplementedException(); } }
	}
}
