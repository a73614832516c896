/*
 * Stores a type's or member's attributes in two dictionaries, one keyed by name and one by
 * attribute type, and answers lookups and removals from them. AddAttribute alone fills them,
 * keeping at most one persistence attribute and replacing same-named entries. Each add drops the
 * cached persistence flag, so IsPersistent recomputes CanPersist on its next read.
 */
using System;
using System.Collections.Specialized;
using DevExpress.Xpo.Exceptions;
namespace DevExpress.Xpo.Metadata{
	public abstract class XPTypeInfo
	{
		/// <summary>
		/// Both dictionaries are created together on the first add and stay null until then;
		/// CustomAttribute entries go only into attributes, keyed by their own Name.
		/// </summary>
		ListDictionary attributes, typedAttributes;
		public bool HasAttribute(Type attributeType) {
			return typedAttributes != null && typedAttributes.Contains(attributeType);
		}
		public bool HasAttribute(string name) {
			return attributes != null && attributes.Contains(name);
		}
		static string GetAttributeName(Attribute attribute) {
			if(attribute.GetType() != typeof(CustomAttribute))
				return attribute.GetType().Name;
			return ((CustomAttribute)attribute).Name;
		}
		/// <summary>
		/// Returns null while no attribute has ever been added, but throws once the dictionaries
		/// exist and the name is absent.
		/// </summary>
		public Attribute GetAttributeInfo(string name) {
			if(attributes == null)
				return null;
			Attribute result = attributes[name] as Attribute;
			if (result == null)
				throw new RequiredAttributeMissingException(ToString(), name);
			return result;
		}
		public Attribute FindAttributeInfo(Type attributeType) {
			if(typedAttributes != null) 
				return typedAttributes[attributeType] as Attribute;
			return null;
		}
		public void RemoveAttribute(Type attributeType) {
			if(typedAttributes != null) {
				typedAttributes.Remove(attributeType);
				attributes.Remove(attributeType.Name);
			}
		}
		public Attribute GetAttributeInfo(Type attributeType) {
			Attribute result = FindAttributeInfo(attributeType);
			if(result == null)
				throw new RequiredAttributeMissingException(ToString(), attributeType.Name);
			return result;
		}
		/// <summary>
		/// A MapTo is stored as a PersistentAttribute with its mapping name, and adding any of
		/// Persistent, NonPersistent or PersistentAlias first removes all three; for example, MapTo
		/// after NonPersistent leaves only a PersistentAttribute.
		/// </summary>
		public void AddAttribute(Attribute attribute) {
			MapToAttribute map = attribute as MapToAttribute;
			if(map != null) {
				attribute = new PersistentAttribute(map.MappingName);
			}
			if(attribute is PersistentAttribute || attribute is NonPersistentAttribute || attribute is PersistentAliasAttribute) {
				RemoveAttribute(typeof(PersistentAttribute));
				RemoveAttribute(typeof(NonPersistentAttribute));
				RemoveAttribute(typeof(PersistentAliasAttribute));
			}
			string attributeName = GetAttributeName(attribute);
			if(attributes == null) {
				attributes = new ListDictionary();
				typedAttributes = new ListDictionary();
			}
			Attribute existing = (Attribute)attributes[attributeName];
			// An attribute with the same name replaces the old entry; only names not yet present
			// are interned.
			if(null != existing) {
				attributes.Remove(attributeName);
				typedAttributes.Remove(attribute.GetType());
			} else {
				attributeName = string.Intern(attributeName);
			}
			attributes.Add(attributeName, attribute);
			if(attribute.GetType() != typeof(CustomAttribute)) {
				typedAttributes.Add(attribute.GetType(), attribute);
			}
			DropCache();
		}
		internal void DoDrop() {
			DropCache();
		}
		public Attribute[] Attributes { get {
			if(attributes == null)
				return new Attribute[0];
			Attribute[] r = new Attribute[attributes.Values.Count];
			attributes.Values.CopyTo(r, 0);
			return r;
		}}
		protected abstract bool CanPersist{ get; }
		bool isPersistent;
		bool isPersistentCached;
		protected virtual void DropCache() {
			isPersistentCached = false;
		}
		/// <summary>
		/// Computed from CanPersist on first read and reused until DropCache clears the flag.
		/// </summary>
		public bool IsPersistent { get {
			if(!isPersistentCached) {
				isPersistent = CanPersist;
				isPersistentCached = true;
			}
			return isPersistent;
		}}
		public bool IsVisibleInDesignTime {
			get {
				MemberDesignTimeVisibilityAttribute attribute = FindAttributeInfo(typeof(MemberDesignTimeVisibilityAttribute)) as MemberDesignTimeVisibilityAttribute;
				// Without the attribute, the item counts as visible.
				if(attribute == null)
					return true;
				return attribute.IsVisible;
			}
		}
	}
}
