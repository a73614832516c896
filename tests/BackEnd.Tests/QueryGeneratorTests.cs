/*
 * Drives the insert, update, delete and select generators directly and runs their statements
 * through a SimpleDataLayer over an in-memory DataSet, with no session save or load in between.
 * The session, built on the dictionary alone, only constructs objects; Insert writes the store's
 * identity back into each key so later rows and criteria can use it. FillShop has to run before
 * the select tests, since it creates the tables, including the many-to-many link table, and the
 * rows their expected strings come from.
 */
using System;
using System.Collections;
using System.Data;
using System.Globalization;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Generators;
using DevExpress.Xpo.Metadata;
using DevExpress.Xpo.Metadata.Helpers;
using Xunit;

namespace BackEnd.Tests.QueryGen {
	public class GCustomer : XPBaseObject {
		public GCustomer(Session session) : base(session) { }
		[Key(true)] public int Oid { get; set; }
		public string Name { get; set; }
		public int MinTotal { get; set; }
		/// <summary>
		/// Selects compute this from the alias, e.g. 200 for orders of 50 and 150; the getter's 0
		/// does not enter query results.
		/// </summary>
		[PersistentAlias("Orders.Sum(Total)")]
		public int OrdersTotal { get { return 0; } }
		[Association("GCustomerOrders")]
		public XPCollection<GOrder> Orders { get { return null; } }
		/// <summary>
		/// Many-to-many with GTag.Customers; its link table is the IntermediateClass of the Tags
		/// member.
		/// </summary>
		[Association("GCustomerTags")]
		public XPCollection<GTag> Tags { get { return null; } }
	}
	public class GOrder : XPBaseObject {
		public GOrder(Session session) : base(session) { }
		[Key(true)] public int Oid { get; set; }
		[Association("GCustomerOrders")]
		public GCustomer Customer { get; set; }
		public int Total { get; set; }
	}
	public class GTag : XPBaseObject {
		public GTag(Session session) : base(session) { }
		[Key(true)] public int Oid { get; set; }
		public string Name { get; set; }
		[Association("GCustomerTags")]
		public XPCollection<GCustomer> Customers { get { return null; } }
	}
	public class GPerson : XPBaseObject {
		public GPerson(Session session) : base(session) { }
		[Key(true)] public int Oid { get; set; }
		public string Name { get; set; }
	}
	/// <summary>
	/// A manager's rows span GPerson's table and its own, as the update and delete test shows.
	/// </summary>
	public class GManager : GPerson {
		public GManager(Session session) : base(session) { }
		public int Level { get; set; }
	}

