/*
 * Exercises sessions end to end over one in-memory DataSet per test: saving in reference order and
 * loading back, queries, deletion, class hierarchies, transactions and units of work, optimistic
 * locking, converted members, classes described in XML, the design-time DefaultSession and error
 * paths. Results are read through a second session on the same layer, so they come from the store
 * and not from the first session's object cache; where a test builds a new dictionary and layer
 * over the DataSet, it sees only what was written. NewCustomer leaves its object unsaved, so it
 * reaches the store through a reference or an explicit save.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Xml;
using BackEnd.Tests.Shop;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.DB.Exceptions;
using DevExpress.Xpo.Exceptions;
using DevExpress.Xpo.Helpers;
using DevExpress.Xpo.Metadata;
using Xunit;

namespace BackEnd.Tests {
	public class SessionTests {
		readonly DataSet data = new DataSet();
		readonly IDataLayer layer;
		public SessionTests() {
			layer = new SimpleDataLayer(new XPDictionary(), new InMemoryDataStore(data, AutoCreateOption.DatabaseAndSchema));
		}
		Customer NewCustomer(Session session, string name, string city) {
			Customer customer = new Customer(session);
			customer.Name = name;
			customer.City = city;
			return customer;
		}
		/// <summary>
		/// Each item must be a Customer or a Person; anything else fails the cast.
		/// </summary>
		static ArrayList Names(ICollection objects) {
			ArrayList names = new ArrayList();
			foreach(object o in objects)
				names.Add(o is Customer ? ((Customer)o).Name : ((Person)o).Name);
			return names;
		}
		[Fact]
		public void Job03_NewAndChangedObjectsAreSavedInReferenceOrderAndLoadBack() {
			Session session = new Session(layer);
			Product product = new Product(session);
			product.Name = "Lamp";
			product.Supplier = NewCustomer(session, "Ann", "Oslo");
			product.Warehouse = new Address(session);
			product.Warehouse.Street = "Dock 1";
			product.Manual = "Plug it in";
			// Saving the product saves the new supplier and warehouse first, so the supplier gets
			// its int key and the product its Guid key.
			product.Save();
			Assert.NotEqual(Guid.Empty, product.Oid);
			Assert.NotEqual(0, product.Supplier.Oid);
			Assert.False(session.IsNewObject(product.Supplier));
			product.Name = "Big lamp";
			product.Warehouse.Street = "Dock 2";
			// A second save writes both the changed product and the changed warehouse.
			product.Save();
			Session second = new Session(layer);
			Product loaded = (Product)second.GetObjectByKey(second.GetClassInfo<Product>(), product.Oid);
			Assert.Equal("Big lamp", loaded.Name);
			Assert.Equal("Ann", loaded.Supplier.Name);
			Assert.Equal("Dock 2", loaded.Warehouse.Street);
			XPMemberInfo manual = loaded.ClassInfo.GetMember("Manual");
			// Manual is delayed: its value is fetched only when first read.
			Assert.False(XPDelayedProperty.GetDelayedPropertyContainer(loaded, manual).IsLoaded);
			Assert.Equal("Plug it in", loaded.Manual);
			Assert.Same(loaded, second.GetObjectByKey(second.GetClassInfo<Product>(), product.Oid));
			// An object loaded again after its first copy was collected is told of in its changes too.
			object oid = SaveAndForget(second);
			GC.Collect();
			GC.WaitForPendingFinalizers();
			Order reloaded = (Order)second.GetObjectByKey(second.GetClassInfo<Order>(), oid);
			reloaded.Customer = loaded.Supplier;
			// The internal change list holds the reloaded object once its reference changes.
			Assert.True(second.Cache.loadedObjects.objectChanges.Contains(reloaded));
		}
		/// <summary>
		/// NoInlining keeps the order inside this method's own frame, so no reference to it
		/// survives in the test method and the collection can reclaim it.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		static object SaveAndForget(Session session) {
			Order order = new Order(session);
			order.Save();
			return order.Oid;
		}
		[Fact]
		public void Job04_ObjectsAreFoundByCriteriaOverReferencePathsAliasesSortingAndTop() {
			Session session = new Session(layer);
			foreach(string[] c in new string[][] { new string[] { "Cid", "Rome" }, new string[] { "Ann", "Oslo" }, new string[] { "Bob", "Oslo" } }) {
				Order order = new Order(session);
				// Total is the first letter of the name minus 'A', giving 2, 0 and 1.
				order.Total = c[0][0] - 'A';
				order.Customer = NewCustomer(session, c[0], c[1]);
				order.Save();
			}
			Session second = new Session(layer);
			ICollection oslo = second.GetObjects(second.GetClassInfo<Customer>(), CriteriaOperator.Parse("City = 'Oslo'"), new SortProperty[] { new SortProperty("Name", SortingDirection.Descending) }, 0);
			Assert.Equal(new ArrayList { "Bob", "Ann" }, Names(oslo));
			Assert.Single(second.GetObjects(second.GetClassInfo<Customer>(), null, new SortProperty[] { new SortProperty("Name", SortingDirection.Ascending) }, 1));
			Order rome = (Order)second.FindObject(typeof(Order), CriteriaOperator.Parse("Customer.City = 'Rome'"));
			Assert.Equal("Cid", rome.Customer.Name);
			// Title is aliased, and the query is evaluated through the alias.
			Assert.Equal("Bob", ((Customer)second.FindObject(typeof(Customer), CriteriaOperator.Parse("Title = 'Bob of Oslo'"))).Name);
			Assert.Null(second.FindObject(typeof(Customer), CriteriaOperator.Parse("Name = 'Dan'")));
			// Only the orders with totals 1 and 2 meet Total >= 1.
			Assert.Equal(new ArrayList { "Bob", "Cid" }, Names(second.GetObjects(second.GetClassInfo<Customer>(), CriteriaOperator.Parse("[Orders][Total >= 1].Exists()"), new SortProperty[] { new SortProperty("Name", SortingDirection.Ascending) }, 0)));
			// A non-persistent member in a negated In list is left to the check on the loaded objects.
			Assert.Equal(new ArrayList { "Bob", "Cid" }, Names(second.GetObjects(second.GetClassInfo<Customer>(), CriteriaOperator.Parse("Not ([Name] In ('Ann', [Nick]))"), new SortProperty[] { new SortProperty("Name", SortingDirection.Ascending) }, 0)));
		}
		[Fact]
		public void Job05_DeletedObjectIsGoneAndReferencesToItAreCleared() {
			Session session = new Session(layer);
			Order order = new Order(session);
			order.Customer = NewCustomer(session, "Ann", "Oslo");
			order.Save();
			Customer customer = order.Customer;
			customer.Delete();
			// Deleting the customer clears the reference held by the order in the same session.
			Assert.Null(order.Customer);
			Session second = new Session(layer);
			Assert.Empty(second.GetObjects(second.GetClassInfo<Customer>(), null, null, 0));
			Assert.Null(((Order)second.FindObject(typeof(Order), null)).Customer);
			// The deleted customer reports as new again.
			Assert.True(session.IsNewObject(customer));
			Product product = new Product(second);
			product.Supplier = NewCustomer(second, "Bob", "Rome");
			product.Save();
			// A session with its own dictionary, which never loaded the product, deletes the
			// supplier, and the stored Supplier column still becomes DBNull.
			Session fresh = new Session(new SimpleDataLayer(new XPDictionary(), new InMemoryDataStore(data, AutoCreateOption.DatabaseAndSchema)));
			((Customer)fresh.FindObject(typeof(Customer), null)).Delete();
			Assert.Equal(DBNull.Value, data.Tables[second.GetClassInfo<Product>().TableName].Rows[0]["Supplier"]);
		}
		[Fact]
		public void Job08_SubclassesInOwnAndParentTablesLoadBackAsTheirOwnClasses() {
			Session session = new Session(layer);
			Person person = new Person(session);
			person.Name = "Pat";
			person.Save();
			Employee employee = new Employee(session);
			employee.Name = "Eve";
			employee.Salary = 10;
			Manager manager = new Manager(session);
			manager.Name = "Max";
			manager.Reports = 3;
			session.Save(new object[] { employee, manager });
			Func<Session> fresh = () => new Session(new SimpleDataLayer(new XPDictionary(), new InMemoryDataStore(data, AutoCreateOption.DatabaseAndSchema)));
			Session second = fresh();
			// A base-class query returns each row as its own class: an Employee with its Salary, a
			// Manager with its Reports, and a plain Person.
			ArrayList people = new ArrayList(second.GetObjects(second.GetClassInfo<Person>(), null, new SortProperty[] { new SortProperty("Name", SortingDirection.Ascending) }, 0));
			Assert.Equal(new ArrayList { "Eve", "Max", "Pat" }, Names(people));
			Assert.Equal(10, ((Employee)people[0]).Salary);
			Assert.Equal(3, Assert.IsType<Manager>(people[1]).Reports);
			Assert.IsType<Person>(people[2]);
			// The Employee query returns two, so the Manager row counts as an Employee.
			Assert.Equal(2, second.GetObjects(second.GetClassInfo<Employee>(), null, null, 0).Count);
			Assert.Equal(new ArrayList { "Max" }, Names(second.GetObjects(second.GetClassInfo<Manager>(), null, null, 0)));
			// Looking up the employee's key as a Manager yields null rather than an object of the
			// wrong class.
			Assert.Null(second.GetObjectByKey(second.GetClassInfo<Manager>(), employee.Oid));
			new Person(fresh()).Save();
			Assert.Single(session.GetObjects(session.GetClassInfo<Person>(), CriteriaOperator.Parse("ObjectType Is Null"), null, 0));
		}
		[Fact]
		public void Job09_RollbackLeavesStoreAndSessionAsBeforeAndUnitOfWorkWaitsForCommit() {
			Session session = new Session(layer);
			Customer customer = NewCustomer(session, "Ann", "Oslo");
			session.BeginTransaction();
			session.Save(customer);
			Assert.True(session.InTransaction);
			// The rollback undoes the save made inside the transaction: the customer is new again
			// and the store holds none.
			session.RollbackTransaction();
			Assert.True(session.IsNewObject(customer));
			Assert.Empty(new Session(layer).GetObjects(session.GetClassInfo<Customer>(), null, null, 0));
			UnitOfWork unitOfWork = new UnitOfWork(layer);
			// The unit of work holds its save back until CommitChanges, after which a fresh
			// session finds one customer.
			NewCustomer(unitOfWork, "Bob", "Rome").Save();
			Assert.Empty(new Session(layer).GetObjects(session.GetClassInfo<Customer>(), null, null, 0));
			unitOfWork.CommitChanges();
			Assert.Single(new Session(layer).GetObjects(session.GetClassInfo<Customer>(), null, null, 0));
			// No transaction is open after the rollback, so committing is out of sequence.
			Assert.Throws<TransactionSequenceException>(() => session.CommitTransaction());
		}
		[Fact]
		public void Job10_StaleUpdateFailsWithLockingException() {
			Session first = new Session(layer);
			Account account = new Account(first);
			account.Save();
			Session second = new Session(layer);
			// Two sessions hold the same account; the second saves first, which makes the first
			// session's copy stale.
			Account copy = (Account)second.GetObjectByKey(second.GetClassInfo<Account>(), account.Oid);
			copy.Balance = 5;
			copy.Save();
			account.Balance = 7;
			Assert.Throws<LockingException>(() => account.Save());
			// The failing save leaves no transaction open and the stored balance at 5.
			Assert.False(first.InTransaction);
			Session third = new Session(layer);
			Assert.Equal(5, ((Account)third.GetObjectByKey(third.GetClassInfo<Account>(), account.Oid)).Balance);
			Account other = new Account(first);
			other.Save();
			// Inside a transaction the stale account fails only at commit, and disposing the
			// session leaves no pending deletion of other in its cache.
			first.BeginTransaction();
			other.Delete();
			account.Save();
			Assert.Throws<LockingException>(() => first.CommitTransaction());
			first.Dispose();
			Assert.Empty(first.Cache.deletedObjects);
		}
		[Fact]
		public void Job15_ConvertedMembersRoundTripAndValuesComparedWithThemAreConverted() {
			Session session = new Session(layer);
			Customer customer = NewCustomer(session, "Ann", "Oslo");
			customer.Rating = Rating.High;
			Product product = new Product(session);
			product.Grade = Rating.High;
			product.Weight = 2;
			product.Added = new DateTime(2020, 5, 1, 12, 0, 0, DateTimeKind.Local);
			Bitmap picture = new Bitmap(3, 2);
			picture.SetPixel(1, 1, Color.Red);
			product.Picture = picture;
			session.Save(new object[] { customer, product });
			// Rating.High is stored as 1, and Added is stored in UTC.
			Assert.Equal(1, data.Tables[session.GetClassInfo<Customer>().TableName].Rows[0]["Rating"]);
			Assert.Equal(product.Added.ToUniversalTime(), data.Tables[session.GetClassInfo<Product>().TableName].Rows[0]["Added"]);
			Session second = new Session(layer);
			Assert.Equal(Rating.High, ((Customer)second.FindObject(typeof(Customer), null)).Rating);
			Product loaded = (Product)second.FindObject(typeof(Product), new BinaryOperator("Weight", 2));
			// Added loads back equal to the local value, and the bitmap keeps its size and its red
			// pixel.
			Assert.Equal(product.Added, loaded.Added);
			Assert.Equal(new Size(3, 2), loaded.Picture.Size);
			Assert.Equal(Color.Red.ToArgb(), ((Bitmap)loaded.Picture).GetPixel(1, 1).ToArgb());
			Assert.Equal(Rating.High, loaded.Grade);
			// Values in In and Between criteria against Weight are converted the way the member
			// is, so both queries find the loaded product.
			Assert.Same(loaded, second.FindObject(typeof(Product), new InOperator("Weight", new object[] { 5, 2 })));
			Assert.Same(loaded, second.FindObject(typeof(Product), CriteriaOperator.Parse("Weight Between (1, 3)")));
			loaded.Grade = null;
			loaded.Save();
			Assert.Null(((Product)new Session(layer).FindObject(typeof(Product), null)).Grade);
		}
		[Fact]
		public void Job02_DynamicClassObjectsAreSavedAndLoaded() {
			XmlDocument document = new XmlDocument();
			document.LoadXml("<class type='Pet'><member name='Name' type='System.String'/></class>");
			// Registered in the layer's own dictionary, so the layer and every session on it know
			// the class.
			XPDataObjectClassInfo pet = new XPDataObjectClassInfo(layer.Dictionary, document.DocumentElement);
			XPMemberInfo name = new XPDataObjectMemberInfo(pet, document.DocumentElement.FirstChild);
			Session session = new Session(layer);
			XPDataObject rex = (XPDataObject)pet.CreateNewObject(session);
			name.SetValue(rex, "Rex");
			rex.Save();
			Session second = new Session(layer);
			XPDataObject loaded = (XPDataObject)new ArrayList(second.GetObjects(pet, null, null, 0))[0];
			Assert.Equal("Rex", name.GetValue(loaded));
			Assert.Equal(rex.Oid, loaded.Oid);
			// Three classes: Star with a Name, Planet whose Sun member refers to Star, and Dwarf
			// deriving from Planet with Moons; m holds the first member of each class, and its
			// Owner is that class.
			document.LoadXml("<c><class type='Star'><member name='Name' type='System.String'/></class><class type='Planet'><member name='Sun' type='Star'/></class><class type='Dwarf' basetype='Planet'><member name='Moons' type='System.Int32'/></class></c>");
			XPMemberInfo[] m = new XPMemberInfo[3];
			for(int i = 0; i < 3; i++) {
				XmlNode node = document.DocumentElement.ChildNodes[i];
				m[i] = new XPDataObjectMemberInfo(new XPDataObjectClassInfo(layer.Dictionary, node), node.FirstChild);
			}
			XPDataObject sol = (XPDataObject)m[0].Owner.CreateNewObject(session);
			XPDataObject earth = (XPDataObject)m[1].Owner.CreateNewObject(session);
			XPDataObject ceres = (XPDataObject)m[2].Owner.CreateNewObject(session);
			m[0].SetValue(sol, "Sol");
			m[1].SetValue(earth, sol);
			m[1].SetValue(ceres, sol);
			m[2].SetValue(ceres, 2);
			// sol is never saved directly; the planets' Sun references carry it to the store.
			earth.Save();
			ceres.Save();
			Session third = new Session(layer);
			// The Planet query also returns the Dwarf, loaded as its own class; sorting by Oid
			// puts earth first.
			ArrayList planets = new ArrayList(third.GetObjects(m[1].Owner, CriteriaOperator.Parse("Sun.Name = 'Sol'"), new SortProperty[] { new SortProperty("Oid", SortingDirection.Ascending) }, 0));
			Assert.Same(m[2].Owner, ((XPDataObject)planets[1]).ClassInfo);
			Assert.Equal(2, m[2].GetValue(planets[1]));
			// Both planets resolve to one shared Star instance within the third session.
			Assert.Same(m[1].GetValue(planets[0]), m[1].GetValue(planets[1]));
			Assert.Equal("Sol", m[0].GetValue(m[1].GetValue(planets[0])));
			Assert.Empty(third.GetObjects(m[1].Owner, CriteriaOperator.Parse("Sun.Name = 'Vega'"), null, 0));
		}
		/// <summary>
		/// A minimal design-time site: it reports design mode, serves itself as the type discovery
		/// service only while Types is set, and returns Types whatever the arguments.
		/// </summary>
		class Site : ISite, ITypeDiscoveryService {
			public Type[] Types;
			public IComponent Component { get { return null; } }
			public IContainer Container { get { return null; } }
			public bool DesignMode { get { return true; } }
			public string Name { get; set; }
			public object GetService(Type serviceType) { return serviceType == typeof(ITypeDiscoveryService) && Types != null ? this : null; }
			public ICollection GetTypes(Type baseType, bool excludeGlobalTypes) { return Types; }
		}
		[Fact]
		public void Job17_DesignTimeDefaultSessionBuildsItsDictionaryOnceFromItsSite() {
			Assert.Empty(new DefaultSession(null).Dictionary.Classes);
			ArrayList types = new ArrayList();
			// Only persistent types from the site's list become classes; string is skipped.
			foreach(XPClassInfo classInfo in new DefaultSession(new Site() { Types = new Type[] { typeof(Customer), typeof(string) } }).Dictionary.Classes)
				types.Add(classInfo.ClassType);
			Assert.True(types.Contains(typeof(Customer)) && !types.Contains(typeof(string)));
			// A site without Types offers no discovery service, so the dictionary is empty; it is
			// built once and reused, and a later class lookup adds to that same dictionary.
			DefaultSession session = new DefaultSession(new Site());
			Assert.Empty(session.Dictionary.Classes);
			Assert.Same(session.Dictionary, session.Dictionary);
			Assert.Same(session.Dictionary, session.GetClassInfo<Customer>().Dictionary);
		}
		[Fact]
		public void SessionErrorPaths() {
			Session session = new Session(layer);
			Product product = new Product(session);
			product.Supplier = NewCustomer(new Session(layer), "Ann", "Oslo");
			// The supplier belongs to another session, so saving fails with
			// SessionMixingException.
			Assert.Throws<SessionMixingException>(() => product.Save());
			Tag first = new Tag(session);
			first.Code = "a";
			first.Save();
			Tag second = new Tag(session);
			second.Code = "a";
			// Code acts as the key here, so a second tag with the same code clashes with the
			// first.
			Assert.Throws<DifferentObjectsWithSameKeyException>(() => second.Save());
			Assert.Throws<TypeNotFoundException>(() => session.TypesManager.GetObjectType(999));
		}
	}
}
