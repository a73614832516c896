/*
 * Walks a filter expression tree through the IClientCriteriaVisitor callbacks and rebuilds a copy,
 * taking into account objects the session still has queued for saving or deleting. GetHintCriteria
 * is the only entry point: it creates a fresh generator, runs Process on the root, and returns
 * null when the result is unknown. Each Visit method sends its children through Process, which
 * dispatches back via Accept, and wraps the outcome in an ExpandedCriteriaHolder. Parts that are
 * unknown are either dropped or pushed up to their parent, depending on eleminatable, which flips
 * under each Not.
 */
using System;

using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;

using DevExpress.Data.Filtering;
using DevExpress.Xpo.Metadata.Helpers;

namespace DevExpress.Xpo.Helpers {
	public class PersistentCriteriaInTransactionHintCriteriaGenerator : IClientCriteriaVisitor {
		/// <summary>
		/// Each call builds a new instance, so eleminatable always starts at Or. A null condition
		/// yields a holder with null criteria, which is returned as null.
		/// </summary>
		static public CriteriaOperator GetHintCriteria(Session session, XPClassInfo classInfo, CriteriaOperator condition) { 
			ExpandedCriteriaHolder holder = new PersistentCriteriaInTransactionHintCriteriaGenerator(session, classInfo).Process(condition);
			if(holder.IsUnknown)
				return null;
			return holder.ExpandedCriteria;
		}
		readonly XPClassInfo ClassInfo;
		readonly Session Session;
		/// <summary>
		/// Returns true as soon as any queued object's class info is assignable to testClassInfo,
		/// so subclasses also count. A null processing list counts as no change.
		/// </summary>
		private bool IsClassInfoChanged(Processing changedProcessing, XPClassInfo testClassInfo) {
			if (changedProcessing == null)
				return false;
			foreach (object obj in changedProcessing.ProcessingList) {
				if (Session.GetClassInfo(obj).IsAssignableTo(testClassInfo))
					return true;
			}
			return false;
		}
		private bool IsClassInfoChanged(XPClassInfo testClassInfo) {
			if (IsClassInfoChanged(Session.processingSave, testClassInfo))
				return true;
			if (IsClassInfoChanged(Session.processingDelete, testClassInfo))
				return true;
			return false;
		}

