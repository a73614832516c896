/*
 * Defines the exception types the persistence layer throws for metadata, session, cache and
 * connection errors. Most build their message from a resource key and arguments through
 * Res.GetString, and keep the names they report in private fields behind read-only properties.
 * Types with such fields write them in GetObjectData and read them back, under the same keys, in
 * the protected deserialization constructor. The base Exception stores the message and inner
 * exception. Types with no extra state only forward to the base.
 */
using System;
using System.Resources;
using System.Runtime.Serialization;

namespace DevExpress.Xpo.Exceptions {
	/// <summary>
	/// The formatter only accepts types marked [Serializable], even though Exception already
	/// implements ISerializable. Without the attribute, neither the protected constructor nor
	/// GetObjectData would ever be used.
	/// </summary>
	[Serializable]
	public class TypeNotFoundException : Exception {
		/// <summary>
		/// The runtime calls this when it rebuilds the exception. The key must match the one
		/// written in GetObjectData, or GetInt32 throws SerializationException for the missing
		/// entry.
		/// </summary>
		protected TypeNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context) {
			typeId = info.GetInt32("typeId");
		}
		
		/// <summary>
		/// Adds typeId next to the base state so that the id survives serialization. A new field
		/// has to be added both here and in the protected constructor, under the same key.
		/// </summary>
		public override void GetObjectData(SerializationInfo info, StreamingContext context) {
			info.AddValue("typeId", typeId);
			base.GetObjectData(info, context);
		}
		/// <summary>
		/// The numeric id is passed to the resource lookup as an argument and is also kept, so a
		/// handler can read TypeId without parsing the message.
		/// </summary>
		public TypeNotFoundException(int typeId) : base(Res.GetString("Session_TypeNotFound", typeId)) {
			this.typeId = typeId;
		}
		private int typeId;
		public int TypeId { get { return typeId; } }
	}
	[Serializable]
	public class TypeFieldIsEmptyException : Exception {
		protected TypeFieldIsEmptyException(SerializationInfo info, StreamingContext context) : base(info, context) {
			baseType = info.GetString("baseType");
		}
		
		public override void GetObjectData(SerializationInfo info, StreamingContext context) {
			info.AddValue("baseType", baseType);
			base.GetObjectData(info, context);
		}
		/// <summary>
		/// The fixed literal "ObjectType" is passed before baseType, so the message carries that
		/// field name together with the base type name.
		/// </summary>
		public TypeFieldIsEmptyException(string baseType) : base(Res.GetString("Session_TypeFieldIsEmpty", "ObjectType", baseType)) {
			this.baseType = baseType;
		}
		private string baseType;
		public string BaseType { get { return baseType; } }
	}
	[Serializable]
	public class UnableToFillRefTypeException : Exception {
		/// <summary>
		/// Reads both names back under the keys written in GetObjectData. The order of the reads
		/// does not matter because the entries are looked up by key.
		/// </summary>
		protected UnableToFillRefTypeException(SerializationInfo info, StreamingContext context) : base(info, context) {
			objectName = info.GetString("objectName");
			memberName = info.GetString("memberName");
		}
		
		public override void GetObjectData(SerializationInfo info, StreamingContext context) {
			info.AddValue("objectName", objectName);
			info.AddValue("memberName", memberName);
			base.GetObjectData(info, context);
		}
		string objectName;
		string memberName;
		public string ObjectName { get { return objectName; } }
		public string MemberName { get { return memberName; } }
		/// <summary>
		/// innerException is dereferenced for its Message while the base message is built, so it
		/// must not be null. Its text goes into the message, and the exception itself is also kept
		/// as InnerException.
		/// </summary>
		public UnableToFillRefTypeException(string objectName, string memberName, Exception innerException) : base(Res.GetString("ConnectionProvider_UnableToFillRefType", objectName, memberName, innerException.Message), innerException) {
			this.objectName = objectName;
			this.memberName = memberName;
		}
	}
	[Serializable]
	public class KeyPropertyAbsentException : Exception {
		protected KeyPropertyAbsentException(SerializationInfo info, StreamingContext context) : base(info, context) {
			className = info.GetString("className");
		}
		
		public override void GetObjectData(SerializationInfo info, StreamingContext context) {
			info.AddValue("className", className);
			base.GetObjectData(info, context);
		}
		/// <summary>
		/// Only the class name is stored, as a string. The message and ClassName therefore both
		/// come from the same argument.
		/// </summary>
		public KeyPropertyAbsentException(string className) : base(Res.GetString("MetaData_KeyPropertyAbsent", className)) {
			this.className = className;
		}
		string className;
		public string ClassName { get { return className; } }
	}
	[Serializable]
	public class DuplicateKeyPropertyException : Exception {
		protected DuplicateKeyPropertyException(SerializationInfo info, StreamingContext context) : base(info, context) {
			className = info.GetString("className");
		}
		
		public override void GetObjectData(SerializationInfo info, StreamingContext context) {
			info.AddValue("className", className);
			base.GetObjectData(info, context);
		}
		public DuplicateKeyPropertyException(string className) : base(Res.GetString("MetaData_DuplicateKeyProperty", className)) {
			this.className = className;
		}
		string className;
		public string ClassName { get { return className; } }
	}
	[Serializable]
	public class CannotResolveClassInfoException : Exception {
		protected CannotResolveClassInfoException(SerializationInfo info, StreamingContext context) : base(info, context) {
			typeName = info.GetString("typeName");
			assemblyName = info.GetString("assemblyName");
		}
		public override void GetObjectData(SerializationInfo info, StreamingContext context) {
			info.AddValue("typeName", typeName);
			info.AddValue("assemblyName", assemblyName);
			base.GetObjectData(info, context);
		}
		/// <summary>
		/// Parameters come assembly first and type second, and they reach the resource lookup in
		/// that order. The fields are assigned by name, so swapped arguments would also swap what
		/// TypeName reports.
		/// </summary>
		public CannotResolveClassInfoException(string assemblyName, string typeName) : base(Res.GetString("MetaData_CannotResolveClassInfo", assemblyName, typeName)) {
			this.typeName = typeName;
			this.assemblyName = assemblyName;
		}
		string typeName;
		string assemblyName;
		public string TypeName { get { return typeName; } }
		public string AssemblyName { get { return assemblyName; } }
	}
	[Serializable]
	public class XMLDictionaryException : Exception {
		/// <summary>
		/// There is no field of its own, so GetObjectData is not overridden and only the base state
		/// round-trips.
		/// </summary>
		protected XMLDictionaryException(SerializationInfo info, StreamingContext context) : base(info, context) { }
		/// <summary>
		/// The caller's text is not the message itself; it becomes an argument inside the
		/// resource-based message.
		/// </summary>
		public XMLDictionaryException(string message) : base(Res.GetString("MetaData_XMLLoadError", message)) {}
	}
	[Serializable]
	public class PropertyTypeMismatchException : Exception {
		protected PropertyTypeMismatchException(SerializationInfo info, StreamingContext context) : base(info, context) {
			propertyName = info.GetString("propertyName");
			associationName = info.GetString("associationName");
		}
		
		public override void GetObjectData(SerializationInfo info, StreamingContext context) {
			info.AddValue("propertyName", propertyName);
			info.AddValue("associationName", associationName);
			base.GetObjectData(info, context);
		}
		/// <summary>
		/// Only the member's Name is kept, not the XPMemberInfo, so just a string is serialized.
		/// propertyInfo must not be null because Name is read while the base constructor runs.
		/// </summary>
		public PropertyTypeMismatchException(DevExpress.Xpo.Metadata.XPMemberInfo propertyInfo, string associationName) : base(Res.GetString("MetaData_PropertyTypeMismatch", propertyInfo.Name, associationName)) {
			propertyName = propertyInfo.Name;
			this.associationName = associationName;
		}
		string propertyName;
		string associationName;
		public string PropertyName { get { return propertyName; } }
		public string AssociationName { get { return associationName; } }
	}
	[Serializable]
	public class PropertyMissingException : Exception {
		protected PropertyMissingException(SerializationInfo info, StreamingContext context) : base(info, context) {
			objectType = info.GetString("objectType");
			propertyName = info.GetString("propertyName");
		}
		
		public override void GetObjectData(SerializationInfo info, StreamingContext context) {
			info.AddValue("objectType", objectType);
			info.AddValue("propertyName", propertyName);
			base.GetObjectData(info, context);
		}
		/// <summary>
		/// The resource arguments are passed property first and type second, the reverse of the
		/// constructor's parameter order. The fields themselves are assigned by name.
		/// </summary>
		public PropertyMissingException(string objectType, string propertyName) : base(Res.GetString("MetaData_PropertyMissing", propertyName, objectType)) {
			this.objectType = objectType;
			this.propertyName = propertyName;
		}
		string objectType;
		string propertyName;
		public string ObjectType { get { return objectType; } }
		public string PropertyName { get { return propertyName; } }
	}
	[Serializable]
	public class AssociationElementTypeMissingException : Exception {
		protected AssociationElementTypeMissingException(SerializationInfo info, StreamingContext context) : base(info, context) {
			propertyName = info.GetString("propertyName");
		}
		
		public override void GetObjectData(SerializationInfo info, StreamingContext context) {
			info.AddValue("propertyName", propertyName);
			base.GetObjectData(info, context);
		}
		public AssociationElementTypeMissingException(string propertyName) : base(Res.GetString("MetaData_AssociationElementTypeMissing", propertyName)) {
			this.propertyName = propertyName;
		}
		string propertyName;
		public string PropertyName { get { return propertyName; } }
	}
	[Serializable]
	public class RequiredAttributeMissingException : Exception {
		protected RequiredAttributeMissingException(SerializationInfo info, StreamingContext context) : base(info, context) {
			propertyName = info.GetString("propertyName");
			attributeName = info.GetString("attributeName");
		}
		
		public override void GetObjectData(SerializationInfo info, StreamingContext context) {
			info.AddValue("propertyName", propertyName);
			info.AddValue("attributeName", attributeName);
			base.GetObjectData(info, context);
		}
		/// <summary>
		/// Both names are stored separately, so a handler can report the property and the attribute
		/// without parsing the message.
		/// </summary>
		public RequiredAttributeMissingException(string propertyName, string attributeName) : base(Res.GetString("MetaData_RequiredAttributeMissing", propertyName, attributeName)) {
			this.propertyName = propertyName;
			this.attributeName = attributeName;
		}
		string propertyName;
		string attributeName;
		public string PropertyName { get { return propertyName; } }
		public string AttributeName { get { return attributeName; } }
	}
	[Serializable]
	public class NonPersistentReferenceFoundException : Exception {
		protected NonPersistentReferenceFoundException(SerializationInfo info, StreamingContext context) : base(info, context) {
			objectType = info.GetString("objectType");
		}
		
		public override void GetObjectData(SerializationInfo info, StreamingContext context) {
			info.AddValue("objectType", objectType);
			base.GetObjectData(info, context);
		}
		public NonPersistentReferenceFoundException(string objectType) : base(Res.GetString("MetaData_NonPersistentReferenceFound", objectType)) {
			this.objectType = objectType;
		}
		string objectType;
		public string ObjectType { get { return objectType; } }
	}
	[Serializable]
	public class CannotFindAppropriateConnectionProviderException : Exception {
		protected CannotFindAppropriateConnectionProviderException(SerializationInfo info, StreamingContext context) : base(info, context) {}
		/// <summary>
		/// The connection string only goes into the message text and is not stored in a field.
		/// Nothing beyond the base state is serialized.
		/// </summary>
		public CannotFindAppropriateConnectionProviderException(string connectionString) : base(Res.GetString("Session_WrongConnectionString", connectionString)) {}
	}
	[Serializable]
	public class DifferentObjectsWithSameKeyException : Exception {
		protected DifferentObjectsWithSameKeyException(SerializationInfo info, StreamingContext context) : base(info, context) {}
		/// <summary>
		/// There are no arguments, so the message is the same for every instance.
		/// </summary>
		public DifferentObjectsWithSameKeyException() : base(Res.GetString("Session_DifferentObjectsWithSameKey")) {}
	}
	[Serializable]
	public class CannotChangePropertyWhenSessionIsConnectedException : Exception {
		protected CannotChangePropertyWhenSessionIsConnectedException(SerializationInfo info, StreamingContext context) : base(info, context) {}
		public CannotChangePropertyWhenSessionIsConnectedException(string propertyName) : base(Res.GetString("Session_CannotChangePropertyWhenSessionIsConnected", propertyName)) {}
	}
	[Serializable]
	public class CannotReloadPurgedObjectException : Exception {
		protected CannotReloadPurgedObjectException(SerializationInfo info, StreamingContext context) : base(info, context) {}
		public CannotReloadPurgedObjectException() : base(Res.GetString("Session_CannotReloadPurgedObject")) {}
	}
	[Serializable]
	public class TransactionSequenceException : Exception {
		protected TransactionSequenceException(SerializationInfo info, StreamingContext context) : base(info, context) {}
		/// <summary>
		/// Unlike the others, the explanation is used as the message verbatim, with no resource
		/// lookup.
		/// </summary>
		public TransactionSequenceException(string explanation) : base(explanation) {}
	}
	[Serializable]
	public class SessionCtorAbsentException : Exception {
		protected SessionCtorAbsentException(SerializationInfo info, StreamingContext context) : base(info, context) {
			objectType = info.GetString("objectType");
		}
		public override void GetObjectData(SerializationInfo info, StreamingContext context) {
			info.AddValue("objectType", objectType);
			base.GetObjectData(info, context);
		}
		/// <summary>
		/// Stores classInfo.FullName rather than the class info itself, so only the name string is
		/// written by GetObjectData.
		/// </summary>
		public SessionCtorAbsentException(DevExpress.Xpo.Metadata.XPClassInfo classInfo) : base(Res.GetString("MetaData_SessionCtorAbsent", classInfo.FullName)) { objectType = classInfo.FullName; }
		string objectType;
		public string ObjectType { get { return objectType; } }
	}
	[Serializable]
	public class SessionMixingException : Exception {
		protected SessionMixingException(SerializationInfo info, StreamingContext context) : base(info, context) {}
		/// <summary>
		/// Only the object's full type name goes into the message. The session and the object are
		/// kept as references for the handler. obj must not be null because GetType is called on
		/// it.
		/// </summary>
		public SessionMixingException(Session session, object obj) : base(Res.GetString("Session_SessionMixing", obj.GetType().FullName)) {
			this.session = session;
			this.obj = obj;
		}
		Session session;
		object obj;
		public Session Session { get { return session; } }
		public object Object { get { return obj; } }
	}
	[Serializable]
	public class ObjectCacheException : Exception {
		protected ObjectCacheException(SerializationInfo info, StreamingContext context) : base(info, context) {}
		/// <summary>
		/// innerException may be null here, in which case string.Empty stands in for its message.
		/// theObject must not be null; its short type Name, not FullName, goes into the message
		/// together with id.
		/// </summary>
		public ObjectCacheException(object id, object theObject, Exception innerException) : base(Res.GetString("Session_CannotAddObjectToObjectCache", (theObject.GetType().Name), id, (innerException != null ? innerException.Message : string.Empty)), innerException) {
			obj = theObject;
		}
		public ObjectCacheException(object id, object theObject) : this(id, theObject, null) {}
		object obj;
		public object Object { get { return obj; } }
	}
	[Serializable]
	public class KeysAutogenerationNonSupportedTypeException : Exception {
		protected KeysAutogenerationNonSupportedTypeException(SerializationInfo info, StreamingContext context) : base(info, context) {
			typeName = info.GetString("typeName");
		}
		
		public override void GetObjectData(SerializationInfo info, StreamingContext context) {
			info.AddValue("typeName", typeName);
			base.GetObjectData(info, context);
		}
		public KeysAutogenerationNonSupportedTypeException(string typeName) : base(Res.GetString("ConnectionProvider_KeysAutogenerationNonSupportedTypeException", typeName)) {
			this.typeName = typeName;
		}
		string typeName;
		public string TypeName { get { return typeName; } }
	}
	[Serializable]
	public class CannotLoadInvalidTypeException : Exception {
		protected CannotLoadInvalidTypeException(SerializationInfo info, StreamingContext context) : base(info, context) {
			typeName = info.GetString("typeName");
		}
		
		public override void GetObjectData(SerializationInfo info, StreamingContext context) {
			info.AddValue("typeName", typeName);
			base.GetObjectData(info, context);
		}
		/// <summary>
		/// The type name is both embedded in the message and kept, so TypeName is available after a
		/// round trip through serialization.
		/// </summary>
		public CannotLoadInvalidTypeException(string typeName) : base(Res.GetString("Session_CannotLoadInvalidType", typeName)) {
			this.typeName = typeName;
		}
		string typeName;
		public string TypeName { get { return typeName; } }
	}
	[Serializable]
	public class SameTableNameException : Exception {
		protected SameTableNameException(SerializationInfo info, StreamingContext context) : base(info, context) { }
		/// <summary>
		/// Only the two classes' full names go into the message, and nothing is stored, so only
		/// base state is serialized.
		/// </summary>
		public SameTableNameException(DevExpress.Xpo.Metadata.XPClassInfo firstClass, DevExpress.Xpo.Metadata.XPClassInfo secondClass) : base(Res.GetString("Metadata_SameTableName", firstClass.FullName, secondClass.FullName)) {}
	}
	/// <summary>
	/// An error that carries only the message it is given.
	/// </summary>
	[Serializable]
	public class DXCustomException : Exception {
		protected DXCustomException(SerializationInfo info, StreamingContext context) : base(info, context) {}
		public DXCustomException(string message) : base(message) {}
	}
}
