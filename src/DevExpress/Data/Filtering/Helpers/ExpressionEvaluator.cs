using System;

namespace DevExpress.Data.Filtering.Helpers {
	public class ExpressionEvaluator {
		public ExpressionEvaluator(EvaluatorContextDescriptor descriptor, CriteriaOperator criteria) { }
		public ExpressionEvaluator(EvaluatorContextDescriptor descriptor, CriteriaOperator criteria, bool caseSensitive) { }
		public object Evaluate(object theObject) { throw new NotImplementedException(); }
		public bool Fit(object theObject) { throw new NotImplementedException(); }
	}
	public abstract class CriteriaTypeResolverBase : ICriteriaVisitor {
		protected Type Process(CriteriaOperator criteria) { throw new NotImplementedException(); }
		public object Visit(BetweenOperator theOperator) { throw new NotImplementedException(); }
		public object Visit(BinaryOperator theOperator) { throw new NotImplementedException(); }
		public object Visit(UnaryOperator theOperator) { throw new NotImplementedException(); }
		public object Visit(InOperator theOperator) { throw new NotImplementedException(); }
		public object Visit(GroupOperator theOperator) { throw new NotImplementedException(); }
		public object Visit(OperandValue theOperand) { throw new NotImplementedException(); }
		public object Visit(FunctionOperator theOperator) { throw new NotImplementedException(); }
	}
	public class CriteriaParser {
		public CriteriaParser(string text) { }
		public CriteriaOperator Parse() { throw new NotImplementedException(); }
	}
}