	public class QueryGeneratorTests {
		/// <summary>
		/// Shared by the session and the layer so that class infos and tables agree.
		/// </summary>
		XPDictionary dictionary = new XPDictionary();
		IDataLayer layer;
		Session session;
		GCustomer ann, bob, cid;
		public QueryGeneratorTests() {
			session = new Session(dictionary);
			layer = new SimpleDataLayer(dictionary, new InMemoryDataStore(new DataSet(), AutoCreateOption.DatabaseAndSchema));
		}
		XPClassInfo Info(Type type) {
			return dictionary.GetClassInfo(type);
		}
		/// <summary>
		/// Semicolon-separated names pick the inserted members; the first identity the store
		/// returns becomes the object's key.
		/// </summary>
		void Insert(object obj, string members) {
			ArrayList statements = InsertQueryGenerator.GenerateInsert(dictionary, obj, Members(obj, members));
			ModificationResult result = layer.ModifyData((ModificationStatement[])statements.ToArray(typeof(ModificationStatement)));
			dictionary.GetClassInfo(obj).KeyProperty.SetValue(obj, ((OperandValue)result.Identities[0]).Value);
		}
		MemberInfoCollection Members(object obj, string members) {
			MemberInfoCollection result = new MemberInfoCollection();
			foreach(string name in members.Split(';'))
				result.Add(dictionary.GetClassInfo(obj).GetMember(name));
			return result;
		}
		void Modify(ArrayList statements) {
			layer.ModifyData((ModificationStatement[])statements.ToArray(typeof(ModificationStatement)));
		}
		GCustomer Customer(string name, int minTotal) {
			GCustomer c = new GCustomer(session);
			c.Name = name;
			c.MinTotal = minTotal;
			Insert(c, "Oid;Name;MinTotal");
			return c;
		}
		void Order(GCustomer customer, int total) {
			GOrder o = new GOrder(session);
			o.Customer = customer;
			o.Total = total;
			Insert(o, "Oid;Customer;Total");
		}
		void FillShop() {
			// Creates the customer, order, tag and link tables; the link table's class comes from
			// the Tags member.
			layer.UpdateSchema(false, Info(typeof(GCustomer)), Info(typeof(GOrder)), Info(typeof(GTag)), Info(typeof(GCustomer)).GetMember("Tags").IntermediateClass);
			// MinTotal is 100, 500 and 0; ann's orders total 200 and bob's 300, cid has none, and
			// the order of 10 has no customer.
			ann = Customer("Ann", 100);
			bob = Customer("Bob", 500);
			cid = Customer("Cid", 0);
			Order(ann, 50);
			Order(ann, 150);
			Order(bob, 300);
			Order(null, 10);
		}
		/// <summary>
		/// A null criterion passes through as no filter.
		/// </summary>
		static CriteriaOperator Parse(string criteria) {
			return criteria == null ? null : CriteriaOperator.Parse(criteria);
		}
		static CriteriaOperatorCollection Columns(params string[] columns) {
			CriteriaOperatorCollection result = new CriteriaOperatorCollection();
			foreach(string column in columns)
				result.Add(CriteriaOperator.Parse(column));
			return result;
		}
		static SortingCollection Sorting(string property, SortingDirection direction) {
			SortingCollection result = new SortingCollection();
			result.Add(new SortProperty(property, direction));
			return result;
		}
		/// <summary>
		/// Sorts by one property when sortBy is given; top 0, as Select passes it, returns every
		/// row.
		/// </summary>
		SelectStatement Statement(Type type, string criteria, string[] columns, string sortBy, SortingDirection direction, string[] grouping, string groupCriteria, int top) {
			return ClientSelectSqlGenerator.GenerateSelect(Info(type), Parse(criteria), Columns(columns), sortBy == null ? null : Sorting(sortBy, direction),
				grouping == null ? null : Columns(grouping), Parse(groupCriteria), null, top);
		}
		/// <summary>
		/// Flattens the first result set: null and DBNull print empty, values use the invariant
		/// culture, columns join with commas and rows with semicolons, e.g. Bob,300;Ann,200.
		/// </summary>
		string Run(SelectStatement statement) {
			ArrayList rows = new ArrayList();
			foreach(object[] row in layer.SelectData(statement).ResultSet[0].Rows) {
				string[] values = new string[row.Length];
				for(int i = 0; i < row.Length; i++)
					values[i] = row[i] == null || row[i] is DBNull ? "" : Convert.ToString(row[i], CultureInfo.InvariantCulture);
				rows.Add(string.Join(",", values));
			}
			return string.Join(";", (string[])rows.ToArray(typeof(string)));
		}
		string Select(Type type, string criteria, string columns, string sortBy, SortingDirection direction) {
			return Run(Statement(type, criteria, columns.Split(';'), sortBy, direction, null, null, 0));
		}

