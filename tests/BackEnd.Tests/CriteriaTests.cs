/*
 * Tests the criteria language without a database: a Hashtable-backed descriptor lets
 * ExpressionEvaluator read plain dictionaries, and small helpers build operators directly or parse
 * them from text. The evaluator cases cover null handling, mixed numeric types, string case,
 * object identity, up-steps inside aggregates and group aggregates. One test evaluates parsed
 * criteria against unsaved persistent objects through their class's own descriptor. The rest check
 * parser precedence, literals, error positions, and the result types reported by a resolver
 * subclass.
 */
using System;
using System.Collections;
using System.Linq;
using BackEnd.Tests.Shop;
using DevExpress.Xpo;
using DevExpress.Data.Filtering;
using DevExpress.Data.Filtering.Exceptions;
using DevExpress.Data.Filtering.Helpers;
using DevExpress.Xpo.DB.Helpers;
using Xunit;

namespace BackEnd.Tests {
	public class CriteriaTests {
		// Objects are Hashtables; a dotted path walks nested Hashtables; a collection is an ArrayList.
		class HashtableDescriptor : EvaluatorContextDescriptor {
			/// <summary>
			/// Indexes one Hashtable per dot-separated step; a null at any step ends the walk with
			/// null, so a missing intermediate object gives null rather than throwing. A missing
			/// key also gives null, and a non-null value that is not a Hashtable throws
			/// InvalidCastException.
			/// </summary>
			public override object GetPropertyValue(object source, string propertyPath) {
				foreach(string step in propertyPath.Split('.')) {
					if(source == null)
						return null;
					source = ((Hashtable)source)[step];
				}
				return source;
			}
			/// <summary>
			/// Wraps the object found at the path in a context bound to this descriptor; a null
			/// object gives no context.
			/// </summary>
			public override EvaluatorContext GetNestedContext(object source, string propertyPath) {
				object nested = GetPropertyValue(source, propertyPath);
				return nested == null ? null : new EvaluatorContext(this, nested);
			}
			/// <summary>
			/// Casts the value at the path to IList, so ArrayList collections work; a missing
			/// collection gives null.
			/// </summary>
			public override IEnumerable GetCollectionContexts(object source, string collectionName) {
				IList list = (IList)GetPropertyValue(source, collectionName);
				return list == null ? null : new CollectionContexts(this, list);
			}
		}
		/// <summary>
		/// Equals always returns true, so any assertion that tells two instances apart shows the
		/// evaluator compares such objects by reference, not by Equals.
		/// </summary>
		class AlwaysEqual {
			public override bool Equals(object obj) { return true; }
			public override int GetHashCode() { return 0; }
		}
		/// <summary>
		/// Parses the text and passes it to the inherited Process to get the expression's result
		/// type.
		/// </summary>
		class TypeResolver : CriteriaTypeResolverBase {
			public Type Resolve(string criteria) { return Process(CriteriaOperator.Parse(criteria)); }
		}
		enum Kind { A, B }
		static readonly EvaluatorContextDescriptor Descriptor = new HashtableDescriptor();
		/// <summary>
		/// Takes alternating key and value arguments; an odd count throws IndexOutOfRangeException
		/// on the last key.
		/// </summary>
		static Hashtable Obj(params object[] pairs) {
			Hashtable h = new Hashtable();
			for(int i = 0; i < pairs.Length; i += 2)
				h[pairs[i]] = pairs[i + 1];
			return h;
		}
		static OperandProperty P(string name) { return new OperandProperty(name); }
		static OperandValue V(object value) { return new OperandValue(value); }
		static BinaryOperator B(CriteriaOperator l, CriteriaOperator r, BinaryOperatorType t) { return new BinaryOperator(l, r, t); }
		/// <summary>
		/// Builds a new evaluator for each call; Evaluate returns the expression's value, unlike
		/// Fit, which returns a bool.
		/// </summary>
		static object Eval(object source, CriteriaOperator criteria) {
			return new ExpressionEvaluator(Descriptor, criteria).Evaluate(source);
		}

