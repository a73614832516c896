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
		[PersistentAlias("Name + ' of ' + City")]
		public string Title { get { return Name + " of " + City; } }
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
			set { Customer old = customer; customer = value; OnChanged("Customer", old, value); }
		}
	}
}
