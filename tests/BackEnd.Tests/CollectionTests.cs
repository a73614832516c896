/*
 * Exercises persistent collections against an in-memory data layer that each test gets fresh,
 * because xUnit creates a new class instance per test and the layer is built in a field
 * initializer. Objects are saved through one Session and then read through new Sessions, so
 * assertions see stored rows rather than cached objects. The tests cover loading by criteria and
 * sort with key lookup, two-way upkeep of one-to-many and many-to-many links, transaction-aware
 * filtering inside a UnitOfWork, filtered copies, in-memory resorting and data-binding members,
 * and the errors for mixing sessions or removing null.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using BackEnd.Tests.Shop;
using DevExpress.Data.Filtering;
using DevExpress.Data.Filtering.Exceptions;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Exceptions;
using DevExpress.Xpo.Metadata;
using Xunit;

namespace BackEnd.Tests {
	public class CollectionTests {
		/// <summary>
		/// With AutoCreateOption.DatabaseAndSchema, tables appear in the empty DataSet the first
		/// time a class is used, so no test sets up a schema.
		/// </summary>
		readonly IDataLayer layer = new SimpleDataLayer(new XPDictionary(), new InMemoryDataStore(new DataSet(), AutoCreateOption.DatabaseAndSchema));
		/// <summary>
		/// Saves at once, so a plain Session makes the customer visible to other sessions on the
		/// layer; with a UnitOfWork the save stays pending, which Job09 depends on.
		/// </summary>
		Customer NewCustomer(Session session, string name, string city) {
			Customer customer = new Customer(session);
			customer.Name = name;
			customer.City = city;
			customer.Save();
			return customer;
		}
		/// <summary>
		/// Joins names in enumeration order with commas and no spaces, so one string assertion
		/// checks both membership and order; an item that is not a Customer throws on the cast.
		/// </summary>
		static string Names(IEnumerable customers) {
			ArrayList names = new ArrayList();
			foreach(Customer customer in customers)
				names.Add(customer.Name);
			return string.Join(",", (string[])names.ToArray(typeof(string)));
		}
		[Fact]
		public void Job04_CollectionLoadsObjectsByCriteriaInOrderAndLooksUpByKey() {
			Session session = new Session(layer);
			NewCustomer(session, "Cid", "Rome");
			Customer ann = NewCustomer(session, "Ann", "Rome");
			Customer bob = NewCustomer(session, "Bob", "Oslo");
			// A second session has nothing cached, so the collection must query the store.
			Session second = new Session(layer);
			// The City criteria keeps Cid and Ann; sorting by Name puts Ann first even though Cid
			// was saved first.
			XPCollection<Customer> romans = new XPCollection<Customer>(second, new BinaryOperator("City", "Rome"), new SortProperty("Name", SortingDirection.Ascending));
			// Construction alone does not query; the load happens on the first enumeration inside
			// Names.
			Assert.False(romans.IsLoaded);
			Assert.Equal("Ann,Cid", Names(romans));
			// Lookup searches by key: Ann's Oid finds the copy loaded in the second session, while
			// Bob lives in Oslo, is outside the criteria, and so gives null.
			Assert.Equal("Ann", romans.Lookup(ann.Oid).Name);
			Assert.Null(romans.Lookup(bob.Oid));
			// With false as the second argument the collection is not filled from the store: it
			// starts empty although three customers exist, and it holds only what Add puts in.
			XPCollection<Customer> loose = new XPCollection<Customer>(second, false);
			Assert.Empty(loose);
			loose.Add(romans[0]);
			Assert.Single(loose);
		}
		[Fact]
		public void Job07_AssociationCollectionsKeepReferencesAndLinksInStep() {
			Session session = new Session(layer);
			Customer customer = new Customer(session);
			Order order = new Order(session);
			// Adding on the one side sets the reference on the many side, with no explicit
			// assignment.
			customer.Orders.Add(order);
			Assert.Same(customer, order.Customer);
			Assert.Single(customer.Orders);
			customer.Save();
			// The order was never saved on its own; the reload shows that saving the customer
			// stored the order too.
			Customer loaded = (Customer)new Session(layer).GetObjectByKey(session.GetClassInfo<Customer>(), customer.Oid);
			Assert.Equal(order.Oid, loaded.Orders[0].Oid);
			Order other = new Order(session);
			// Setting the reference from the order side puts the order into the customer's Orders
			// as well, giving a count of 2.
			other.Customer = customer;
			Assert.Equal(2, customer.Orders.Count);
			// Remove returns true for an item that is present and clears that item's back
			// reference.
			Assert.True(customer.Orders.Remove(order));
			Assert.Null(order.Customer);
			customer.Save();
			// Deleting the other order takes it out of the live collection too; the reload
			// confirms the store links no orders to this customer.
			other.Delete();
			Assert.Empty(customer.Orders);
			Assert.Empty(((Customer)new Session(layer).GetObjectByKey(session.GetClassInfo<Customer>(), customer.Oid)).Orders);

			Author author = new Author(session);
			Book first = new Book(session);
			Book second = new Book(session);
			// For the many-to-many pair, adding from either end updates the other end, so both
			// books list the author and author.Books holds 2 before any save.
			author.Books.Add(first);
			second.Authors.Add(author);
			Assert.Same(author, first.Authors[0]);
			Assert.Equal(2, author.Books.Count);
			author.Save();
			Session reading = new Session(layer);
			Author reloaded = (Author)reading.GetObjectByKey(reading.GetClassInfo<Author>(), author.Oid);
			Assert.Equal(2, reloaded.Books.Count);
			// Removing from one end clears the matching entry at the other end in memory, before
			// any save.
			author.Books.Remove(first);
			Assert.Empty(first.Authors);
			author.Save();
			reading = new Session(layer);
			Book reloadedFirst = (Book)reading.GetObjectByKey(reading.GetClassInfo<Book>(), first.Oid);
			Book reloadedSecond = (Book)reading.GetObjectByKey(reading.GetClassInfo<Book>(), second.Oid);
			Assert.Empty(reloadedFirst.Authors);
			Assert.Equal(author.Oid, reloadedSecond.Authors[0].Oid);
			// Read through a fresh session, the author of the second book has one book left, so
			// the link to the first book was deleted from storage and not only from memory.
			Assert.Single(reloadedSecond.Authors[0].Books);
			second.Delete();
			Assert.Empty(author.Books);
			Assert.Empty(((Author)new Session(layer).GetObjectByKey(session.GetClassInfo<Author>(), author.Oid)).Books);

			Reader reader = new Reader(session);
			Article knots = new Article(session);
			Article fire = new Article(session);
			reader.Articles.Add(knots);
			reader.Articles.Add(fire);
			reader.Save();
			// Deleting a linked article after the save takes it out of reader.Articles, both in
			// memory and in a fresh session, leaving fire as the first and only item.
			knots.Delete();
			Assert.Same(fire, reader.Articles[0]);
			Assert.Single(reader.Articles);
			Assert.Equal(fire.Oid, ((Article)Assert.Single(((Reader)new Session(layer).GetObjectByKey(session.GetClassInfo<Reader>(), reader.Oid)).Articles)).Oid);
		}
		[Fact]
		public void Job09_InTransactionCollectionSeesPendingSavesAndNotPendingDeletes() {
			Session session = new Session(layer);
			Customer ann = NewCustomer(session, "Ann", "Rome");
			Customer bob = NewCustomer(session, "Bob", "Rome");
			// The unit of work holds Eve's insert and Bob's delete as pending changes and is never
			// committed here.
			UnitOfWork uow = new UnitOfWork(layer);
			NewCustomer(uow, "Eve", "Rome");
			((Customer)uow.GetObjectByKey(uow.GetClassInfo<Customer>(), bob.Oid)).Delete();
			CriteriaOperator romans = new BinaryOperator("City", "Rome");
			// InTransaction merges pending changes with stored rows, so Eve is included and the
			// pending-deleted Bob is not.
			XPCollection<Customer> inTransaction = new XPCollection<Customer>(PersistentCriteriaEvaluationBehavior.InTransaction, uow, romans);
			inTransaction.Sorting = new SortingCollection(null, new SortProperty("Name", SortingDirection.Ascending));
			Assert.Equal("Ann,Eve", Names(inTransaction));
			// BeforeTransaction ignores pending changes and sees only the committed Ann and Bob.
			Assert.Equal("Ann,Bob", Names(new XPCollection<Customer>(PersistentCriteriaEvaluationBehavior.BeforeTransaction, uow, romans)));
			Order annOrder = new Order(session);
			annOrder.Customer = ann;
			annOrder.Save();
			new Order(session) { Total = 2 }.Save();
			// A path through a class with pending saves in a negated In list is left to the in-memory check.
			Assert.Equal(2, Assert.Single(new XPCollection<Order>(PersistentCriteriaEvaluationBehavior.InTransaction, uow, CriteriaOperator.Parse("Not ('Ann' In ('Bob', [Customer.Name]))"))).Total);
		}
		[Fact]
		public void Job12_FilteredCopyHoldsTheMatchingObjectsOfTheOriginal() {
			Session session = new Session(layer);
			NewCustomer(session, "Ann", "Rome");
			NewCustomer(session, "Bob", "Oslo");
			// Cid's city differs from 'Rome' only in case.
			NewCustomer(session, "Cid", "rome");
			XPCollection<Customer> all = new XPCollection<Customer>(session);
			// A filtered copy of the loaded collection compares strings ignoring case by default,
			// so 'rome' also matches.
			Assert.Equal("Ann,Cid", Names(new XPCollection<Customer>(all, CriteriaOperator.Parse("City = 'Rome'"))));
			// True as the third argument makes the comparison case-sensitive, which drops Cid.
			Assert.Equal("Ann", Names(new XPCollection<Customer>(all, CriteriaOperator.Parse("City = 'Rome'"), true)));
		}
		[Fact]
		public void Job14_SortingAfterLoadingReordersInMemoryAndBindingFollowsBehavior() {
			Session session = new Session(layer);
			NewCustomer(session, "Bob", "Oslo");
			NewCustomer(session, "Ann", "Rome");
			NewCustomer(session, "Cid", "Oslo");
			XPCollection<Customer> customers = new XPCollection<Customer>(session);
			// Reading Count loads the collection before the handler is attached, so the sort below
			// is the only change recorded.
			Assert.Equal(3, customers.Count);
			ArrayList changes = new ArrayList();
			customers.ListChanged += delegate(object sender, ListChangedEventArgs e) { changes.Add(e.ListChangedType); };
			// Sorting by City descending and then Name gives Rome's Ann, then Oslo's Bob and Cid;
			// reordering items that are already loaded raises one Reset.
			customers.Sorting = new SortingCollection(null, new SortProperty("City", SortingDirection.Descending), new SortProperty("Name", SortingDirection.Ascending));
			Assert.Equal("Ann,Bob,Cid", Names(customers));
			Assert.Equal(new object[] { ListChangedType.Reset }, changes.ToArray());
			IBindingList binding = customers;
			// ApplySort through IBindingList replaces the sorting with Name descending.
			binding.ApplySort(((ITypedList)customers).GetItemProperties(null)["Name"], ListSortDirection.Descending);
			Assert.Equal("Cid,Bob,Ann", Names(customers));
			// Find returns the index in the current order, and Bob sits at 1 in Cid,Bob,Ann.
			Assert.Equal(1, binding.Find(((ITypedList)customers).GetItemProperties(null)["Name"], "Bob"));
			// An unknown property in the sorting throws at assignment.
			Assert.Throws<InvalidPropertyPathException>(delegate() { customers.Sorting = new SortingCollection(null, new SortProperty("Colour", SortingDirection.Ascending)); });
			customers.Clear();
			// Clear deletes nothing from the store: the next enumeration again yields all three
			// customers in the Name-descending order.
			Assert.Equal("Cid,Bob,Ann", Names(customers));
			ITypedList typed = customers;
			// Passing the Orders descriptor as a list accessor gives the properties of Order
			// items, so Total is present as decimal and Customer's Name is absent.
			PropertyDescriptorCollection orderProperties = typed.GetItemProperties(new PropertyDescriptor[] { typed.GetItemProperties(null)["Orders"] });
			Assert.Equal(typeof(decimal), orderProperties["Total"].PropertyType);
			Assert.Null(orderProperties["Name"]);
			Assert.Equal(typeof(Order).FullName, typed.GetListName(new PropertyDescriptor[] { typed.GetItemProperties(null)["Orders"] }));
			Assert.True(binding.AllowNew && binding.AllowRemove);
			// BindingBehavior limits the IBindingList flags: AllowNew alone keeps adding and turns
			// off removal.
			customers.BindingBehavior = CollectionBindingBehavior.AllowNew;
			Assert.True(binding.AllowNew);
			Assert.False(binding.AllowRemove);
			// AddNew appends a new Customer after the three loaded ones, at index 3, and ItemAdded
			// is the last change raised.
			Customer added = (Customer)binding.AddNew();
			Assert.Same(added, customers[3]);
			Assert.Equal(ListChangedType.ItemAdded, changes[changes.Count - 1]);
		}
		[Fact]
		public void AddingAnObjectOfAnotherSessionOrRemovingNullFails() {
			Session session = new Session(layer);
			Customer customer = NewCustomer(session, "Ann", "Rome");
			// An order created in a different session cannot join this customer's collection.
			Assert.Throws<SessionMixingException>(delegate() { customer.Orders.Add(new Order(new Session(layer))); });
			Assert.Throws<ArgumentNullException>(delegate() { customer.Orders.Remove(null); });
		}
	}
}
