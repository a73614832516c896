/*
 * Declares more XPO classes that use specific mapping features: value converters, a delayed
 * property, an aggregated reference, inheritance mapped to the parent table, optimistic locking, a
 * key set by the caller, deferred deletion and a many-to-many pair between articles and readers.
 */
using System;
using System.Drawing;
using DevExpress.Xpo;
using DevExpress.Xpo.Metadata;

namespace BackEnd.Tests.Shop {
	public class Address : XPBaseObject {
		public Address(Session session) : base(session) { }
		[Key(true)] public int Oid { get; set; }
		public string Street { get; set; }
	}
	public class Product : XPBaseObject {
		public Product(Session session) : base(session) { }
		[Key(true)] public Guid Oid { get; set; }
		public string Name { get; set; }
		public Customer Supplier { get; set; }
		[Aggregated] public Address Warehouse { get; set; }
		[ValueConverter(typeof(UtcDateTimeConverter))] public DateTime Added { get; set; }
		[ValueConverter(typeof(ImageValueConverter))] public Image Picture { get; set; }
		public Rating? Grade { get; set; }
		[ValueConverter(typeof(GramsConverter))] public int Weight { get; set; }
		/// <summary>
		/// Manual is fetched only when it is first read, not with the rest of the row. Get and set
		/// go through the delayed-property helpers so XPO can track that load.
		/// </summary>
		[Delayed]
		public string Manual {
			get { return (string)GetDelayedPropertyValue("Manual"); }
			set { SetDelayedPropertyValue("Manual", value); }
		}
	}
	/// <summary>
	/// Stores whole numbers scaled by 1000 and converts back with integer division. For example, 3
	/// is stored as 3000, and a stored 3500 reads back as 3.
	/// </summary>
	public class GramsConverter : ValueConverter {
		public override Type StorageType { get { return typeof(int); } }
		public override object ConvertToStorageType(object value) { return (int)value * 1000; }
		public override object ConvertFromStorageType(object value) { return (int)value / 1000; }
	}
	public class Person : XPBaseObject {
		public Person(Session session) : base(session) { }
		[Key(true)] public int Oid { get; set; }
		public string Name { get; set; }
	}
	public class Employee : Person {
		public Employee(Session session) : base(session) { }
		public decimal Salary { get; set; }
	}
	/// <summary>
	/// The Reports column for Manager is kept in the table of its parent class instead of a table
	/// of its own.
	/// </summary>
	[MapInheritance(MapInheritanceType.ParentTable)]
	public class Manager : Employee {
		public Manager(Session session) : base(session) { }
		public int Reports { get; set; }
	}
	/// <summary>
	/// XPO adds a version field to Account and rejects a save if another session changed the row
	/// after this one loaded it.
	/// </summary>
	[OptimisticLocking]
	public class Account : XPBaseObject {
		public Account(Session session) : base(session) { }
		[Key(true)] public int Oid { get; set; }
		public decimal Balance { get; set; }
	}
	public class Tag : XPBaseObject {
		public Tag(Session session) : base(session) { }
		/// <summary>
		/// Without true the key is not generated, so each Tag needs its Code set before it is
		/// saved.
		/// </summary>
		[Key] public string Code { get; set; }
	}
	/// <summary>
	/// Deleting an Article marks its row as deleted instead of removing it from the table.
	/// </summary>
	[DeferredDeletion]
	public class Article : XPBaseObject {
		public Article(Session session) : base(session) { }
		[Key(true)] public int Oid { get; set; }
		public string Title { get; set; }
		public Article Previous { get; set; }
		XPCollection<Reader> readers;
		[Association("Articles-Readers")]
		public XPCollection<Reader> Readers {
			get {
				if(readers == null)
					readers = new XPCollection<Reader>(Session, this, ClassInfo.GetMember("Readers"));
				return readers;
			}
		}
	}
	public class Reader : XPBaseObject {
		public Reader(Session session) : base(session) { }
		[Key(true)] public int Oid { get; set; }
		XPCollection<Article> articles;
		[Association("Articles-Readers")]
		public XPCollection<Article> Articles {
			get {
				if(articles == null)
					articles = new XPCollection<Article>(Session, this, ClassInfo.GetMember("Articles"));
				return articles;
			}
		}
	}
	public class Feature : Article {
		public Feature(Session session) : base(session) { }
		public string Topic { get; set; }
	}
	public class Comment : XPBaseObject {
		public Comment(Session session) : base(session) { }
		[Key(true)] public int Oid { get; set; }
		public Article Article { get; set; }
	}
}
