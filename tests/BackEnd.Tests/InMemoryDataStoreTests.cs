/*
 * Drives InMemoryDataStore and OfflineDataStore directly with hand-built statements over two
 * tables, Shop.Customer and Shop.Order, where Order.Customer refers to Customer.Oid. Helpers build
 * columns with aliases, customer joins and modification statements; Fill inserts three customers
 * and six orders in one batch, linking them through identity tags. The tests cover joins,
 * correlated and nested subqueries, grouping, sorting and top, offline merging, identity
 * resolution within a batch, rollback on a row-count mismatch, schema creation rules, and a data
 * layer's SchemaInit and ClearDatabase.
 */
using System;
using System.Collections;
using System.Data;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.DB.Exceptions;
using DevExpress.Xpo.DB.Helpers;
using DevExpress.Xpo.Metadata;
using Xunit;

namespace BackEnd.Tests {
	public class InMemoryDataStoreTests {
		static readonly DBTable Customer = Table("Shop.Customer", "Name", typeof(string));
		static readonly DBTable Order = Table("Shop.Order", "Amount", typeof(long), "Customer", typeof(int));
		/// <summary>
		/// Columns come as alternating name and type; every table gets an Oid primary key, and a
		/// table with a Customer column also gets a foreign key to Shop.Customer's Oid.
		/// </summary>
		static DBTable Table(string name, params object[] columns) {
			DBTable table = new DBTable(name);
			table.AddColumn(new DBColumn("Oid", true, true, typeof(int), 0));
			for(int i = 0; i < columns.Length; i += 2)
				table.AddColumn(new DBColumn((string)columns[i], false, false, (Type)columns[i + 1], 0));
			table.PrimaryKey = new DBPrimaryKey();
			table.PrimaryKey.Columns.Add("Oid");
			if(table.GetColumn("Customer") != null)
				table.ForeignKeys.Add(new DBForeignKey("Customer", "Shop.Customer", "Oid"));
			return table;
		}
		/// <summary>
		/// Only the name and alias identify the column, since its type is object; modification
		/// statements pass a null alias.
		/// </summary>
		static QueryOperand Col(string alias, string column) {
			return new QueryOperand(new DBColumn(column, false, false, typeof(object), 0), alias);
		}
		/// <summary>
		/// A right operand that is already a CriteriaOperator is used as is, and anything else,
		/// null included, is wrapped in an OperandValue.
		/// </summary>
		static BinaryOperator Op(CriteriaOperator left, BinaryOperatorType type, object right) {
			return new BinaryOperator(left, right as CriteriaOperator ?? new OperandValue(right), type);
		}
		/// <summary>
		/// Joins Customer under the parent by matching alias.Oid to referencingAlias.Customer; a
		/// SelectStatement can be the parent, since the tests pass one.
		/// </summary>
		static JoinNode JoinCustomer(JoinNode parent, string alias, JoinType type, string referencingAlias) {
			JoinNode node = new JoinNode(Customer, alias, type);
			node.Condition = Op(Col(alias, "Oid"), BinaryOperatorType.Equal, Col(referencingAlias, "Customer"));
			parent.SubNodes.Add(node);
			return node;
		}
		static SelectStatement Orders(string alias, CriteriaOperator condition) {
			SelectStatement orders = new SelectStatement(Order, alias);
			orders.Condition = condition;
			return orders;
		}
		/// <summary>
		/// RecordsAffected is the row count the store checks against (see the LockingException
		/// test). A value that is already an OperandValue, such as an IdentityValue, is kept so
		/// that it can name an earlier insert's key.
		/// </summary>
		static T Statement<T>(T statement, CriteriaOperator condition, int recordsAffected, params object[] columnsAndValues) where T : ModificationStatement {
			statement.Condition = condition;
			statement.RecordsAffected = recordsAffected;
			for(int i = 0; i < columnsAndValues.Length; i += 2) {
				statement.Operands.Add(Col(null, (string)columnsAndValues[i]));
				statement.Parameters.Add(columnsAndValues[i + 1] as OperandValue ?? new OperandValue(columnsAndValues[i + 1]));
			}
			return statement;
		}
		/// <summary>
		/// The identity number tags this insert's generated key, so later statements in the same
		/// batch can refer to it with new IdentityValue(identity).
		/// </summary>
		static InsertStatement Insert(DBTable table, int identity, params object[] columnsAndValues) {
			InsertStatement insert = Statement(new InsertStatement(table, null), null, 0, columnsAndValues);
			insert.IdentityParameter = new IdentityValue(identity);
			insert.IdentityColumn = "Oid";
			return insert;
		}
		static InMemoryDataStore CreateStore(DataSet data) {
			InMemoryDataStore store = new InMemoryDataStore(data, AutoCreateOption.DatabaseAndSchema);
			// Order comes first: its relations are made when Customer comes in the next call.
			store.UpdateSchema(false, Order);
			store.UpdateSchema(false, Customer);
			return store;
		}
		/// <summary>
		/// Tags 0 to 2 are customers A, B and C; orders 10 and 20 belong to A, 5 to B, 7 and 8 to
		/// C, and 12 has no customer.
		/// </summary>
		static ModificationResult Fill(InMemoryDataStore store) {
			return store.ModifyData(Insert(Customer, 0, "Name", "A"), Insert(Customer, 1, "Name", "B"), Insert(Customer, 2, "Name", "C"),
				Insert(Order, 3, "Customer", new IdentityValue(0), "Amount", 10), Insert(Order, 4, "Customer", new IdentityValue(0), "Amount", 20),
				Insert(Order, 5, "Customer", new IdentityValue(1), "Amount", 5), Insert(Order, 6, "Customer", new IdentityValue(2), "Amount", 7),
				Insert(Order, 7, "Customer", new IdentityValue(2), "Amount", 8), Insert(Order, 8, "Customer", null, "Amount", 12));
		}
		static SelectStatement OrdersWithCustomer(JoinType type) {
			SelectStatement select = new SelectStatement(Order, "N0");
			JoinCustomer(select, "N1", type, "N0");
			return select;
		}
		[Fact]
		public void Job11_JoinSubQueryGroupingSortingAndTopGiveTheRightRows() {
			InMemoryDataStore store = CreateStore(new DataSet());
			Fill(store);
			SelectStatement grouped = OrdersWithCustomer(JoinType.Inner);
			// With no subquery node the container aggregates over the current group: A 30, B 5, C
			// 15.
			QuerySubQueryContainer sum = new QuerySubQueryContainer(null, Col("N0", "Amount"), Aggregate.Sum);
			grouped.Operands.AddRange(new CriteriaOperator[] { Col("N1", "Name"), sum });
			grouped.GroupProperties.Add(Col("N1", "Name"));
			grouped.GroupCondition = Op(sum, BinaryOperatorType.Greater, 5);
			grouped.SortProperties.Add(new SortingColumn(sum, SortingDirection.Ascending));
			// Top applies after the ascending sort; only C (15) and A (30) remain, so it cuts
			// nothing.
			grouped.TopSelectedRecords = 2;
			SelectStatement customers = new SelectStatement(Customer, "N0");
			// The subquery takes the outer customer's orders above 6: A gives 10 + 20 = 30, C
			// gives 7 + 8 = 15, and B's only order is 5, so its sum is null rather than 0.
			SelectStatement orders = Orders("N1", CriteriaOperator.And(Op(Col("N1", "Customer"), BinaryOperatorType.Equal, Col("N0", "Oid")), Op(Col("N1", "Amount"), BinaryOperatorType.Greater, 6)));
			customers.Operands.AddRange(new CriteriaOperator[] { Col("N0", "Name"), new QuerySubQueryContainer(orders, Col("N1", "Amount"), Aggregate.Sum) });
			customers.SortProperties.Add(new SortingColumn(Col("N0", "Name"), SortingDirection.Descending));
			// Both statements run in one call and each gets its own result set, in order.
			SelectedData result = store.SelectData(grouped, customers);
			// The order without a customer (12) is dropped by the inner join; B (5) by the group condition.
			Assert.Equal(new object[][] { new object[] { "C", 15L }, new object[] { "A", 30L } }, result.ResultSet[0].Rows);
			// Sorted by name descending; the sums are long because Amount is a long column.
			Assert.Equal(new object[][] { new object[] { "C", 15L }, new object[] { "B", null }, new object[] { "A", 30L } }, result.ResultSet[1].Rows);
		}
		[Fact]
		public void Select_LeftOuterJoinKeepsRowsAndNestedOrComputedSubQueriesEvaluate() {
			InMemoryDataStore store = CreateStore(new DataSet());
			Fill(store);
			// A left outer join keeps the order with no customer and gives it a null name; sorting
			// by amount (5, 7, 8, 10, 12, 20) yields B, C, C, A, null, A.
			SelectStatement orders = OrdersWithCustomer(JoinType.LeftOuter);
			orders.Operands.Add(Col("N1", "Name"));
			orders.SortProperties.Add(new SortingColumn(Col("N0", "Amount"), SortingDirection.Ascending));
			Assert.Equal(new object[][] { new object[] { "B" }, new object[] { "C" }, new object[] { "C" }, new object[] { "A" }, new object[] { null }, new object[] { "A" } },
				store.SelectData(orders).ResultSet[0].Rows);
			// Per customer: the count of its orders for which it has a bigger order, and twice the sum of its orders.
			SelectStatement customers = new SelectStatement(Customer, "N0");
			SelectStatement bigger = Orders("N2", CriteriaOperator.And(Op(Col("N2", "Customer"), BinaryOperatorType.Equal, Col("N3", "Oid")),
				Op(Col("N2", "Amount"), BinaryOperatorType.Greater, Col("N1", "Amount"))));
			SelectStatement ownOrders = Orders("N1", CriteriaOperator.And(Op(Col("N1", "Customer"), BinaryOperatorType.Equal, Col("N0", "Oid")),
				new QuerySubQueryContainer(bigger, null, Aggregate.Exists)));
			// bigger refers both to N3, the customer joined onto each own order, and to N1 from
			// the enclosing subquery, so aliases resolve across two levels of nesting.
			JoinCustomer(ownOrders, "N3", JoinType.Inner, "N1");
			SelectStatement allOrders = Orders("N4", Op(Col("N4", "Customer"), BinaryOperatorType.Equal, Col("N0", "Oid")));
			customers.Operands.AddRange(new CriteriaOperator[] { new QuerySubQueryContainer(ownOrders, null, Aggregate.Count),
				new QuerySubQueryContainer(allOrders, Op(Col("N4", "Amount"), BinaryOperatorType.Multiply, 2), Aggregate.Sum) });
			customers.SortProperties.Add(new SortingColumn(Col("N0", "Name"), SortingDirection.Ascending));
			// A: 10 has the bigger 20, giving count 1 and sum 60; B: 5 alone, giving 0 and 10; C:
			// 7 has the bigger 8, giving 1 and 30.
			Assert.Equal(new object[][] { new object[] { 1, 60L }, new object[] { 0, 10L }, new object[] { 1, 30L } }, store.SelectData(customers).ResultSet[0].Rows);
		}
		[Fact]
		public void Job13_OfflineDataStoreMergesCommittedInsertsUpdatesAndDeletesIntoItsDataSet() {
			DataSet offline = new DataSet();
			// An InMemoryDataStore creates the schema in the DataSet, and the offline store then
			// works on that same DataSet.
			CreateStore(offline);
			OfflineDataStore store = new OfflineDataStore(offline);
			store.ModifyData(Insert(Customer, 0, "Name", "A"), Insert(Order, 1, "Customer", new IdentityValue(0), "Amount", 3));
			DataRow customer = offline.Tables["Shop.Customer"].Rows[0];
			Assert.Equal("A", customer["Name"]);
			// The order's Customer holds the key generated for the customer, resolved from
			// IdentityValue(0).
			Assert.Equal(customer["Oid"], offline.Tables["Shop.Order"].Rows[0]["Customer"]);
			// A batch that touches an unknown table throws, and the customer insert earlier in
			// that batch is not kept.
			Assert.Throws<SchemaCorrectionNeededException>(() => store.ModifyData(Insert(Customer, 0, "Name", "B"), Insert(Table("Shop.Other"), 1)));
			Assert.Single(offline.Tables["Shop.Customer"].Rows);
			// Each table has one row, so an update or delete with no condition matches the
			// expected single record.
			store.ModifyData(Statement(new UpdateStatement(Customer, null), null, 1, "Name", "Z"));
			store.ModifyData(Statement(new DeleteStatement(Order, null), null, 1));
			// An empty batch is accepted and leaves the data unchanged.
			store.ModifyData();
			Assert.Equal("Z", Assert.Single(offline.Tables["Shop.Customer"].Select())["Name"]);
			// DataTable.Select() returns only current rows, so a row marked deleted does not count
			// here.
			Assert.Empty(offline.Tables["Shop.Order"].Select());
		}
		[Fact]
		public void ModifyData_IdentitiesComeBackAndResolveLaterInTheBatch() {
			InMemoryDataStore store = CreateStore(new DataSet());
			ModificationResult filled = Fill(store);
			// One identity per insert, in insert order; keys are numbered per table, so the second
			// customer is 2 and the sixth order is 6.
			Assert.Equal(9, filled.Identities.Length);
			Assert.Equal(2, ((OperandValue)filled.Identities[1]).Value);
			Assert.Equal(6, ((OperandValue)filled.Identities[8]).Value);
			// Within the batch, IdentityValue(0) names the new customer D: the update renames it
			// to E, and the order with no customer (12) gets it as its Customer.
			ModificationResult result = store.ModifyData(Insert(Customer, 0, "Name", "D"),
				Statement(new UpdateStatement(Customer, null), Op(Col(null, "Oid"), BinaryOperatorType.Equal, new IdentityValue(0)), 1, "Name", "E"),
				Statement(new UpdateStatement(Order, null), new NullOperator(Col(null, "Customer")), 1, "Customer", new IdentityValue(0)),
				Statement(new UpdateStatement(Order, null), null, 5));
			// Only the insert reports an identity, and the fourth customer gets 4.
			Assert.Equal(4, ((OperandValue)Assert.Single(result.Identities)).Value);
			SelectStatement orders = OrdersWithCustomer(JoinType.Inner);
			orders.Condition = Op(Col("N1", "Name"), BinaryOperatorType.Equal, "E");
			orders.Operands.Add(Col("N0", "Amount"));
			// The only order joined to E is the one that had no customer.
			Assert.Equal(12L, Assert.Single(store.SelectData(orders).ResultSet[0].Rows)[0]);
		}
		[Fact]
		public void ModifyData_CountMismatchThrowsLockingAndRejectsTheBatch() {
			DataSet data = new DataSet();
			InMemoryDataStore store = CreateStore(data);
			Fill(store);
			// The delete finds its single order of 5, but five orders exceed 6 (7, 8, 10, 12, 20)
			// against the expected 2.
			Assert.Throws<LockingException>(() => store.ModifyData(Insert(Customer, 0, "Name", "X"),
				Statement(new DeleteStatement(Order, null), Op(Col(null, "Amount"), BinaryOperatorType.Equal, 5), 1),
				Statement(new UpdateStatement(Order, null), Op(Col(null, "Amount"), BinaryOperatorType.Greater, 6), 2, "Amount", 1)));
			// The whole batch is rolled back: there are no pending changes, no new customer, and
			// every amount is as Fill left it.
			Assert.False(data.HasChanges());
			Assert.Equal(3, data.Tables["Shop.Customer"].Rows.Count);
			Assert.Equal(new object[] { 10L, 20L, 5L, 7L, 8L, 12L }, Array.ConvertAll(data.Tables["Shop.Order"].Select(), row => row["Amount"]));
		}
		[Fact]
		public void UpdateSchema_CreatesNothingWhenNotAllowedOrTheFirstTableIsMissing() {
			DataSet data = new DataSet();
			// AutoCreateOption.None refuses to create a missing table and names the table in the
			// exception.
			Exception e = Assert.Throws<SchemaCorrectionNeededException>(() => new InMemoryDataStore(data, AutoCreateOption.None).UpdateSchema(false, Customer));
			Assert.Contains("Shop.Customer", e.Message);
			// With true as the first argument, a missing first table gives FirstTableNotExists and
			// no table is created.
			Assert.Equal(UpdateSchemaResult.FirstTableNotExists, new InMemoryDataStore(data, AutoCreateOption.DatabaseAndSchema).UpdateSchema(true, Customer, Order));
			Assert.Empty(data.Tables);
		}
		[Fact]
		public void DataLayer_SchemaInitOncePerCreatedTableAndClearDatabaseEmptiesThem() {
			DataSet data = new DataSet();
			XPDictionary dictionary = new XPDictionary();
			SimpleDataLayer layer = new SimpleDataLayer(dictionary, new InMemoryDataStore(data, AutoCreateOption.DatabaseAndSchema));
			ArrayList inits = new ArrayList();
			layer.SchemaInit += delegate(object sender, SchemaInitEventArgs e) { inits.Add(e.Table.ClassType); };
			XPClassInfo order = dictionary.GetClassInfo(typeof(Shop.Order));
			// The first-table check creates nothing and raises no SchemaInit, as the later event
			// list shows.
			Assert.Equal(UpdateSchemaResult.FirstTableNotExists, layer.UpdateSchema(true, order));
			Assert.Empty(data.Tables);
			layer.UpdateSchema(false, order);
			// Order already exists, so this call raises SchemaInit only for Customer: one event
			// per newly created table.
			layer.UpdateSchema(false, dictionary.GetClassInfo(typeof(Shop.Customer)), order);
			Assert.Equal(new object[] { typeof(Shop.Order), typeof(Shop.Customer) }, inits.ToArray());
			Assert.Equal(2, data.Relations.Count);
			// These inserts give both tables rows before ClearDatabase.
			layer.ModifyData(new InsertStatement(order.Table, null), new InsertStatement(dictionary.GetClassInfo(typeof(Shop.Customer)).Table, null));
			layer.ClearDatabase();
			// The tables remain after ClearDatabase; only their rows are gone.
			foreach(DataTable table in data.Tables)
				Assert.Empty(table.Rows);
		}
	}
}