		[Fact]
		public void Job11_ClientSelectRunsThroughDataLayerWithPathsAggregatesAliasesSortingGroupingAndTop() {
			FillShop();
			// Totals of 200, 300 and 0 leave ann and bob, each with an order over 100, and the
			// descending name sort puts bob first.
			Assert.Equal("Bob,300;Ann,200", Select(typeof(GCustomer), "[OrdersTotal] >= 200 And [Orders][[Total] > 100].Exists()", "Name;OrdersTotal", "Name", SortingDirection.Descending));
			// Top 1 by total descending: bob's 300.
			Assert.Equal("Bob", Run(Statement(typeof(GCustomer), null, new string[] { "Name" }, "OrdersTotal", SortingDirection.Descending, null, null, 1)));
			Assert.Equal("150;50", Select(typeof(GOrder), "[Customer.Name] = 'Ann'", "Total", "Total", SortingDirection.Descending));
			// The order without a customer stays, whether an aggregate over its customer is a column or the sort key.
			Assert.Equal("10,0,;50,2,200;150,2,200;300,1,300", Select(typeof(GOrder), null, "Total;Customer.Orders.Count();Customer.OrdersTotal", "Total", SortingDirection.Ascending));
			Assert.Equal("10;50;150;300", Select(typeof(GOrder), null, "Total", "Customer.OrdersTotal", SortingDirection.Ascending));
			// Total > 20 drops the order of 10 before grouping; the group criterion keeps sums
			// over 100: ann 200 from 2 orders, bob 300 from 1.
			SelectStatement grouped = Statement(typeof(GOrder), "[Total] > 20", new string[] { "Customer.Name", "Sum(Total)", "Count()" }, "Customer.Name", SortingDirection.Ascending,
				new string[] { "Customer.Name" }, "Sum(Total) > 100", 0);
			Assert.Equal("Ann,200,2;Bob,300,1", Run(grouped));
		}
		[Fact]
		public void JoinsAreReusedOuterForColumnsAndValuesOfObjectsBecomeKeys() {
			FillShop();
			// Customer.Name as both column and sort key still produces one join, left outer, so
			// the order without a customer stays and sorts first with an empty name.
			SelectStatement statement = Statement(typeof(GOrder), null, new string[] { "Customer.Name", "Total" }, "Customer.Name", SortingDirection.Ascending, null, null, 0);
			JoinNode join = Assert.Single(statement.SubNodes);
			Assert.Equal(JoinType.LeftOuter, join.Type);
			Assert.Equal(",10;Ann,50;Ann,150;Bob,300", Run(statement));
			// A path used only in the criterion gets an inner join.
			Assert.Equal(JoinType.Inner, Assert.Single(Statement(typeof(GOrder), "[Customer.Name] = 'Bob'", new string[] { "Total" }, null, 0, null, null, 0).SubNodes).Type);
			// Comparing the reference with an object compares by that object's key.
			SelectStatement byObject = ClientSelectSqlGenerator.GenerateSelect(Info(typeof(GOrder)), new BinaryOperator("Customer", ann), Columns("Total"), Sorting("Total", SortingDirection.Ascending), null, null, null, 0);
			Assert.Equal("50;150", Run(byObject));
			Assert.Equal("300", Select(typeof(GOrder), "[Customer.OrdersTotal] > 250", "Total", null, 0));
			// cid, with no orders, still appears with a count of 0.
			Assert.Equal("Ann,2;Bob,1;Cid,0", Select(typeof(GCustomer), null, "Name;Orders.Count()", "Name", SortingDirection.Ascending));
		}
		[Fact]
		public void AggregatesOverOneToManyWithOuterReferencesAndOverManyToMany() {
			FillShop();
			// ^ refers to the outer customer: ann's 150 meets her MinTotal of 100, bob's 300
			// misses 500, and cid has no orders.
			Assert.Equal("Ann", Select(typeof(GCustomer), "[Orders][[Total] >= ^.MinTotal].Count() > 0", "Name", null, 0));
			GTag vip = new GTag(session);
			vip.Name = "vip";
			Insert(vip, "Oid;Name");
			XPClassInfo link = Info(typeof(GCustomer)).GetMember("Tags").IntermediateClass;
			foreach(GCustomer customer in new GCustomer[] { ann, cid }) {
				// Link rows are written by hand: column Tags holds the tag key and column
				// Customers the customer key, each operand matched with the parameter added after
				// it.
				InsertStatement insert = new InsertStatement(link.Table, null);
				insert.Operands.Add(new QueryOperand(insert.GetColumn("Tags"), null));
				insert.Parameters.Add(new OperandValue(vip.Oid));
				insert.Operands.Add(new QueryOperand(insert.GetColumn("Customers"), null));
				insert.Parameters.Add(new OperandValue(customer.Oid));
				layer.ModifyData(insert);
			}
			Assert.Equal("Ann,1;Cid,1", Select(typeof(GCustomer), "[Tags][[Name] = 'vip'].Exists()", "Name;Tags.Count()", "Name", SortingDirection.Ascending));
			// bob has no tags, so Max over them is null and prints empty.
			Assert.Equal("Ann,vip;Bob,;Cid,vip", Select(typeof(GCustomer), null, "Name;Tags.Max(Name)", "Name", SortingDirection.Ascending));
		}
		[Fact]
		public void UpdateAndDeleteChangeTheRightRowsOfBothTablesOfAHierarchy() {
			XPClassInfo person = Info(typeof(GPerson));
			XPClassInfo manager = Info(typeof(GManager));
			layer.UpdateSchema(false, person, manager);
			GPerson pat = new GPerson(session);
			pat.Name = "Pat";
			Insert(pat, "Oid;Name");
			GManager max = new GManager(session);
			max.Name = "Max";
			max.Level = 1;
			Insert(max, "Oid;Name;Level");
			GManager meg = new GManager(session);
			meg.Name = "Meg";
			meg.Level = 2;
			Insert(meg, "Oid;Name;Level");
			max.Name = "Maxi";
			max.Level = 5;
			// Name sits in GPerson's table and Level in GManager's, so the update yields one
			// statement per table.
			ArrayList updates = UpdateQueryGenerator.GenerateUpdate(dictionary, max, Members(max, "Oid;Name;Level"), null, null);
			Assert.Equal(2, updates.Count);
			Modify(updates);
			Assert.Equal("Maxi,5;Meg,2", Select(typeof(GManager), null, "Name;Level", "Name", SortingDirection.Ascending));
			Assert.Equal("Maxi;Meg;Pat", Select(typeof(GPerson), null, "Name", "Name", SortingDirection.Ascending));
			// The Name condition lives in the person table, which the manager delete reaches
			// through its single sub node.
			ArrayList deletes = DeleteQueryGenerator.GenerateDelete(manager, CriteriaOperator.Parse("[Name] = 'Meg'"));
			Assert.Equal(manager.TableName, ((DeleteStatement)deletes[0]).TableName);
			Assert.Equal(person.TableName, Assert.Single(((DeleteStatement)deletes[0]).SubNodes).TableName);
			Modify(deletes);
			Modify(DeleteQueryGenerator.GenerateDelete(dictionary, max));
			// Both deletions removed manager and person rows alike, leaving only the plain person.
			Assert.Equal("", Select(typeof(GManager), null, "Name", null, 0));
			Assert.Equal("Pat", Select(typeof(GPerson), null, "Name", null, 0));
		}
	}
}
