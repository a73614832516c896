/*
 * The criteria language: operator and operand classes that form a filter tree, and the visitor
 * interfaces they dispatch to. Client visitors also see property and aggregate operands; query
 * visitors see the column and sub-query operands of the statements.
 */
using System;
using System.Collections;
using DevExpress.Xpo.DB;

namespace DevExpress.Data.Filtering {
	/// <summary>
	/// Every Accept shown calls back the Visit overload for its own class, and the result is an
	/// untyped object, so one visitor can return bools, values or Types.
	/// </summary>
	public interface ICriteriaVisitor {
		object Visit(BetweenOperator theOperator);
		object Visit(BinaryOperator theOperator);
		object Visit(UnaryOperator theOperator);
		object Visit(InOperator theOperator);
		object Visit(GroupOperator theOperator);
		object Visit(OperandValue theOperand);
		object Visit(FunctionOperator theOperator);
	}
	/// <summary>
	/// OperandProperty and AggregateOperand cast the visitor to this interface in Accept, so a
	/// visitor that implements only ICriteriaVisitor gets an InvalidCastException on those nodes.
	/// </summary>
	public interface IClientCriteriaVisitor : ICriteriaVisitor {
		object Visit(OperandProperty theOperand);
		object Visit(AggregateOperand theOperand);
	}
	public interface IQueryCriteriaVisitor : ICriteriaVisitor {
		object Visit(QueryOperand theOperand);
		object Visit(QuerySubQueryContainer theOperand);
	}
	public abstract class CriteriaOperator {
		public abstract object Accept(ICriteriaVisitor visitor);
		/// <summary>
		/// Both helpers go through Combine, so And(null, x) returns x itself, And(null, null)
		/// returns null, and And(And(a, b), c) gives one And group of a, b and c.
		/// </summary>
		public static CriteriaOperator And(CriteriaOperator left, CriteriaOperator right) {
			return GroupOperator.Combine(GroupOperatorType.And, left, right);
		}
		public static CriteriaOperator Or(CriteriaOperator left, CriteriaOperator right) {
			return GroupOperator.Combine(GroupOperatorType.Or, left, right);
		}
		/// <summary>
		/// Null or blank text gives null; malformed text throws CriteriaParserException.
		/// </summary>
		public static CriteriaOperator Parse(string criteria) {
			return new DevExpress.Data.Filtering.Helpers.CriteriaParser(criteria).Parse();
		}
	}
	/// <summary>
	/// An untyped ArrayList: readers cast each item to CriteriaOperator, so an item of another type
	/// fails only when it is read.
	/// </summary>
	public class CriteriaOperatorCollection : ArrayList {
		public CriteriaOperatorCollection() {
		}
	}
	/// <summary>
	/// The value may be null; ExpressionEvaluator treats a null operand as never equal to anything
	/// and makes comparisons with it false.
	/// </summary>
	public class OperandValue : CriteriaOperator {
		object value;
		public OperandValue(object value) {
			this.value = value;
		}
		public object Value { get { return value; } }
		public override object Accept(ICriteriaVisitor visitor) {
			return visitor.Visit(this);
		}
	}
	/// <summary>
	/// The name can be a dotted path with leading "^." steps, as the parser joins it; the evaluator
	/// strips those steps to pick an outer context.
	/// </summary>
	public class OperandProperty : CriteriaOperator {
		string propertyName;
		public OperandProperty(string propertyName) {
			this.propertyName = propertyName;
		}
		public string PropertyName { get { return propertyName; } }
		public override object Accept(ICriteriaVisitor visitor) {
			// The cast throws InvalidCastException for a visitor that lacks the client interface.
			return ((IClientCriteriaVisitor)visitor).Visit(this);
		}
	}
	public enum BinaryOperatorType {
		Equal,
		NotEqual,
		Greater,
		Less,
		LessOrEqual,
		GreaterOrEqual,
		Plus,
		Minus,
		Multiply,
		Divide,
		Modulo
	}
	public class BinaryOperator : CriteriaOperator {
		CriteriaOperator leftOperand;
		CriteriaOperator rightOperand;
		BinaryOperatorType operatorType;
		public BinaryOperator(CriteriaOperator leftOperand, CriteriaOperator rightOperand, BinaryOperatorType type) {
			this.leftOperand = leftOperand;
			this.rightOperand = rightOperand;
			this.operatorType = type;
		}
		/// <summary>
		/// Shorthand for an equality test of a property against a constant: new
		/// BinaryOperator("Name", "x") is Name = 'x'.
		/// </summary>
		public BinaryOperator(string propertyName, object value) : this(new OperandProperty(propertyName), new OperandValue(value), BinaryOperatorType.Equal) {
		}
		public CriteriaOperator LeftOperand { get { return leftOperand; } }
		public CriteriaOperator RightOperand { get { return rightOperand; } }
		public BinaryOperatorType OperatorType { get { return operatorType; } }
		public override object Accept(ICriteriaVisitor visitor) {
			return visitor.Visit(this);
		}
	}
	public enum UnaryOperatorType {
		Not,
		IsNull,
		Minus
	}
	public class UnaryOperator : CriteriaOperator {
		UnaryOperatorType operatorType;
		CriteriaOperator operand;
		public UnaryOperator(UnaryOperatorType operatorType, CriteriaOperator operand) {
			this.operatorType = operatorType;
			this.operand = operand;
		}
		public UnaryOperatorType OperatorType { get { return operatorType; } }
		public CriteriaOperator Operand { get { return operand; } }
		public override object Accept(ICriteriaVisitor visitor) {
			return visitor.Visit(this);
		}
	}
	/// <summary>
	/// The "is null" test of a property, visited as the UnaryOperator it is.
	/// </summary>
	public class NullOperator : UnaryOperator {
		public NullOperator(string propertyName) : this(new OperandProperty(propertyName)) {
		}
		public NullOperator(CriteriaOperator operand) : base(UnaryOperatorType.IsNull, operand) {
		}
	}
	public class BetweenOperator : CriteriaOperator {
		CriteriaOperator testExpression;
		CriteriaOperator beginExpression;
		CriteriaOperator endExpression;
		public BetweenOperator(CriteriaOperator testExpression, CriteriaOperator beginExpression, CriteriaOperator endExpression) {
			this.testExpression = testExpression;
			this.beginExpression = beginExpression;
			this.endExpression = endExpression;
		}
		public CriteriaOperator TestExpression { get { return testExpression; } }
		public CriteriaOperator BeginExpression { get { return beginExpression; } }
		public CriteriaOperator EndExpression { get { return endExpression; } }
		public override object Accept(ICriteriaVisitor visitor) {
			return visitor.Visit(this);
		}
	}
	public class InOperator : CriteriaOperator {
		CriteriaOperator leftOperand;
		/// <summary>
		/// Created with the field so both constructors can add to it; the second constructor chains
		/// with an empty params array and then fills it.
		/// </summary>
		CriteriaOperatorCollection operands = new CriteriaOperatorCollection();
		public InOperator(CriteriaOperator leftOperand, params CriteriaOperator[] operands) {
			this.leftOperand = leftOperand;
			this.operands.AddRange(operands);
		}
		/// <summary>
		/// Values are wrapped in order of enumeration; a null value becomes OperandValue(null),
		/// which the evaluator never matches.
		/// </summary>
		public InOperator(string propertyName, ICollection values) : this(new OperandProperty(propertyName)) {
			foreach(object value in values)
				operands.Add(new OperandValue(value));
		}
		public CriteriaOperator LeftOperand { get { return leftOperand; } }
		public CriteriaOperatorCollection Operands { get { return operands; } }
		public override object Accept(ICriteriaVisitor visitor) {
			return visitor.Visit(this);
		}
	}
	public enum GroupOperatorType {
		And,
		Or
	}
	/// <summary>
	/// The constructor keeps operands as given, nulls and nested groups of the same type included;
	/// only Combine drops and flattens.
	/// </summary>
	public class GroupOperator : CriteriaOperator {
		GroupOperatorType operatorType;
		CriteriaOperatorCollection operands = new CriteriaOperatorCollection();
		public GroupOperator(GroupOperatorType operatorType, params CriteriaOperator[] operands) {
			this.operatorType = operatorType;
			this.operands.AddRange(operands);
		}
		public GroupOperatorType OperatorType { get { return operatorType; } }
		public CriteriaOperatorCollection Operands { get { return operands; } }
		/// <summary>
		/// Null operands are left out and groups of the same type are flattened; one operand left
		/// is returned as it is, none gives null.
		/// </summary>
		public static CriteriaOperator Combine(GroupOperatorType opType, params CriteriaOperator[] operands) {
			// Flattening goes one level: the operands of a same-type group are added as they are,
			// and the new group holds those same operand objects.
			CriteriaOperatorCollection list = new CriteriaOperatorCollection();
			foreach(CriteriaOperator op in operands) {
				if(ReferenceEquals(op, null))
					continue;
				GroupOperator group = op as GroupOperator;
				// A group of the other type stays a single operand: Combine(Or, And(a, b), c)
				// gives Or(And(a, b), c).
				if(group != null && group.OperatorType == opType)
					list.AddRange(group.Operands);
				else
					list.Add(op);
			}
			if(list.Count == 0)
				return null;
			if(list.Count == 1)
				return (CriteriaOperator)list[0];
			return new GroupOperator(opType, (CriteriaOperator[])list.ToArray(typeof(CriteriaOperator)));
		}
		public override object Accept(ICriteriaVisitor visitor) {
			return visitor.Visit(this);
		}
	}
	/// <summary>
	/// The evaluator reads Iif as condition, then-value, else-value, and IsNull as a value followed
	/// by the fallback used when that value is null.
	/// </summary>
	public enum FunctionOperatorType {
		Iif,
		IsNull
	}
	public class FunctionOperator : CriteriaOperator {
		FunctionOperatorType operatorType;
		CriteriaOperatorCollection operands = new CriteriaOperatorCollection();
		public FunctionOperator(FunctionOperatorType operatorType, params CriteriaOperator[] operands) {
			this.operatorType = operatorType;
			this.operands.AddRange(operands);
		}
		public FunctionOperatorType OperatorType { get { return operatorType; } }
		public CriteriaOperatorCollection Operands { get { return operands; } }
		public override object Accept(ICriteriaVisitor visitor) {
			return visitor.Visit(this);
		}
	}
	public enum Aggregate {
		Exists,
		Count,
		Max,
		Min,
		Avg,
		Sum
	}
	/// <summary>
	/// A null collectionProperty aggregates the current group (the parser passes null for a bare
	/// Count()); the expression is null for Count() and Exists(), and a null condition admits every
	/// element.
	/// </summary>
	public class AggregateOperand : CriteriaOperator {
		OperandProperty collectionProperty;
		CriteriaOperator aggregatedExpression;
		Aggregate aggregateType;
		CriteriaOperator condition;
		public AggregateOperand(OperandProperty collectionProperty, CriteriaOperator aggregatedExpression, Aggregate aggregateType, CriteriaOperator condition) {
			this.collectionProperty = collectionProperty;
			this.aggregatedExpression = aggregatedExpression;
			this.aggregateType = aggregateType;
			this.condition = condition;
		}
		public OperandProperty CollectionProperty { get { return collectionProperty; } }
		public CriteriaOperator AggregatedExpression { get { return aggregatedExpression; } }
		public Aggregate AggregateType { get { return aggregateType; } }
		public CriteriaOperator Condition { get { return condition; } }
		public override object Accept(ICriteriaVisitor visitor) {
			return ((IClientCriteriaVisitor)visitor).Visit(this);
		}
	}
}
