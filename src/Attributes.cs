/*
 * The attributes that describe how persistent classes and their members are stored: names,
 * keys, sizes, associations, inheritance mapping, locking, deferred deletion and converters.
 */
using System;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.Metadata;

namespace DevExpress.Xpo {
	/// <summary>
	/// Inherited = true means reflection that asks for inherited attributes also reports this mark
	/// on derived classes and on overriding members.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Field | AttributeTargets.Property, Inherited = true)]
	public sealed class NonPersistentAttribute : Attribute {
		/// <summary>
		/// AttributeType gives callers the attribute's Type for lookups without writing typeof
		/// themselves.
		/// </summary>
		public static Type AttributeType { get { return typeof(NonPersistentAttribute); } }
	}
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Field | AttributeTargets.Property, Inherited = true)]
	public sealed class PersistentAttribute : Attribute {
		/// <summary>
		/// mapTo stays null when the parameterless constructor is used, so MapTo is then null.
		/// </summary>
		string mapTo;
		public PersistentAttribute() {
		}
		public PersistentAttribute(string mapTo) {
			this.mapTo = mapTo;
		}
		public static Type AttributeType { get { return typeof(PersistentAttribute); } }
		public string MapTo { get { return mapTo; } }
	}
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Field | AttributeTargets.Property, Inherited = true)]
	public sealed class MapToAttribute : Attribute {
		string mappingName;
		public MapToAttribute(string mappingName) {
			this.mappingName = mappingName;
		}
		public string MappingName { get { return mappingName; } }
	}
	/// <summary>
	/// The criteria text is parsed on the first read of Criteria.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = true)]
	public sealed class PersistentAliasAttribute : Attribute {
		/// <summary>
		/// The expression text is kept as given; it is read back through AliasExpression.
		/// </summary>
		string aliasExpression;
		CriteriaOperator criteria;
		public PersistentAliasAttribute(string aliasExpression) {
			// Parsing is put off, so a malformed expression fails on the first read of Criteria,
			// not when the attribute is built.
			this.aliasExpression = aliasExpression;
		}
		public string AliasExpression { get { return aliasExpression; } }
		public CriteriaOperator Criteria {
			get {
				// The test is for null, so if Parse returns null the cache stays empty and each
				// read parses again.
				if(ReferenceEquals(criteria, null))
					criteria = CriteriaOperator.Parse(aliasExpression);
				return criteria;
			}
		}
	}
	/// <summary>
	/// AllowMultiple = true lets one class or member carry several name/value pairs. Each pair is
	/// its own attribute instance.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Field | AttributeTargets.Property, Inherited = true, AllowMultiple = true)]
	public sealed class CustomAttribute : Attribute {
		string name;
		string value;
		public CustomAttribute(string name, string value) {
			this.name = name;
			this.value = value;
		}
		public string Name { get { return name; } }
		public string Value { get { return value; } }
	}
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Field | AttributeTargets.Property, Inherited = true)]
	public sealed class MemberDesignTimeVisibilityAttribute : Attribute {
		bool isVisible;
		public MemberDesignTimeVisibilityAttribute(bool isVisible) {
			this.isVisible = isVisible;
		}
		public bool IsVisible { get { return isVisible; } }
	}
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = true)]
	public sealed class KeyAttribute : Attribute {
		/// <summary>
		/// autoGenerate defaults to false, so a plain [Key] marks a key without generation.
		/// [Key(true)], as on the example's Oid, sets it.
		/// </summary>
		bool autoGenerate;
		public KeyAttribute() {
		}
		public KeyAttribute(bool autoGenerate) {
			this.autoGenerate = autoGenerate;
		}
		public bool AutoGenerate { get { return autoGenerate; } }
	}
	/// <summary>
	/// Inherited = false keeps a subclass from taking its base class's mapping; each class states
	/// its own.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public sealed class MapInheritanceAttribute : Attribute {
		MapInheritanceType mapType;
		public MapInheritanceAttribute(MapInheritanceType mapType) {
			this.mapType = mapType;
		}
		public MapInheritanceType MapType { get { return mapType; } }
	}
	/// <summary>
	/// Enabled by default, with the lock kept in the field named OptimisticLockField.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true)]
	public sealed class OptimisticLockingAttribute : Attribute {
		/// <summary>
		/// The bool constructor keeps the default field name, and the string constructor keeps
		/// locking enabled.
		/// </summary>
		bool enabled = true;
		string fieldName = "OptimisticLockField";
		public OptimisticLockingAttribute() {
		}
		public OptimisticLockingAttribute(bool enabled) {
			this.enabled = enabled;
		}
		public OptimisticLockingAttribute(string fieldName) {
			this.fieldName = fieldName;
		}
		public bool Enabled { get { return enabled; } }
		public string FieldName { get { return fieldName; } }
	}
	/// <summary>
	/// This attribute and the marker attributes after it carry no data; only their presence on a
	/// class, field or property is readable.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true)]
	public sealed class DeferredDeletionAttribute : Attribute {
	}
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = true)]
	public sealed class DelayedAttribute : Attribute {
	}
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = true)]
	public sealed class ValueConverterAttribute : Attribute {
		ValueConverter converter;
		public ValueConverterAttribute(Type converterType) {
			// The converter is made once per attribute instance through the type's public
			// parameterless constructor. A type without one fails in Activator, and a type that is
			// no ValueConverter fails at the cast.
			this.converter = (ValueConverter)Activator.CreateInstance(converterType);
		}
		public ValueConverter Converter { get { return converter; } }
	}
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = true)]
	public sealed class SizeAttribute : Attribute {
		int size;
		public SizeAttribute(int size) {
			this.size = size;
		}
		public int Size { get { return size; } }
	}
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Field | AttributeTargets.Property, Inherited = true)]
	public sealed class DisplayNameAttribute : Attribute {
		string displayName;
		public DisplayNameAttribute(string displayName) {
			this.displayName = displayName;
		}
		public string DisplayName { get { return displayName; } }
	}
	/// <summary>
	/// Names the association that a reference and a collection, or two collections, share. The
	/// element type of a collection is given here or taken from the collection's type.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = true)]
	public sealed class AssociationAttribute : Attribute {
		string name;
		/// <summary>
		/// Both strings default to empty rather than null, so an association given only a name
		/// reports empty strings for the element type.
		/// </summary>
		string elementTypeName = string.Empty;
		string assemblyName = string.Empty;
		/// <summary>
		/// The parameterless form gives an empty association name.
		/// </summary>
		public AssociationAttribute() : this(string.Empty) {
		}
		public AssociationAttribute(string name) {
			this.name = name;
		}
		/// <summary>
		/// For a type Example.Book in an assembly named Example, this gives AssemblyName "Example"
		/// and ElementTypeName "Example.Book".
		/// </summary>
		public AssociationAttribute(string name, Type elementType) : this(name, elementType.Assembly.GetName().Name, elementType.FullName) {
		}
		/// <summary>
		/// This form names the element type by strings alone, with no Type object needed.
		/// </summary>
		public AssociationAttribute(string name, string assemblyName, string elementTypeName) {
			this.name = name;
			this.assemblyName = assemblyName;
			this.elementTypeName = elementTypeName;
		}
		public string Name { get { return name; } }
		public string ElementTypeName { get { return elementTypeName; } }
		public string AssemblyName { get { return assemblyName; } }
	}
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = true)]
	public sealed class AggregatedAttribute : Attribute {
	}
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = true)]
	public sealed class ExplicitLoadingAttribute : Attribute {
	}
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = true)]
	public sealed class IndexedAttribute : Attribute {
	}
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = true)]
	public sealed class NoForeignKeyAttribute : Attribute {
	}
}
