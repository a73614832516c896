/*
 * The library's messages, looked up by key and formatted with their arguments.
 */
using System;
using System.Collections;
using System.Globalization;

namespace DevExpress.Xpo {
	/// <summary>
	/// Messages are looked up by key and formatted with the current culture. An unknown key comes
	/// back as the key itself, so a missing message shows its key rather than failing.
	/// </summary>
	public static class Res {
		static readonly Hashtable strings = new Hashtable();
		/// <summary>
		/// The table is filled once by the static constructor, before the first lookup, and is only
		/// read afterwards.
		/// </summary>
		static Res() {
			strings["Collection_CannotAssignProperty"] = "The {0} property cannot be assigned to a collection that is neither initializing nor in design mode.";
			strings["ConnectionProvider_KeysAutogenerationNonSupportedTypeException"] = "The keys of class {0} cannot be generated: only Int32 and Guid keys are generated automatically.";
			strings["ConnectionProvider_UnableToFillRefType"] = "Unable to fill the types referenced by {0}.{1}: {2}";
			strings["Generator_OneOfBinaryOperatorsOperandsIsNull"] = "One of the binary operator's operands is null.";
			strings["MetaData_AssociationElementTypeMissing"] = "The element type of the association collection {0} is not given and cannot be found.";
			// Here {1} comes before {0} in the text: the assembly name is argument 0 and the type
			// name is argument 1.
			strings["MetaData_CannotResolveClassInfo"] = "Cannot resolve the class info of type {1} in assembly {0}.";
			strings["MetaData_DuplicateKeyProperty"] = "Class {0} has more than one key property.";
			strings["MetaData_IncorrectPath"] = "Class {0} has no property path {1}.";
			strings["MetaData_IncorrectPathMemberNotExists"] = "The path {1} of class {0} is incorrect: class {2} has no member {3}.";
			strings["MetaData_IncorrectPathNonPersistentMember"] = "The path {1} of class {0} is incorrect: member {3} of class {2} is not persistent.";
			strings["MetaData_IncorrectPathNonReferenceMember"] = "The path {1} of class {0} is incorrect: member {3} of class {2} is not a reference.";
			strings["MetaData_KeyPropertyAbsent"] = "Class {0} has no key property.";
			strings["MetaData_NonPersistentReferenceFound"] = "A reference to the non-persistent class {0} was found.";
			strings["MetaData_PropertyMissing"] = "Property {0} is missing in class {1}.";
			// This is a fragment rather than a whole sentence, with one placeholder for the
			// referenced class.
			strings["MetaData_PropertyMissingReferenceType"] = "a reference to {0}";
			strings["MetaData_PropertyTypeMismatch"] = "The type of property {0} does not match association {1}.";
			strings["MetaData_RequiredAttributeMissing"] = "{0} lacks the required attribute {1}.";
			strings["MetaData_SessionCtorAbsent"] = "Class {0} has no constructor that takes a Session.";
			strings["MetaData_XMLLoadError"] = "The dictionary cannot be loaded from XML: {0}";
			strings["Metadata_CustomProperties_ReferenceOrCollectionInSessionStore"] = "The custom member {1} of class {0} is a reference or a collection, which only a class implementing {2} can keep.";
			strings["Metadata_SameTableName"] = "Classes {0} and {1} are mapped to the same table.";
			// This takes three arguments: the type, the key, and a further text appended after the
			// first sentence.
			strings["Session_CannotAddObjectToObjectCache"] = "An object of type {0} with key {1} cannot be added to the object cache. {2}";
			strings["Session_CannotChangePropertyWhenSessionIsConnected"] = "The {0} property cannot be changed while the session is connected.";
			strings["Session_CannotLoadInvalidType"] = "Objects of type {0} cannot be loaded: the type is not found.";
			strings["Session_CannotReloadPurgedObject"] = "A purged object cannot be reloaded.";
			strings["Session_DifferentObjectsWithSameKey"] = "Different objects have the same key.";
			strings["Session_LockingException"] = "The object was changed or deleted by someone else since it was read.";
			strings["Session_SessionMixing"] = "An object of type {0} belongs to another session.";
			strings["Session_TypeFieldIsEmpty"] = "The {0} field of an object of {1} is empty.";
			strings["Session_TypeNotFound"] = "The type with id {0} is not found.";
			strings["Session_WrongConnectionString"] = "No connection provider fits the connection string '{0}'.";
		}
		public static string GetString(string name, params object[] args) {
			string format = (string)strings[name];
			if(format == null)
				return name;
			// With no arguments the text is returned as stored, so placeholders such as {0} stay
			// literal. With arguments, a text that cites an index beyond those given makes
			// string.Format throw a FormatException.
			if(args == null || args.Length == 0)
				return format;
			return string.Format(CultureInfo.CurrentCulture, format, args);
		}
	}
}
