/*
 * Evaluates a criteria tree against an object through an EvaluatorContextDescriptor. The
 * evaluator keeps a stack of contexts: the evaluated object at the bottom, then the nested
 * objects and collection elements an aggregate enters. A leading "^." in a property path steps
 * one context out. Comparisons with a null operand are false; numbers of different types
 * compare and compute after widening to a common type; other reference objects compare by
 * identity.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Numerics;

namespace DevExpress.Data.Filtering.Helpers {
	public class ExpressionEvaluator : IClientCriteriaVisitor {
		const string UpStep = "^.";
		EvaluatorContextDescriptor descriptor;
		CriteriaOperator criteria;
		bool caseSensitive;
		ArrayList contexts;
		public ExpressionEvaluator(EvaluatorContextDescriptor descriptor, CriteriaOperator criteria) : this(descriptor, criteria, false) {
		}
		public ExpressionEvaluator(EvaluatorContextDescriptor descriptor, CriteriaOperator criteria, bool caseSensitive) {
			this.descriptor = descriptor;
			this.criteria = criteria;
			this.caseSensitive = caseSensitive;
		}
		/// <summary>
		/// A null criteria evaluates to true, so every object fits it.
		/// </summary>
		public object Evaluate(object theObject) {
			if(ReferenceEquals(criteria, null))
				return true;
			contexts = new ArrayList();
			contexts.Add(new EvaluatorContext(descriptor, theObject));
			try {
				return Process(criteria);
			} finally {
				contexts = null;
			}
		}
		public bool Fit(object theObject) {
			return IsTrue(Evaluate(theObject));
		}
		object Process(CriteriaOperator operand) {
			if(ReferenceEquals(operand, null))
				return null;
			return operand.Accept(this);
		}
		static bool IsTrue(object value) {
			return value is bool && (bool)value;
		}
		/// <summary>
		/// Strips the leading "^." steps from the path and returns their count.
		/// </summary>
		static int CutUpSteps(ref string path) {
			int count = 0;
			while(path.StartsWith(UpStep)) {
				path = path.Substring(UpStep.Length);
				count++;
			}
			return count;
		}
		EvaluatorContext GetContext(int upSteps) {
			return (EvaluatorContext)contexts[contexts.Count - 1 - upSteps];
		}
		#region comparison and arithmetic
		static bool IsNumeric(object value) {
			return IsNumeric(Convert.GetTypeCode(value));
		}
		internal static bool IsNumeric(TypeCode code) {
			return code >= TypeCode.SByte && code <= TypeCode.Decimal;
		}
		static bool IsSigned(TypeCode code) {
			return code == TypeCode.SByte || code == TypeCode.Int16 || code == TypeCode.Int32 || code == TypeCode.Int64;
		}
		/// <summary>
		/// The type two numbers are widened to, as the language promotes them: small types give
		/// Int32, an unsigned type with a signed one the next wider signed type, a floating type
		/// with decimal gives Double. Enums count as their underlying type.
		/// </summary>
		static TypeCode GetCommonType(object left, object right) {
			return GetCommonType(Convert.GetTypeCode(left), Convert.GetTypeCode(right));
		}
		internal static TypeCode GetCommonType(TypeCode l, TypeCode r) {
			TypeCode max = l > r ? l : r;
			TypeCode min = l > r ? r : l;
			if(max == TypeCode.Decimal && (min == TypeCode.Single || min == TypeCode.Double))
				return TypeCode.Double;
			if(max <= TypeCode.Int32)
				return TypeCode.Int32;
			if(max == TypeCode.UInt32 && IsSigned(min))
				return TypeCode.Int64;
			if(max == TypeCode.UInt64 && IsSigned(min))
				return TypeCode.Decimal;
			return max;
		}
		int CompareStrings(string left, string right) {
			return string.Compare(left, right, caseSensitive ? StringComparison.InvariantCulture : StringComparison.InvariantCultureIgnoreCase);
		}
		/// <summary>
		/// Orders two non-null values: numbers by value, strings by the case rule, other values
		/// of one type through IComparable.
		/// </summary>
		int Compare(object left, object right) {
			if(IsNumeric(left) && IsNumeric(right)) {
				TypeCode common = GetCommonType(left, right);
				return ((IComparable)Convert.ChangeType(left, common)).CompareTo(Convert.ChangeType(right, common));
			}
			if(left is string && right is string)
				return CompareStrings((string)left, (string)right);
			if(left.GetType() == right.GetType() && left is IComparable)
				return ((IComparable)left).CompareTo(right);
			throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Cannot compare a {0} with a {1}.", left.GetType().FullName, right.GetType().FullName));
		}
		/// <summary>
		/// Null equals nothing, not even null. Reference objects other than strings are equal only
		/// when they are the same object.
		/// </summary>
		bool AreEqual(object left, object right) {
			if(left == null || right == null)
				return false;
			if(IsNumeric(left) && IsNumeric(right))
				return Compare(left, right) == 0;
			if(left is string && right is string)
				return CompareStrings((string)left, (string)right) == 0;
			if(left.GetType().IsValueType)
				return left.Equals(right);
			return ReferenceEquals(left, right);
		}
		static object Calculate<T>(BinaryOperatorType operatorType, T left, T right) where T : INumber<T> {
			switch(operatorType) {
				case BinaryOperatorType.Plus:
					return left + right;
				case BinaryOperatorType.Minus:
					return left - right;
				case BinaryOperatorType.Multiply:
					return left * right;
				case BinaryOperatorType.Divide:
					return left / right;
				default:
					return left % right;
			}
		}
		/// <summary>
		/// A null operand gives null; two strings added are joined.
		/// </summary>
		static object Calculate(BinaryOperatorType operatorType, object left, object right) {
			if(left == null || right == null)
				return null;
			if(operatorType == BinaryOperatorType.Plus && left is string && right is string)
				return (string)left + (string)right;
			if(!IsNumeric(left) || !IsNumeric(right))
				throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Cannot apply {0} to a {1} and a {2}.", operatorType, left.GetType().FullName, right.GetType().FullName));
			switch(GetCommonType(left, right)) {
				case TypeCode.Int32:
					return Calculate(operatorType, Convert.ToInt32(left), Convert.ToInt32(right));
				case TypeCode.UInt32:
					return Calculate(operatorType, Convert.ToUInt32(left), Convert.ToUInt32(right));
				case TypeCode.Int64:
					return Calculate(operatorType, Convert.ToInt64(left), Convert.ToInt64(right));
				case TypeCode.UInt64:
					return Calculate(operatorType, Convert.ToUInt64(left), Convert.ToUInt64(right));
				case TypeCode.Single:
					return Calculate(operatorType, Convert.ToSingle(left), Convert.ToSingle(right));
				case TypeCode.Double:
					return Calculate(operatorType, Convert.ToDouble(left), Convert.ToDouble(right));
				default:
					return Calculate(operatorType, Convert.ToDecimal(left), Convert.ToDecimal(right));
			}
		}
		#endregion
		#region ICriteriaVisitor Members
		object ICriteriaVisitor.Visit(BetweenOperator theOperator) {
			object test = Process(theOperator.TestExpression);
			object begin = Process(theOperator.BeginExpression);
			object end = Process(theOperator.EndExpression);
			if(test == null || begin == null || end == null)
				return false;
			return Compare(test, begin) >= 0 && Compare(test, end) <= 0;
		}
		object ICriteriaVisitor.Visit(BinaryOperator theOperator) {
			object left = Process(theOperator.LeftOperand);
			object right = Process(theOperator.RightOperand);
			switch(theOperator.OperatorType) {
				case BinaryOperatorType.Equal:
					return AreEqual(left, right);
				case BinaryOperatorType.NotEqual:
					return left != null && right != null && !AreEqual(left, right);
				case BinaryOperatorType.Greater:
					return left != null && right != null && Compare(left, right) > 0;
				case BinaryOperatorType.GreaterOrEqual:
					return left != null && right != null && Compare(left, right) >= 0;
				case BinaryOperatorType.Less:
					return left != null && right != null && Compare(left, right) < 0;
				case BinaryOperatorType.LessOrEqual:
					return left != null && right != null && Compare(left, right) <= 0;
				default:
					return Calculate(theOperator.OperatorType, left, right);
			}
		}
		/// <summary>
		/// Not and Minus of null give null.
		/// </summary>
		object ICriteriaVisitor.Visit(UnaryOperator theOperator) {
			object operand = Process(theOperator.Operand);
			switch(theOperator.OperatorType) {
				case UnaryOperatorType.IsNull:
					return operand == null;
				case UnaryOperatorType.Not:
					if(operand == null)
						return null;
					return !(bool)operand;
				default:
					return Calculate(BinaryOperatorType.Minus, 0, operand);
			}
		}
		object ICriteriaVisitor.Visit(InOperator theOperator) {
			object left = Process(theOperator.LeftOperand);
			foreach(CriteriaOperator operand in theOperator.Operands) {
				if(AreEqual(left, Process(operand)))
					return true;
			}
			return false;
		}
		object ICriteriaVisitor.Visit(GroupOperator theOperator) {
			bool isAnd = theOperator.OperatorType == GroupOperatorType.And;
			foreach(CriteriaOperator operand in theOperator.Operands) {
				if(IsTrue(Process(operand)) != isAnd)
					return !isAnd;
			}
			return isAnd;
		}
		object ICriteriaVisitor.Visit(OperandValue theOperand) {
			return theOperand.Value;
		}
		object ICriteriaVisitor.Visit(FunctionOperator theOperator) {
			CriteriaOperatorCollection operands = theOperator.Operands;
			if(theOperator.OperatorType == FunctionOperatorType.Iif)
				return Process((CriteriaOperator)operands[IsTrue(Process((CriteriaOperator)operands[0])) ? 1 : 2]);
			object value = Process((CriteriaOperator)operands[0]);
			if(value != null)
				return value;
			return Process((CriteriaOperator)operands[1]);
		}
		#endregion
		#region IClientCriteriaVisitor Members
		object IClientCriteriaVisitor.Visit(OperandProperty theOperand) {
			string path = theOperand.PropertyName;
			EvaluatorContext context = GetContext(CutUpSteps(ref path));
			return context.Descriptor.GetPropertyValue(context.Source, path);
		}
		/// <summary>
		/// Enters each step of the collection path but the last as a nested context, then reads
		/// the collection's element contexts. A missing nested object or collection gives null,
		/// which counts as no elements.
		/// </summary>
		IEnumerable EnterCollection(string path) {
			EvaluatorContext context = GetContext(0);
			string[] steps = path.Split('.');
			for(int i = 0; i < steps.Length - 1; i++) {
				context = context.Descriptor.GetNestedContext(context.Source, steps[i]);
				if(context == null)
					return null;
				contexts.Add(context);
			}
			return context.Descriptor.GetCollectionContexts(context.Source, steps[steps.Length - 1]);
		}
		/// <summary>
		/// A null or empty collection path aggregates the current group. Each element context is
		/// on top of the stack while the condition and the expression are evaluated. Sum, Min,
		/// Max and Avg skip null values and give null when none is left; Avg of integers is a
		/// double.
		/// </summary>
		object IClientCriteriaVisitor.Visit(AggregateOperand theOperand) {
			string path = ReferenceEquals(theOperand.CollectionProperty, null) ? string.Empty : theOperand.CollectionProperty.PropertyName;
			ArrayList outerContexts = contexts;
			contexts = new ArrayList(outerContexts.GetRange(0, outerContexts.Count - CutUpSteps(ref path)));
			try {
				IEnumerable elements = EnterCollection(path);
				int count = 0;
				object result = null;
				if(elements != null) {
					foreach(EvaluatorContext element in elements) {
						contexts.Add(element);
						try {
							if(!ReferenceEquals(theOperand.Condition, null) && !IsTrue(Process(theOperand.Condition)))
								continue;
							if(theOperand.AggregateType == Aggregate.Exists)
								return true;
							if(theOperand.AggregateType == Aggregate.Count) {
								count++;
								continue;
							}
							object value = Process(theOperand.AggregatedExpression);
							if(value == null)
								continue;
							count++;
							if(result == null)
								result = value;
							else if(theOperand.AggregateType == Aggregate.Min) {
								if(Compare(value, result) < 0)
									result = value;
							} else if(theOperand.AggregateType == Aggregate.Max) {
								if(Compare(value, result) > 0)
									result = value;
							} else
								result = Calculate(BinaryOperatorType.Plus, result, value);
						} finally {
							contexts.RemoveAt(contexts.Count - 1);
						}
					}
				}
				switch(theOperand.AggregateType) {
					case Aggregate.Exists:
						return false;
					case Aggregate.Count:
						return count;
					case Aggregate.Avg:
						if(result == null)
							return null;
						if(result is decimal)
							return (decimal)result / count;
						return Convert.ToDouble(result) / count;
					default:
						return result;
				}
			} finally {
				contexts = outerContexts;
			}
		}
		#endregion
	}
}
