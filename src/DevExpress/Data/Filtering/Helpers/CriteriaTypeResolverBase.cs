/*
 * Works out the type a criteria tree evaluates to. Comparisons, logical operators, In, Between,
 * Is Null and Not give bool; arithmetic gives the left operand's type, widened when both are
 * numbers and the right one is wider; unary minus keeps its operand's type; a value gives its own
 * type (object for null); Iif gives the type of its first result, the IsNull function that of its
 * first operand. Property and aggregate operands are left to the subclass.
 */
using System;

namespace DevExpress.Data.Filtering.Helpers {
	public abstract class CriteriaTypeResolverBase : ICriteriaVisitor {
		/// <summary>
		/// A missing operand counts as object, as a null value does.
		/// </summary>
		protected Type Process(CriteriaOperator criteria) {
			if(ReferenceEquals(criteria, null))
				return typeof(object);
			return (Type)criteria.Accept(this);
		}
		public object Visit(BetweenOperator theOperator) {
			return typeof(bool);
		}
		public object Visit(BinaryOperator theOperator) {
			switch(theOperator.OperatorType) {
				case BinaryOperatorType.Plus:
				case BinaryOperatorType.Minus:
				case BinaryOperatorType.Multiply:
				case BinaryOperatorType.Divide:
				case BinaryOperatorType.Modulo:
					Type left = Process(theOperator.LeftOperand);
					TypeCode leftCode = Type.GetTypeCode(left);
					TypeCode rightCode = Type.GetTypeCode(Process(theOperator.RightOperand));
					if(!ExpressionEvaluator.IsNumeric(leftCode) || !ExpressionEvaluator.IsNumeric(rightCode))
						return left;
					TypeCode common = ExpressionEvaluator.GetCommonType(leftCode, rightCode);
					return common == leftCode ? left : Type.GetType("System." + common.ToString());
				default:
					return typeof(bool);
			}
		}
		public object Visit(UnaryOperator theOperator) {
			if(theOperator.OperatorType == UnaryOperatorType.Minus)
				return Process(theOperator.Operand);
			return typeof(bool);
		}
		public object Visit(InOperator theOperator) {
			return typeof(bool);
		}
		public object Visit(GroupOperator theOperator) {
			return typeof(bool);
		}
		public object Visit(OperandValue theOperand) {
			return theOperand.Value == null ? typeof(object) : theOperand.Value.GetType();
		}
		public object Visit(FunctionOperator theOperator) {
			if(theOperator.OperatorType == FunctionOperatorType.Iif)
				return Process((CriteriaOperator)theOperator.Operands[1]);
			return Process((CriteriaOperator)theOperator.Operands[0]);
		}
	}
}
