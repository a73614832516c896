/*
 * Describes persistent classes that exist only as metadata, with no CLR type, whose instances are
 * XPDataObject objects. Class infos come from a name and an optional base class, or from an XML
 * node's type and basetype attributes. Without a base they derive from XPDataObject's class info.
 * Member infos read from XML take name and type attributes: a type naming a known data-object
 * class becomes a reference, and any other type is resolved as a CLR type name.
 */
using System;
using System.Collections;
using System.Security.Permissions;
using System.Xml;

namespace DevExpress.Xpo.Metadata {
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1010:CollectionsShouldImplementGenericInterface")]
	public class XPDataObjectClassInfo : XPClassInfo {
		public static readonly string DataObjectsAssembly=string.Empty;
		public static readonly Type DataObjectsBaseType=typeof(XPDataObject);
		XPClassInfo baseClass;
		string className;
		public XPDataObjectClassInfo(XPDictionary dictionary, XPClassInfo baseClass, string className) : base(dictionary) {
			// A missing base class falls back to the class info for XPDataObject, so every
			// data-object class has a base.
			if (baseClass == null) {
				baseClass = dictionary.GetClassInfo(DataObjectsBaseType);
			}
			this.baseClass = baseClass;
			this.className = className;
			// The class is added to the dictionary before its service members are set up.
			Dictionary.AddClassInfo(this);
			InitServiceMembers();
		}
		public XPDataObjectClassInfo(XPDictionary dictionary, string className) : this(dictionary, null, className) {}
		public XPDataObjectClassInfo(XPClassInfo baseClass, string className) : this(baseClass.Dictionary, baseClass, className) { }
		private static XPClassInfo ExtractBaseClassInfo(XPDictionary dictionary, XmlNode node) {
			// A node without a basetype attribute yields null, which the main constructor turns
			// into the XPDataObject default.
			if(node.Attributes["basetype"] == null) return null;
			return dictionary.GetClassInfo(DataObjectsAssembly, node.Attributes["basetype"].Value);
		}
		public XPDataObjectClassInfo(XPDictionary dictionary, XmlNode node) : this(dictionary, ExtractBaseClassInfo(dictionary, node), node.Attributes["type"].Value) {}
		protected override object CreateObjectInstance(Session session) {
			return new XPDataObject(session, this);
		}
		public override XPClassInfo BaseClass { get { return baseClass; } }
		public override string FullName { get {  return className; } }
		public override Type ClassType { get { return null; } }
		public override string AssemblyName {get{return DataObjectsAssembly;}}
		/// <summary>
		/// Such classes persist unless they carry the NonPersistent attribute.
		/// </summary>
		protected override bool CanPersist { get { return !HasAttribute(NonPersistentAttribute.AttributeType);  } }
		IList _ownMembers=new ArrayList();
		public override void AddMember(XPMemberInfo newMember) {
			_ownMembers.Add(newMember);
			base.AddMember(newMember);
		}
		public override ICollection OwnMembers { get { return _ownMembers; } }
	}
	
	
	[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1010:CollectionsShouldImplementGenericInterface")]
	public class XPDataObjectMemberInfo : XPCustomMemberInfoCustomPropertyStore {
		protected XPDataObjectMemberInfo(XPClassInfo owner, string propertyName, Type propertyType, XPClassInfo referenceType) : base(owner, propertyName, propertyType, referenceType, false, false) {}
		private static string ExtractPropertyName(XmlNode node) {
			XmlAttribute attr = node.Attributes["name"];
			// A missing name attribute gives a null property name.
			return (attr == null) ? null : attr.Value;
		}
		private static XPClassInfo ExtractReferenceType(XPClassInfo ownerInfo, XmlNode node) {
			XmlAttribute attr = node.Attributes["type"];
			if(attr == null) return null;
			// The type attribute is first looked up as a data-object class name in the owner's
			// dictionary.
			return ownerInfo.Dictionary.QueryClassInfo(XPDataObjectClassInfo.DataObjectsAssembly, attr.Value);
		}
		private static Type ExtractPropertyType(XPClassInfo ownerInfo, XmlNode node) {
			XPClassInfo refType = ExtractReferenceType(ownerInfo, node);
			// For a referenced XPDataObjectClassInfo, ClassType is null, so the property type
			// passed on is null.
			if(refType != null) return refType.ClassType;
			XmlAttribute attr = node.Attributes["type"];
			if(attr == null) return null;
			// Falls back to a CLR type name; an unresolvable name makes Type.GetType return null.
			return Type.GetType(attr.Value);
		}
		public XPDataObjectMemberInfo(XPClassInfo owner, XmlNode node) : this(owner, ExtractPropertyName(node), ExtractPropertyType(owner, node), ExtractReferenceType(owner, node)) {}
	}
}