		[Fact]
		public void Evaluator_NullComparesFalseNumbersWidenStringsIgnoreCaseObjectsByIdentity() {
			AlwaysEqual customer = new AlwaysEqual();
			Hashtable row = Obj("Name", "Abc", "Note", null, "Qty", 5, "Big", 5L, "Price", 5m, "Ratio", 2.5, "Kind", Kind.B, "Customer", customer);
			// A null operand makes Equal, NotEqual and Less all false, so only NullOperator
			// detects null, and null in arithmetic yields null.
			Assert.Equal(false, Eval(row, B(P("Note"), V(null), BinaryOperatorType.Equal)));
			Assert.Equal(false, Eval(row, B(P("Note"), V("x"), BinaryOperatorType.NotEqual)));
			Assert.Equal(false, Eval(row, B(P("Note"), V("x"), BinaryOperatorType.Less)));
			Assert.Equal(true, Eval(row, new NullOperator("Note")));
			Assert.Null(Eval(row, B(P("Note"), V(1), BinaryOperatorType.Plus)));
			// Numbers of different types compare by value: int 5 equals decimal 5, long 5 is
			// greater than double 2.5, and the enum Kind.B equals 1.
			Assert.Equal(true, Eval(row, B(P("Qty"), P("Price"), BinaryOperatorType.Equal)));
			Assert.Equal(true, Eval(row, B(P("Big"), P("Ratio"), BinaryOperatorType.Greater)));
			Assert.Equal(true, Eval(row, B(P("Kind"), V(1), BinaryOperatorType.Equal)));
			Assert.Equal(true, Eval(row, new BetweenOperator(P("Ratio"), V(2), V(5L))));
			Assert.Equal(true, Eval(row, new InOperator(P("Qty"), V(3m), V(5.0))));
			// Arithmetic takes the wider type: int plus long gives long 7, int plus decimal gives
			// decimal 10, and int divided by int stays integer, so 5 / 2 is 2.
			Assert.Equal(7L, Eval(row, B(P("Qty"), V(2L), BinaryOperatorType.Plus)));
			Assert.Equal(10m, Eval(row, B(P("Qty"), P("Price"), BinaryOperatorType.Plus)));
			Assert.Equal(2, Eval(row, B(P("Qty"), V(2), BinaryOperatorType.Divide)));
			Assert.Equal(-2.5, Eval(row, new UnaryOperator(UnaryOperatorType.Minus, P("Ratio"))));
			// Plus concatenates strings, and Equal on strings ignores case unless the evaluator is
			// built with true as its last argument.
			Assert.Equal("Abcd", Eval(row, B(P("Name"), V("d"), BinaryOperatorType.Plus)));
			Assert.Equal(true, Eval(row, B(P("Name"), V("ABC"), BinaryOperatorType.Equal)));
			Assert.False(new ExpressionEvaluator(Descriptor, B(P("Name"), V("ABC"), BinaryOperatorType.Equal), true).Fit(row));
			// The same instance is equal, but a different AlwaysEqual is not, even though its
			// Equals returns true.
			Assert.Equal(true, Eval(row, B(P("Customer"), V(customer), BinaryOperatorType.Equal)));
			Assert.Equal(false, Eval(row, B(P("Customer"), V(new AlwaysEqual()), BinaryOperatorType.Equal)));
			Assert.Equal(true, Eval(row, B(P("Customer"), V(new AlwaysEqual()), BinaryOperatorType.NotEqual)));
			// IsNull returns its second argument when the first is null; in the Iif, Qty is not
			// null, so Ratio's 2.5 is chosen.
			Assert.Equal("Abc", Eval(row, new FunctionOperator(FunctionOperatorType.IsNull, P("Note"), P("Name"))));
			Assert.Equal(2.5, Eval(row, new FunctionOperator(FunctionOperatorType.Iif, new UnaryOperator(UnaryOperatorType.Not, new NullOperator("Qty")), P("Ratio"), P("Qty"))));
			// A null criteria fits every object.
			Assert.True(new ExpressionEvaluator(Descriptor, null).Fit(row));
			// Ordering a string against an int throws instead of returning false.
			Assert.Throws<InvalidOperationException>(() => Eval(row, B(P("Name"), V(1), BinaryOperatorType.Less)));
		}
		[Fact]
		public void Evaluator_UpStepsInsideAggregatesReachOwnerAndOuterObject() {
			Hashtable root = Obj("Limit", 100);
			// The orders' totals are 5, 20 and 150. Each ^ steps one level out from the
			// aggregate's element: ^.Limit is the customer's 10, so two orders pass with a sum of
			// 170, and ^.^.Limit is the root's 100, so one order passes.
			Hashtable customer = Obj("Limit", 10, "Orders", new ArrayList { Obj("Total", 5), Obj("Total", 20), Obj("Total", 150) });
			root["Customer"] = customer;
			CriteriaOperator overOwner = B(P("Total"), P("^.Limit"), BinaryOperatorType.Greater);
			CriteriaOperator overRoot = B(P("Total"), P("^.^.Limit"), BinaryOperatorType.Greater);
			Assert.Equal(2, Eval(root, new AggregateOperand(P("Customer.Orders"), null, Aggregate.Count, overOwner)));
			Assert.Equal(1, Eval(root, new AggregateOperand(P("Customer.Orders"), null, Aggregate.Count, overRoot)));
			Assert.Equal(170, Eval(root, new AggregateOperand(P("Customer.Orders"), P("Total"), Aggregate.Sum, overOwner)));
			// A root with no Customer gives no collection, so Exists is false.
			Assert.Equal(false, Eval(Obj("Limit", 1), new AggregateOperand(P("Customer.Orders"), null, Aggregate.Exists, null)));
			// "^." in the collection path itself: from inside an order, the customer's orders.
			CriteriaOperator siblings = new AggregateOperand(P("^.Orders"), P("Total"), Aggregate.Max, null);
			// For each of the three orders, ^.Orders is the customer's own list, whose maximum is
			// 150, so every order passes and the count is 3.
			Assert.Equal(3, Eval(customer, new AggregateOperand(P("Orders"), null, Aggregate.Count, B(siblings, V(150), BinaryOperatorType.Equal))));
		}
		[Fact]
		public void Evaluator_AggregatesOverCurrentGroupThroughGroupDescriptor() {
			ArrayList group = new ArrayList { Obj("Region", "N", "Total", 4), Obj("Region", "N", "Total", null), Obj("Region", "N", "Total", 7) };
			// The evaluated object is the group itself, and a null or empty collection path means
			// the current group.
			EvaluatorContextDescriptor groupDescriptor = new InMemoryGroupDescriptor(Descriptor);
			// Sum skips the null Total (4 + 7 = 11), Avg divides by the two non-null values to
			// give 5.5, Min is 4, and Count with no property counts all three rows.
			Assert.Equal(11, new ExpressionEvaluator(groupDescriptor, new AggregateOperand(null, P("Total"), Aggregate.Sum, null)).Evaluate(group));
			Assert.Equal(5.5, new ExpressionEvaluator(groupDescriptor, new AggregateOperand(P(""), P("Total"), Aggregate.Avg, null)).Evaluate(group));
			Assert.Equal(4, new ExpressionEvaluator(groupDescriptor, new AggregateOperand(null, P("Total"), Aggregate.Min, null)).Evaluate(group));
			Assert.Equal(3, new ExpressionEvaluator(groupDescriptor, new AggregateOperand(null, null, Aggregate.Count, null)).Evaluate(group));
			// A plain property is read from the group's rows, all of which are in region N.
			Assert.Equal("N", new ExpressionEvaluator(groupDescriptor, P("Region")).Evaluate(group));
			// Max over an empty group is null.
			Assert.Null(new ExpressionEvaluator(groupDescriptor, new AggregateOperand(null, P("Total"), Aggregate.Max, null)).Evaluate(new ArrayList()));
		}
		[Fact]
		public void Job12_ParsedCriteriaSelectsObjectsThroughReferencePathAndCollectionAggregate() {
			Session session = new Session();
			ArrayList orders = new ArrayList();
			// The objects are never saved: three customers with two orders each, Oslo (5, 20),
			// Rome (5, 20) and OSLO (5, 8).
			foreach(object[] data in new object[][] { new object[] { "Oslo", 5m, 20m }, new object[] { "Rome", 5m, 20m }, new object[] { "OSLO", 5m, 8m } }) {
				Customer customer = new Customer(session);
				customer.City = (string)data[0];
				for(int i = 1; i < data.Length; i++) {
					Order order = new Order(session);
					order.Total = (decimal)data[i];
					order.Customer = customer;
					orders.Add(order);
				}
			}
			EvaluatorContextDescriptor descriptor = session.GetClassInfo<Order>().GetEvaluatorContextDescriptor();
			// 'oslo' matches both Oslo and OSLO ignoring case; only Oslo has exactly one order
			// above 10 (its 20), and Total < 10 then keeps its order of 5, which is orders[0].
			ExpressionEvaluator evaluator = new ExpressionEvaluator(descriptor, CriteriaOperator.Parse("Customer.City = 'oslo' and [Customer.Orders][Total > 10].Count() = 1 and Total < 10"));
			Assert.Equal(new object[] { orders[0] }, new ArrayList(orders).ToArray().Where(evaluator.Fit).ToArray());
		}
		[Fact]
		public void Parser_PrecedenceLiteralsPathsFunctionsAndAggregates() {
			// Square brackets allow a property name with a space, such as [Order Date].
			Hashtable row = Obj("A", 1, "Note", null, "Order Date", 3, "Orders", new ArrayList { Obj("Total", 2), Obj("Total", 30) });
			Assert.IsType<OperandProperty>(CriteriaOperator.Parse("Name"));
			// Text that is only whitespace parses to null.
			Assert.Null(CriteriaOperator.Parse("  "));
			// * binds tighter than +, and unary minus applies to the bracketed sum before %, so
			// the second result is -3 % 4 = -3.
			Assert.Equal(7, Eval(row, CriteriaOperator.Parse("1 + 2 * 3")));
			Assert.Equal(-3, Eval(row, CriteriaOperator.Parse("-(1 + 2) % 4")));
			// A literal with a decimal point is decimal, and an integer too large for int becomes
			// long.
			Assert.Equal(1.5m, Eval(row, CriteriaOperator.Parse("1.5")));
			Assert.Equal(3000000000L, Eval(row, CriteriaOperator.Parse("3000000000")));
			// A doubled quote inside a string literal stands for one quote.
			Assert.Equal("O'Brien", Eval(row, CriteriaOperator.Parse("'O''Brien'")));
			// NOT binds only to A = 2, and AND binds before ||, so with A = 1 and a null Note the
			// whole expression is (true and true) or false.
			Assert.Equal(true, Eval(row, CriteriaOperator.Parse("NOT A = 2 AND Note is null || A = 5")));
			Assert.Equal(false, Eval(row, CriteriaOperator.Parse("Not (A = 1 Or A = 2)")));
			// Order Date 3 is in (2, 3) and between 3 and 4, and (Note Is Not Null) is false, so
			// all three parts hold.
			Assert.Equal(true, Eval(row, CriteriaOperator.Parse("[Order Date] In (2, 3) && [Order Date] Between(3, 4) and (Note Is Not Null) = false")));
			// IsNull gives 'x', and == matches 'X' ignoring case, so Iif picks 'd'.
			Assert.Equal("d", Eval(row, CriteriaOperator.Parse("Iif(IsNull(Note, 'x') == 'X', 'd', 'e')")));
			// ^.A is the row's A of 1; both totals, 2 and 30, exceed it, so Max gives 30.
			Assert.Equal(30, Eval(row, CriteriaOperator.Parse("[Orders][Total > ^.A].Max(Total)")));
			// Sum(Total * 2) is 4 + 60 = 64.
			Assert.Equal(true, Eval(row, CriteriaOperator.Parse("Orders.Exists() and Orders.Sum(Total * 2) = 64")));
			// An aggregate with no collection prefix parses with a null CollectionProperty, the
			// form the group tests treat as the current group.
			AggregateOperand groupSum = Assert.IsType<AggregateOperand>(CriteriaOperator.Parse("sum(Total)"));
			Assert.Null(groupSum.CollectionProperty);
			Assert.Equal(Aggregate.Sum, groupSum.AggregateType);
		}
		[Fact]
		public void Parser_SyntaxErrorsNameThePosition() {
			// Positions are 0-based character indexes: the end of the text for an unclosed
			// bracket, the opening quote of an unclosed string, the start of an extra token, and
			// the member after the dot when it is not an aggregate.
			Assert.Contains("position 6", Assert.Throws<CriteriaParserException>(() => CriteriaOperator.Parse("A = (1")).Message);
			Assert.Contains("position 4", Assert.Throws<CriteriaParserException>(() => CriteriaOperator.Parse("A = 'abc")).Message);
			Assert.Contains("position 6", Assert.Throws<CriteriaParserException>(() => CriteriaOperator.Parse("A = 1 B")).Message);
			Assert.Contains("position 20", Assert.Throws<CriteriaParserException>(() => CriteriaOperator.Parse("[Orders][Total > 1].Name")).Message);
		}
		[Fact]
		public void TypeResolver_ArithmeticWidensPredicatesAreBoolFunctionsFollowTheirResult() {
			TypeResolver resolver = new TypeResolver();
			// 3000000000 exceeds int, so the sum is long; 1.5 makes the product decimal and the
			// minus keeps that; string plus int gives string.
			Assert.Equal(typeof(long), resolver.Resolve("1 + 3000000000"));
			Assert.Equal(typeof(decimal), resolver.Resolve("-(2 * 1.5)"));
			Assert.Equal(typeof(string), resolver.Resolve("'a' + 1"));
			Assert.Equal(typeof(bool), resolver.Resolve("1 < 2 Or Not (1 In (2, 3))"));
			// Iif takes its type from 'a', since a bare null has no type; IsNull with a null first
			// argument resolves to object.
			Assert.Equal(typeof(string), resolver.Resolve("Iif(1 = 2, 'a', null)"));
			Assert.Equal(typeof(object), resolver.Resolve("IsNull(null, 1)"));
		}
	}
}
