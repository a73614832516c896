/*
 * Collects the column pairs that link a joined table to the rest of a query by scanning the join's
 * condition. FindJoinReferences binds a finder to the join node's alias, walks the condition
 * through the visitor methods, and returns what it gathered as an array. The walk descends only
 * into AND groups and records only Equal comparisons between two column operands. Every other
 * operator kind returns null and adds nothing.
 */
using System.Collections;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;

namespace DevExpress.Xpo.DB.Helpers {
	public class ReferenceColumnsFinder : DevExpress.Data.Filtering.IQueryCriteriaVisitor {
		private readonly string SubNodeAlias;
		private readonly ArrayList References = new ArrayList();
		private ReferenceColumnsFinder(string subNodeAlias) {
			this.SubNodeAlias = subNodeAlias;
		}
		#region IQueryCriteriaVisitor Members
		object DevExpress.Data.Filtering.ICriteriaVisitor.Visit(BetweenOperator theOperator) {
			return null;
		}
		void ProcessBinary(BinaryOperator theOperator) {
			if(theOperator.OperatorType != BinaryOperatorType.Equal)
				return;
			QueryOperand leftOperand = theOperator.LeftOperand as QueryOperand;
			QueryOperand rightOperand = theOperator.RightOperand as QueryOperand;
			if(ReferenceEquals(leftOperand, null) || ReferenceEquals(rightOperand, null))
				return;
			// An equality is kept only when exactly one side belongs to the joined table, and that
			// side always goes second in the ReferenceElement. For example, with alias N1 and the
			// condition N1.Oid = N0.Owner, the pair stored is (N0.Owner, N1.Oid). Comparisons with
			// both sides or neither side in N1 are ignored.
			if(this.SubNodeAlias == leftOperand.NodeAlias && this.SubNodeAlias != rightOperand.NodeAlias)
				this.References.Add(new ReferenceElement(rightOperand, leftOperand));
			else
				if(this.SubNodeAlias != leftOperand.NodeAlias && this.SubNodeAlias == rightOperand.NodeAlias)
					this.References.Add(new ReferenceElement(leftOperand, rightOperand));
		}
		object DevExpress.Data.Filtering.ICriteriaVisitor.Visit(BinaryOperator theOperator) {
			ProcessBinary(theOperator);
			return null;
		}
		object DevExpress.Data.Filtering.ICriteriaVisitor.Visit(UnaryOperator theOperator) {
			return null;
		}
		object DevExpress.Data.Filtering.ICriteriaVisitor.Visit(InOperator theOperator) {
			return null;
		}
		/// <summary>
		/// Only AND groups are searched, so equalities under OR groups are never collected. Nested
		/// AND groups recurse through SearchAt.
		/// </summary>
		object DevExpress.Data.Filtering.ICriteriaVisitor.Visit(GroupOperator theOperator) {
			if(theOperator.OperatorType != GroupOperatorType.And)
				return null;
			foreach(CriteriaOperator subOperator in theOperator.Operands) {
				SearchAt(subOperator);
			}
			return null;
		}
		object DevExpress.Data.Filtering.ICriteriaVisitor.Visit(OperandValue theOperand) {
			return null;
		}
		object DevExpress.Data.Filtering.ICriteriaVisitor.Visit(FunctionOperator theOperator) {
			return null;
		}
		object DevExpress.Data.Filtering.IQueryCriteriaVisitor.Visit(QueryOperand theOperand) {
			return null;
		}
		object DevExpress.Data.Filtering.IQueryCriteriaVisitor.Visit(QuerySubQueryContainer theOperand) {
			return null;
		}
		#endregion
		/// <summary>
		/// Guards against a null join condition or a null group operand before Accept dispatches
		/// back into the Visit methods.
		/// </summary>
		void SearchAt(CriteriaOperator criteria) {
			if(ReferenceEquals(criteria, null))
				return;
			criteria.Accept(this);
		}
		public static ReferenceElement[] FindJoinReferences(JoinNode subNode) {
			ReferenceColumnsFinder finder = new ReferenceColumnsFinder(subNode.Alias);
			finder.SearchAt(subNode.Condition);
			// The typed ToArray gives a ReferenceElement array, which is empty when no equality
			// matched.
			return (ReferenceElement[])finder.References.ToArray(typeof(ReferenceElement));
		}
	}
}
