/*
 * Checks what the metadata dictionary derives from persistent classes: tables, keys, member lists,
 * associations, aliases, sizes, storage types, foreign keys, runtime-added members and classes
 * described in XML. Each nested class is malformed in one way and feeds the error test, which
 * shows that a fault surfaces only when the faulty piece of metadata is read. Every test builds
 * its own XPDictionary, so class infos registered by one test never reach another.
 */
using System;
using System.Collections;
using System.Xml;
using BackEnd.Tests.Shop;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Exceptions;
using DevExpress.Xpo.Metadata;
using DevExpress.Xpo.Metadata.Helpers;
using Xunit;

namespace BackEnd.Tests {
	public class MetadataTests {
		/// <summary>
		/// Lacks a Key member; GetClassInfo still succeeds, and only reading KeyProperty throws.
		/// </summary>
		public class NoKey : XPBaseObject {
			public NoKey(Session session) : base(session) { }
			public string Name { get; set; }
		}
		/// <summary>
		/// Two Key members make GetClassInfo itself throw, and a second lookup of the same type
		/// fails the same way.
		/// </summary>
		public class TwoKeys : XPBaseObject {
			public TwoKeys(Session session) : base(session) { }
			[Key] public int A { get; set; }
			[Key] public int B { get; set; }
		}
		/// <summary>
		/// Being non-persistent, it makes GetRefTypes on RefToPlain fail, with
		/// NonPersistentReferenceFoundException as the inner exception.
		/// </summary>
		[NonPersistent]
		public class Plain : XPBaseObject {
			public Plain(Session session) : base(session) { }
		}
		public class RefToPlain : XPBaseObject {
			public RefToPlain(Session session) : base(session) { }
			[Key(true)] public int Oid { get; set; }
			public Plain Plain { get; set; }
		}
		/// <summary>
		/// No member of Order carries the association name Nobody, so resolving the other end of
		/// Orders throws PropertyMissingException.
		/// </summary>
		public class Lonely : XPBaseObject {
			public Lonely(Session session) : base(session) { }
			[Key(true)] public int Oid { get; set; }
			[Association("Nobody")] public XPCollection<Order> Orders { get { return null; } }
		}
		/// <summary>
		/// A plain class with fields and no Session constructor still maps, to table Gadgets with
		/// Name in column Title, but CreateNewObject cannot build it.
		/// </summary>
		[Persistent("Gadgets")]
		public class NoSessionCtor {
			[Key(true)] public int Oid;
			[Persistent("Title"), Size(10)] public string Name;
		}
		/// <summary>
		/// Sorts names with the default comparer so expected arrays can be written alphabetically,
		/// whatever order the dictionary yields members in.
		/// </summary>
		static string[] Names(IEnumerable members) {
			ArrayList names = new ArrayList();
			foreach(XPMemberInfo member in members)
				names.Add(member.Name);
			names.Sort();
			return (string[])names.ToArray(typeof(string));
		}
		[Fact]
		public void Job01_ClassInfosFromTypesDescribeTablesKeysMembersAndCustomMembers() {
			XPDictionary dictionary = new XPDictionary();
			XPClassInfo order = dictionary.GetClassInfo(typeof(Order));
			XPClassInfo customer = dictionary.GetClassInfo(typeof(Customer));
			// Lookup by assembly name and full type name returns the same instance as lookup by
			// Type.
			Assert.Same(customer, dictionary.GetClassInfo(typeof(Customer).Assembly.GetName().Name, typeof(Customer).FullName));
			Assert.Equal(typeof(Customer).FullName, customer.TableName);
			Assert.Equal("Oid", customer.KeyProperty.Name);
			// The key Oid is included, while the Orders collection and the aliased Title member
			// are not.
			Assert.Equal(new string[] { "City", "Name", "Oid", "Rating" }, Names(customer.PersistentProperties));
			Assert.Equal(new string[] { "Orders" }, Names(customer.CollectionProperties));
			Assert.Equal(new string[] { "Customer" }, Names(order.ObjectProperties));
			// Each end of the customer–order association resolves to the other.
			Assert.Same(order.GetMember("Customer"), customer.GetMember("Orders").GetAssociatedProperty());
			Assert.Same(customer.GetMember("Orders"), order.GetMember("Customer").GetAssociatedCollectionProperty());
			Assert.True(customer.GetMember("Title").IsAliased);
			Assert.Equal(40, customer.GetMember("Name").MappingFieldSize);
			Assert.Equal(typeof(int), customer.GetMember("Rating").StorageType);
			// A dotted path resolves across the reference and prints back unchanged.
			Assert.Equal("Customer.Name", new MemberInfoCollection(order, "Customer.Name").ToString());
			DBTable table = order.Table;
			Assert.Equal(new string[] { "Oid" }, new ArrayList(table.PrimaryKey.Columns).ToArray(typeof(string)));
			Assert.True(table.GetColumn("Oid").IsIdentity);
			// The reference column takes the type of the customer's key, and the first foreign key
			// points at the customer table.
			Assert.Equal(typeof(int), table.GetColumn("Customer").ColumnType);
			Assert.Equal(customer.TableName, ((DBForeignKey)table.ForeignKeys[0]).PrimaryKeyTable);
			XPClassInfo gadget = dictionary.GetClassInfo(typeof(NoSessionCtor));
			Assert.Equal("Gadgets", gadget.TableName);
			Assert.Equal("Title", gadget.GetMember("Name").MappingField);
			Session session = new Session(dictionary);
			Customer c = new Customer(session);
			// A member added at runtime holds values per object, is persistent, and adds a column
			// to the customer table.
			XPCustomMemberInfo note = customer.CreateMember("Note", typeof(string));
			note.SetValue(c, "VIP");
			Assert.Equal("VIP", note.GetValue(c));
			Assert.True(note.IsPersistent);
			Assert.NotNull(customer.Table.GetColumn("Note"));
			Assert.Throws<ArgumentException>(() => customer.CreateMember("Best", order));
		}
		[Fact]
		public void Job01_MetadataErrorsAreThrownWhereTheMetadataIsRead() {
			XPDictionary dictionary = new XPDictionary();
			Assert.Throws<KeyPropertyAbsentException>(() => dictionary.GetClassInfo(typeof(NoKey)).KeyProperty);
			Assert.Throws<DuplicateKeyPropertyException>(() => dictionary.GetClassInfo(typeof(TwoKeys)));
			Assert.Throws<DuplicateKeyPropertyException>(() => dictionary.GetClassInfo(typeof(TwoKeys)));
			UnableToFillRefTypeException refError = Assert.Throws<UnableToFillRefTypeException>(() => dictionary.GetClassInfo(typeof(RefToPlain)).GetRefTypes());
			Assert.IsType<NonPersistentReferenceFoundException>(refError.InnerException);
			Assert.Throws<PropertyMissingException>(() => dictionary.GetClassInfo(typeof(Lonely)).GetMember("Orders").GetAssociatedProperty());
			Assert.Throws<CannotResolveClassInfoException>(() => dictionary.GetClassInfo("NoSuchAssembly", "NoSuchType"));
			Assert.Throws<SessionCtorAbsentException>(() => dictionary.GetClassInfo(typeof(NoSessionCtor)).CreateNewObject(new Session(dictionary)));
		}
		[Fact]
		public void Job02_DynamicClassFromXmlHasItsMembersAndKey() {
			XmlDocument document = new XmlDocument();
			document.LoadXml("<class type='Pet'><member name='Name' type='System.String'/><member name='Age' type='System.Int32'/></class>");
			XPDictionary dictionary = new XPDictionary();
			XPDataObjectClassInfo pet = new XPDataObjectClassInfo(dictionary, document.DocumentElement);
			// Constructing each member info from a child node attaches it to the class, so the
			// loop keeps no results.
			foreach(XmlNode node in document.DocumentElement.ChildNodes)
				new XPDataObjectMemberInfo(pet, node);
			Assert.Same(pet, dictionary.GetClassInfo(XPDataObjectClassInfo.DataObjectsAssembly, "Pet"));
			Assert.Equal("Pet", pet.TableName);
			// No key was declared in the XML, yet an Oid key is present and listed among the
			// persistent properties.
			Assert.Equal("Oid", pet.KeyProperty.Name);
			Assert.Equal(new string[] { "Age", "Name", "Oid" }, Names(pet.PersistentProperties));
			Assert.Equal(typeof(int), pet.GetMember("Age").MemberType);
		}
	}
}
