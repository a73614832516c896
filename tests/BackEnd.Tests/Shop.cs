/*
 * Maps a small shop model to XPO. Customers own orders through a one-to-many association, and
 * authors and books share a many-to-many one. Each collection is created from the session on first
 * read and kept in a field, so later reads return the same instance.
 */
using System;
using DevExpress.Xpo;

namespace BackEnd.Tests.Shop {
	public enum Rating { Low, High }
	public class Customer : XPBaseObject {
		public Customer(Session session) : base(session) { }
		[Key(true)]
		public int Oid { get; set; }
		[Size(40)]
		public string Name { get; set; }
		public string City { get; set; }
		public Rating Rating { get; set; }
		/// <summary>
		/// The alias lets queries filter and sort on Title in the database, and the getter builds
		/// the same text in memory. For example, Name "Ann" and City "Rome" give "Ann of Rome".
		/// </summary>
		[PersistentAlias("Name + ' of ' + City")]
		public string Title { get { return Name + " of " + City; } }
		[NonPersistent]
		public string Nick { get; set; }
		XPCollection<Order> orders;
		[Association("Customer-Orders")]
		public XPCollection<Order> Orders {
			get {
				if(orders == null)
					orders = new XPCollection<Order>(Session, this, ClassInfo.GetMember("Orders"));
				return orders;
			}
		}
	}
	public class Order : XPBaseObject {
		public Order(Session session) : base(session) { }
		[Key(true)]
		public int Oid { get; set; }
		public decimal Total { get; set; }
		Customer customer;
		[Association("Customer-Orders")]
		public Customer Customer {
			get { return customer; }
			// Passing the old value to OnChanged lets XPO move this order from the old customer's
			// Orders collection to the new one's.
			set { Customer old = customer; customer = value; OnChanged("Customer", old, value); }
		}
	}
	public class Author : XPBaseObject {
		public Author(Session session) : base(session) { }
		[Key(true)]
		public int Oid { get; set; }
		public string Name { get; set; }
		XPCollection<Book> books;
		[Association("Authors-Books")]
		public XPCollection<Book> Books {
			get {
				if(books == null)
					books = new XPCollection<Book>(Session, this, ClassInfo.GetMember("Books"));
				return books;
			}
		}
	}
	public class Book : XPBaseObject {
		public Book(Session session) : base(session) { }
		[Key(true)]
		public int Oid { get; set; }
		public string Title { get; set; }
		XPCollection<Author> authors;
		[Association("Authors-Books")]
		public XPCollection<Author> Authors {
			get {
				if(authors == null)
					authors = new XPCollection<Author>(Session, this, ClassInfo.GetMember("Authors"));
				return authors;
			}
		}
	}
}
