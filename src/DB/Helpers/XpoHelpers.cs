/*
 * Turns query-level criteria back into property-path criteria that can be evaluated against a
 * DataSet. QueryCriteriaReprocessor rebuilds each operator tree node by node. It turns column
 * operands into dotted paths by finding the operand's alias in the join tree under root and naming
 * each step after the DataRelation that links the two tables. SubQueriesFinder supplies the
 * subquery nodes that this search descends into, and ReferenceElement holds the column pairs that
 * are matched against relation columns. While a subquery is rebuilt, currentBasePath holds that
 * subquery's root-based path, so names inside it come out relative to it.
 */
using System;
using System.Collections;
using System.Data;
using DevExpress.Data.Filtering;

namespace DevExpress.Xpo.DB.Helpers {
	using DevExpress.Data.Filtering;
	
	/// <summary>
	/// Collects the join node of every subquery container in one criteria tree. It never enters a
	/// found node's own condition, so deeper subqueries are reached only when GetPath searches that
	/// node in turn.
	/// </summary>
	public class SubQueriesFinder : IQueryCriteriaVisitor, ICriteriaVisitor {
		JoinNodeCollection result;
		private SubQueriesFinder() {
			this.result = new JoinNodeCollection();
		}
		/// <summary>
		/// A null criteria yields an empty collection; otherwise nodes are listed in visit order.
		/// </summary>
		public static JoinNodeCollection FindSubQueries(CriteriaOperator criteria) {
			SubQueriesFinder q = new SubQueriesFinder();
			q.Process(criteria);
			return q.result;
		}
		private void Process(CriteriaOperator criteria) {
			if(object.ReferenceEquals(criteria, null)) return;
			criteria.Accept(this);
		}
		/// <summary>
		/// Each item is cast to CriteriaOperator; null items are skipped by the single-operand
		/// overload.
		/// </summary>
		private void Process(IEnumerable criterias) {
			if(criterias == null) return;
			foreach(CriteriaOperator i in criterias) {
				Process(i);
			}
		}
		#region IQueryCriteriaVisitor Members
		object ICriteriaVisitor.Visit(BetweenOperator theOperator) {
			Process(theOperator.TestExpression);
			Process(theOperator.BeginExpression);
			Process(theOperator.EndExpression);
			return null;
		}
		object ICriteriaVisitor.Visit(BinaryOperator theOperator) {
			Process(theOperator.LeftOperand);
			Process(theOperator.RightOperand);
			return null;
		}
		object ICriteriaVisitor.Visit(UnaryOperator theOperator) {
			Process(theOperator.Operand);
			return null;
		}
		object ICriteriaVisitor.Visit(InOperator theOperator) {
			Process(theOperator.LeftOperand);
			Process(theOperator.Operands);
			return null;
		}
		object ICriteriaVisitor.Visit(GroupOperator theOperator) {
			Process(theOperator.Operands);
			return null;
		}
		object ICriteriaVisitor.Visit(OperandValue theOperand) {
			return null;
		}
		object ICriteriaVisitor.Visit(FunctionOperator theOperator) {
			Process(theOperator.Operands);
			return null;
		}
		object IQueryCriteriaVisitor.Visit(QueryOperand theOperand) {
			return null;
		}
		object IQueryCriteriaVisitor.Visit(QuerySubQueryContainer theOperand) {
			// Only the aggregate property is searched; the node is recorded but not entered.
			Process(theOperand.AggregateProperty);
			if(theOperand.Node != null)
				result.Add(theOperand.Node);
			return null;
		}
		#endregion
	}
	public class QueryCriteriaReprocessor : IQueryCriteriaVisitor, ICriteriaVisitor {
		public const string TopLevelAggregatePropertyName = "";
		readonly JoinNode root;
		readonly DataSet dataSet;
		/// <summary>
		/// Values that stand in for IdentityValue operands, looked up by their Index; the
		/// two-argument constructor leaves it null.
		/// </summary>
		IList identities;
		public QueryCriteriaReprocessor(DataSet dataSet, JoinNode root) : this(dataSet, root, null) { }
		/// <summary>
		/// Empty at top level, so names there are root-based; set to a subquery's root-based path
		/// while that subquery is rebuilt.
		/// </summary>
		string[] currentBasePath = new string[0];
		public QueryCriteriaReprocessor(DataSet dataSet, JoinNode root, IList identities) {
			this.dataSet = dataSet;
			this.root = root;
			this.identities = identities;
		}
		/// <summary>
		/// Always returns a fresh OperandValue, so the rebuilt tree shares no value operands with
		/// the input.
		/// </summary>
		object ICriteriaVisitor.Visit(OperandValue theOperand) {
			if(theOperand is IdentityValue) {
				return new OperandValue(((OperandValue)identities[((IdentityValue)theOperand).Index]).Value);
			} else
				return new OperandValue(theOperand.Value);
		}
		/// <summary>
		/// Drops the shared leading steps, then writes one "^" for each unshared base step,
		/// followed by the rest of path. Example: path [A,B,C] with base [A,D] shares one step,
		/// giving ["^","B","C"]. An empty base returns path itself.
		/// </summary>
		static string[] SubtractPath(string[] path, string[] basePath) {
			if(basePath.Length == 0) {
				return path;
			}
			int matchedItemsCount = 0;
			for(; matchedItemsCount < path.Length && matchedItemsCount < basePath.Length; matchedItemsCount++) {
				if(path[matchedItemsCount] != basePath[matchedItemsCount]) {
					break;
				}
			}
			int noMatchItemCountInPath = path.Length - matchedItemsCount;
			int noMatchItemCountInBasePath = basePath.Length - matchedItemsCount;
			string[] rez = new string[noMatchItemCountInBasePath + noMatchItemCountInPath];
			for(int i = 0; i < noMatchItemCountInBasePath; i++) {
				rez[i] = "^";
			}
			for(int i = 0; i < noMatchItemCountInPath; i++) {
				rez[i + noMatchItemCountInBasePath] = path[i + matchedItemsCount];
			}
			return rez;
		}
		string DotJoinPath(string[] path) {
			return string.Join(".", path);
		}
		string[] GetCurrentBasedPath(string alias) {
			string[] rootBasedPath = GetRootBasedPath(alias);
			string[] currentBasedPath = SubtractPath(rootBasedPath, this.currentBasePath);
			return currentBasedPath;
		}
		string GetCollectionName(JoinNode collectionRoot) {
			string[] currentBasedPath = GetCurrentBasedPath(collectionRoot.Alias);
			return DotJoinPath(currentBasedPath);
		}
		/// <summary>
		/// Example: alias path [Orders] with column Total gives "Orders.Total"; an operand whose
		/// node is the current base gives just the column name.
		/// </summary>
		string GetName(QueryOperand operand) {
			string[] currentBasedPath = GetCurrentBasedPath(operand.NodeAlias);
			if(currentBasedPath.Length > 0) {
				return DotJoinPath(currentBasedPath) + "." + operand.ColumnName;
			} else
				return operand.ColumnName;
		}
		string[] GetRootBasedPath(string alias) {
			return GetPath(root, alias);
		}
		object IQueryCriteriaVisitor.Visit(QueryOperand operand) {
			return new OperandProperty(GetName(operand));
		}
		object IQueryCriteriaVisitor.Visit(QuerySubQueryContainer container) {
			if(container.Node != null) {
				string collectionName = GetCollectionName(container.Node);
				string[] prevBasePath = currentBasePath;
				// The base is switched before the aggregate property and condition are named, so
				// their paths come out relative to this subquery. The finally block restores it
				// even on an exception, so sibling operands keep the outer base.
				currentBasePath = GetRootBasedPath(container.Node.Alias);
				try {
					// The collection path is relative to the outer base, as the evaluator enters it
					// from the current context.
					OperandProperty propertyPath = new OperandProperty(collectionName);
					CriteriaOperator property = null;
					if(!object.ReferenceEquals(container.AggregateProperty, null)) {
						if(container.AggregateProperty is QueryOperand) {
							property = new OperandProperty(GetName((QueryOperand)container.AggregateProperty));
						} else {
							// An aggregate property that is not a column operand is rebuilt too, so
							// the columns in it become paths.
							property = Process(container.AggregateProperty);
						}
					}
					CriteriaOperator condition = Process(container.Node.Condition);
					return new AggregateOperand(propertyPath, property, container.AggregateType, condition);
				} finally {
					currentBasePath = prevBasePath;
				}
			} else {
				// Without a node, the result is an aggregate over the empty top-level name, with
				// no condition.
				OperandProperty propertyPath = new OperandProperty(TopLevelAggregatePropertyName);
				CriteriaOperator property = null;
				if(!object.ReferenceEquals(container.AggregateProperty, null)) {
					if(container.AggregateProperty is QueryOperand) {
						property = new OperandProperty(GetName((QueryOperand)container.AggregateProperty));
					} else {
						property = Process(container.AggregateProperty);
					}
				}
				CriteriaOperator condition = null;
				return new AggregateOperand(propertyPath, property, container.AggregateType, condition);
			}
		}
		public CriteriaOperator Process(CriteriaOperator op) {
			if(object.ReferenceEquals(op, null)) return null;
			return (CriteriaOperator)op.Accept(this);
		}
		/// <summary>
		/// Keeps the length and order; null entries stay null.
		/// </summary>
		CriteriaOperator[] Process(System.Collections.ArrayList operands) {
			CriteriaOperator[] rez = new CriteriaOperator[operands.Count];
			for(int i = 0; i < rez.Length; i++) {
				rez[i] = Process((CriteriaOperator)operands[i]);
			}
			return rez;
		}
		object ICriteriaVisitor.Visit(BetweenOperator theOperator) {
			return new BetweenOperator(Process(theOperator.TestExpression), Process(theOperator.BeginExpression), Process(theOperator.EndExpression));
		}
		object ICriteriaVisitor.Visit(BinaryOperator theOperator) {
			return new BinaryOperator(Process(theOperator.LeftOperand), Process(theOperator.RightOperand), theOperator.OperatorType);
		}
		object ICriteriaVisitor.Visit(InOperator theOperator) {
			return new InOperator(Process(theOperator.LeftOperand), Process(theOperator.Operands));
		}
		object ICriteriaVisitor.Visit(GroupOperator theOperator) {
			return GroupOperator.Combine(theOperator.OperatorType, Process(theOperator.Operands));
		}
		object ICriteriaVisitor.Visit(UnaryOperator theOperator) {
			return new UnaryOperator(theOperator.OperatorType, Process(theOperator.Operand));
		}
		object ICriteriaVisitor.Visit(FunctionOperator theOperator) {
			return new FunctionOperator(theOperator.OperatorType, Process(theOperator.Operands));
		}
		/// <summary>
		/// The first sub-node whose subtree holds the alias wins, and its path is prefixed with the
		/// relation steps from node.
		/// </summary>
		string[] GetPathCore(JoinNode node, string alias, JoinNodeCollection subNodes) {
			foreach(JoinNode subNode in subNodes) {
				string[] subPath = GetPath(subNode, alias);
				if(subPath != null) {
					return ExpandPath(node, subNode, subPath);
				}
			}
			return null;
		}
		/// <summary>
		/// The search checks node itself first, then join sub-nodes, then subqueries in the
		/// condition. For a select statement it continues with operands, sort properties, group
		/// properties and the group condition. If an alias occurs twice, the first hit in this
		/// order decides; null means not found.
		/// </summary>
		string[] GetPath(JoinNode node, string alias) {
			if(node.Alias == alias) {
				return new string[0];
			}
			string[] rez = GetPathCore(node, alias, node.SubNodes);
			if(rez != null)
				return rez;
			rez = GetPathCore(node, alias, SubQueriesFinder.FindSubQueries(node.Condition));
			if(rez != null)
				return rez;
			SelectStatement statement = node as SelectStatement;
			if(statement != null) {
				foreach(CriteriaOperator op in statement.Operands) {
					rez = GetPathCore(node, alias, SubQueriesFinder.FindSubQueries(op));
					if(rez != null)
						return rez;
				}
				foreach(SortingColumn op in statement.SortProperties) {
					rez = GetPathCore(node, alias, SubQueriesFinder.FindSubQueries(op.Property));
					if(rez != null)
						return rez;
				}
				foreach(CriteriaOperator op in statement.GroupProperties) {
					rez = GetPathCore(node, alias, SubQueriesFinder.FindSubQueries(op));
					if(rez != null)
						return rez;
				}
				rez = GetPathCore(node, alias, SubQueriesFinder.FindSubQueries(statement.GroupCondition));
				if(rez != null)
					return rez;
			}
			return null;
		}
		/// <summary>
		/// Prefers a relation straight from node to subNode. Otherwise it looks for a sub-node of
		/// node that is subNode's parent and recurses from there. Example: relations A→B "AB" and
		/// B→C "BC" turn subPath [x] for C into ["BC",x], then ["AB","BC",x].
		/// </summary>
		string[] ExpandPath(JoinNode node, JoinNode subNode, string[] subPath) {
			DataRelation relation = FindDataRelation(node, subNode);
			if(relation != null) {
				return PrefixPath(relation.RelationName, subPath);
			}
			foreach(JoinNode subSubNode in node.SubNodes) {
				DataRelation subRelation = FindDataRelation(subSubNode, subNode);
				if(subRelation != null) {
					return ExpandPath(node, subSubNode, PrefixPath(subRelation.RelationName, subPath));
				}
			}
			// Thrown when neither a direct relation nor one found through a sub-node of node links
			// the two tables.
			throw new Exceptions.SchemaCorrectionNeededException("//TODO can't map join to dataset relations: invalid join or internal XPO error");
		}
		static string[] PrefixPath(string prefix, string[] path) {
			string[] rez = new string[path.Length + 1];
			rez[0] = prefix;
			path.CopyTo(rez, 1);
			return rez;
		}
		/// <summary>
		/// Compares column names only; the tables are checked by FindDataRelation.
		/// </summary>
		static bool GetIsReferenceContainsColumnsPair(ReferenceElement[] res, DataColumn parentColumn, DataColumn childColumn) {
			foreach(ReferenceElement refel in res) {
				if(refel.NodeColumn.ColumnName == parentColumn.ColumnName && refel.SubNodeColumn.ColumnName == childColumn.ColumnName) {
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Position i of ParentColumns is paired with position i of ChildColumns. Every such pair
		/// must appear among the references; extra references do not disqualify the relation.
		/// </summary>
		static bool GetIsRelationJoinsSubset(DataRelation relation, ReferenceElement[] references) {
			for(int i = 0; i < relation.ChildColumns.Length; i++) {
				if(!GetIsReferenceContainsColumnsPair(references, relation.ParentColumns[i], relation.ChildColumns[i])) {
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// Returns the first match in dataSet.Relations order whose parent and child table names
		/// equal the node's and subNode's, or null.
		/// </summary>
		DataRelation FindDataRelation(JoinNode node, JoinNode subNode) {
			ReferenceElement[] references = ReferenceColumnsFinder.FindJoinReferences(subNode);
			foreach(DataRelation relation in dataSet.Relations) {
				if(node.TableName == relation.ParentTable.TableName &&
					subNode.TableName == relation.ChildTable.TableName &&
					GetIsRelationJoinsSubset(relation, references)) {
					return relation;
				}
			}
			return null;
		}
	}
	/// <summary>
	/// NodeColumn is matched against a relation's parent column, and SubNodeColumn against the
	/// child column.
	/// </summary>
	public class ReferenceElement {
		public readonly QueryOperand NodeColumn;
		public readonly QueryOperand SubNodeColumn;
		public ReferenceElement(QueryOperand nodeColumn, QueryOperand subNodeColumn) {
			this.NodeColumn = nodeColumn;
			this.SubNodeColumn = subNodeColumn;
		}
	}
}