		#region Visit
		/// <summary>
		/// For a path such as A.B.C, the reference types of A and B are checked but C is not,
		/// because only reference hops can reach objects with pending changes.
		/// </summary>
		public object Visit(OperandProperty theOperand) {
			MemberInfoCollection path = new MemberInfoCollection(ClassInfo, theOperand.PropertyName);
			for (int i = 0; i < path.Count - 1; i++) {
				if (IsClassInfoChanged(path[i].ReferenceType))
					return ExpandedCriteriaHolder.Unknown;
			}
			return new ExpandedCriteriaHolder(new OperandProperty(theOperand.PropertyName), false);
		}
		/// <summary>
		/// Aggregates are never translated; they always produce Unknown.
		/// </summary>
		public object Visit(AggregateOperand theOperand) {
			return ExpandedCriteriaHolder.Unknown;
		}
		public object Visit(FunctionOperator theOperator) {
			FunctionOperator result = new FunctionOperator(theOperator.OperatorType);
			foreach (CriteriaOperator operand in theOperator.Operands) {
				ExpandedCriteriaHolder operandResult = Process(operand);
				// A single operand that needs post-processing makes the whole function Unknown,
				// because a function call cannot be partially kept.
				if (operandResult.RequiresPostProcessing)
					return ExpandedCriteriaHolder.Unknown;
				result.Operands.Add(operandResult.ExpandedCriteria);
			}
			return new ExpandedCriteriaHolder(result, false);
		}
		public object Visit(OperandValue theOperand) {
			return new ExpandedCriteriaHolder(new OperandValue(theOperand.Value), false);
		}
		public object Visit(GroupOperator theOperator) {
			CriteriaOperator result = null;
			bool requiresPostProcessing = false;
			foreach (CriteriaOperator operand in theOperator.Operands) {
				ExpandedCriteriaHolder operandResult = Process(operand);
				if (operandResult.RequiresPostProcessing)
					requiresPostProcessing = true;
				// An unknown operand is simply skipped in an And, because dropping it only loosens
				// the filter. In an Or, dropping it would tighten the filter, so the whole group
				// becomes Unknown. Example: (X Or U) gives Unknown, while (X And U) keeps X.
				if (operandResult.IsUnknown) {
					if (theOperator.OperatorType == eleminatable)
						return ExpandedCriteriaHolder.Unknown;
					else
						continue;
				}
				result = GroupOperator.Combine(theOperator.OperatorType, result, operandResult.ExpandedCriteria);
			}
			// If every operand was dropped, result stays null, and a flagged group with nothing
			// left is reported as Unknown.
			if (requiresPostProcessing && ReferenceEquals(result, null))
				return ExpandedCriteriaHolder.Unknown;
			return new ExpandedCriteriaHolder(result, requiresPostProcessing);
		}
		public object Visit(InOperator theOperator) {
			ExpandedCriteriaHolder left = Process(theOperator.LeftOperand);
			if (left.RequiresPostProcessing) return ExpandedCriteriaHolder.Unknown;
			InOperator result = new InOperator(left.ExpandedCriteria);
			bool requiresPostProcessing = false;
			foreach (CriteriaOperator operand in theOperator.Operands) {
				ExpandedCriteriaHolder operandResult = Process(operand);
				if (operandResult.RequiresPostProcessing)
				{
					// Under Or polarity any flagged item makes the whole In Unknown. Otherwise the
					// item is dropped and the result is flagged.
					if(eleminatable == GroupOperatorType.Or)
						return ExpandedCriteriaHolder.Unknown;
					requiresPostProcessing = true;
					continue;
				}
				result.Operands.Add(operandResult.ExpandedCriteria);
			}
			if (requiresPostProcessing && result.Operands.Count == 0)
				return ExpandedCriteriaHolder.Unknown;
			return new ExpandedCriteriaHolder(result, requiresPostProcessing);
		}
		public object Visit(UnaryOperator theOperator) {
			// Not swaps the roles of And and Or, so eleminatable is flipped for the operand. The
			// finally block restores it on every exit path, including exceptions.
			if (theOperator.OperatorType == UnaryOperatorType.Not) {
				GroupOperatorType groupType = eleminatable;
				switch (eleminatable) {
					case GroupOperatorType.Or:
						eleminatable = GroupOperatorType.And;
						break;
					case GroupOperatorType.And:
						eleminatable = GroupOperatorType.Or;
						break;
					default:
						// Only Or and And are ever assigned to eleminatable, so this branch is not
						// reached from the code above.
						throw new InvalidOperationException();
				}
				try {
					ExpandedCriteriaHolder operand = Process(theOperator.Operand);
					if (operand.IsUnknown)
						return ExpandedCriteriaHolder.Unknown;
					CriteriaOperator result = new UnaryOperator(theOperator.OperatorType, operand.ExpandedCriteria);
					return new ExpandedCriteriaHolder(result, operand.RequiresPostProcessing);
				} finally {
					eleminatable = groupType;
				}
			} else {
				ExpandedCriteriaHolder operand = Process(theOperator.Operand);
				if (operand.RequiresPostProcessing)
					return ExpandedCriteriaHolder.Unknown;
				CriteriaOperator result = new UnaryOperator(theOperator.OperatorType, operand.ExpandedCriteria);
				return new ExpandedCriteriaHolder(result, false);
			}
		}
		public object Visit(BinaryOperator theOperator) {
			ExpandedCriteriaHolder leftExpanded = Process(theOperator.LeftOperand);
			if (leftExpanded.RequiresPostProcessing) return ExpandedCriteriaHolder.Unknown;
			ExpandedCriteriaHolder rightExpanded = Process(theOperator.RightOperand);
			if (rightExpanded.RequiresPostProcessing) return ExpandedCriteriaHolder.Unknown;
			BinaryOperator result = new BinaryOperator(leftExpanded.ExpandedCriteria, rightExpanded.ExpandedCriteria, theOperator.OperatorType);
			// Process returns a holder with null criteria for a missing operand, so a
			// BinaryOperator with a null side fails here rather than producing a half-built
			// expression.
			if (ReferenceEquals(result.LeftOperand, null)) {
				throw new ArgumentNullException("result.LeftOperand", Res.GetString("Generator_OneOfBinaryOperatorsOperandsIsNull"));
			}
			if (ReferenceEquals(result.RightOperand, null)) {
				throw new ArgumentNullException("result.RightOperand", Res.GetString("Generator_OneOfBinaryOperatorsOperandsIsNull"));
			}
			return new ExpandedCriteriaHolder(result, false);
		}
		public object Visit(BetweenOperator theOperator) {
			ExpandedCriteriaHolder expr = Process(theOperator.TestExpression);
			// Each of the three parts is checked in turn, and any part needing post-processing
			// makes the whole range test Unknown.
			if (expr.RequiresPostProcessing) return ExpandedCriteriaHolder.Unknown;
			ExpandedCriteriaHolder from = Process(theOperator.BeginExpression);
			if (from.RequiresPostProcessing) return ExpandedCriteriaHolder.Unknown;
			ExpandedCriteriaHolder to = Process(theOperator.EndExpression);
			if (to.RequiresPostProcessing) return ExpandedCriteriaHolder.Unknown;
			CriteriaOperator result = new BetweenOperator(expr.ExpandedCriteria, from.ExpandedCriteria, to.ExpandedCriteria);
			return new ExpandedCriteriaHolder(result, false);
		}
		#endregion

		ExpandedCriteriaHolder Process(CriteriaOperator operand) {
			// A null operand gives a holder with null criteria and no post-processing flag. It is
			// not treated as Unknown.
			if (ReferenceEquals(operand, null))
				return new ExpandedCriteriaHolder(null, false);
			return (ExpandedCriteriaHolder)operand.Accept(this);
		}
		/// <summary>
		/// Holds the group type under which an unknown operand makes its parent Unknown. It starts
		/// at Or for the root and is swapped by each Not.
		/// </summary>
		GroupOperatorType eleminatable = GroupOperatorType.Or;

		/// <summary>
		/// The constructor is private, so instances only come from GetHintCriteria, and each one
		/// serves a single traversal.
		/// </summary>
		PersistentCriteriaInTransactionHintCriteriaGenerator(Session session, XPClassInfo classInfo) {
			this.Session = session;
			this.ClassInfo = classInfo;
		}
	}
}
