/*
 * The statements that the generators build and a data store runs: a tree of join nodes over
 * tables, with column operands, sub-queries, sorting and grouping for selects, and parameters and
 * an expected count of touched rows for inserts, updates and deletes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DevExpress.Data.Filtering;

namespace DevExpress.Xpo.DB {
	public enum JoinType {
		Inner,
		LeftOuter
	}
	public interface ICloneable {
		object Clone();
	}
	public class JoinNodeCollection : List<JoinNode> {
	}
	public class JoinNode {
		DBTable table;
		string alias;
		JoinType type;
		CriteriaOperator condition;
		JoinNodeCollection subNodes = new JoinNodeCollection();
		public JoinNode(DBTable table, string alias, JoinType type) {
			this.table = table;
			this.alias = alias;
			this.type = type;
		}
		public string TableName { get { return table.Name; } }
		public string Alias { get { return alias; } set { alias = value; } }
		public JoinType Type { get { return type; } }
		public CriteriaOperator Condition { get { return condition; } set { condition = value; } }
		public JoinNodeCollection SubNodes { get { return subNodes; } }
		/// <summary>
		/// The table's column of that name, or a column that carries only the name where the table
		/// does not list it.
		/// </summary>
		public DBColumn GetColumn(string columnName) {
			DBColumn column = table.GetColumn(columnName);
			if(column == null)
				column = new DBColumn(columnName, false, false, typeof(object), 0);
			return column;
		}
	}
	public abstract class BaseStatement : JoinNode {
		CriteriaOperatorCollection operands = new CriteriaOperatorCollection();
		protected BaseStatement(DBTable table, string alias) : base(table, alias, JoinType.Inner) {
		}
		public CriteriaOperatorCollection Operands { get { return operands; } }
	}
	public class SortingColumn {
		CriteriaOperator property;
		SortingDirection direction;
		public SortingColumn(CriteriaOperator property, SortingDirection direction) {
			this.property = property;
			this.direction = direction;
		}
		public CriteriaOperator Property { get { return property; } }
		public SortingDirection Direction { get { return direction; } }
	}
	public class QuerySortingCollection : List<SortingColumn> {
	}
	public class SelectStatement : BaseStatement {
		QuerySortingCollection sortProperties = new QuerySortingCollection();
		CriteriaOperatorCollection groupProperties = new CriteriaOperatorCollection();
		CriteriaOperator groupCondition;
		int topSelectedRecords;
		public SelectStatement(DBTable table, string alias) : base(table, alias) {
		}
		public QuerySortingCollection SortProperties { get { return sortProperties; } }
		public CriteriaOperatorCollection GroupProperties { get { return groupProperties; } }
		public CriteriaOperator GroupCondition { get { return groupCondition; } set { groupCondition = value; } }
		public int TopSelectedRecords { get { return topSelectedRecords; } set { topSelectedRecords = value; } }
	}
	public abstract class ModificationStatement : BaseStatement {
		List<OperandValue> parameters = new List<OperandValue>();
		int recordsAffected;
		protected ModificationStatement(DBTable table, string alias) : base(table, alias) {
		}
		public List<OperandValue> Parameters { get { return parameters; } }
		public int RecordsAffected { get { return recordsAffected; } set { recordsAffected = value; } }
	}
	public class InsertStatement : ModificationStatement {
		IdentityValue identityParameter;
		string identityColumn;
		public InsertStatement(DBTable table, string alias) : base(table, alias) {
		}
		public IdentityValue IdentityParameter { get { return identityParameter; } set { identityParameter = value; } }
		public string IdentityColumn { get { return identityColumn; } set { identityColumn = value; } }
	}
	public class UpdateStatement : ModificationStatement {
		public UpdateStatement(DBTable table, string alias) : base(table, alias) {
		}
	}
	public class DeleteStatement : ModificationStatement {
		public DeleteStatement(DBTable table, string alias) : base(table, alias) {
		}
	}
	/// <summary>
	/// A column of the join node whose alias it names; a null alias names the statement's root.
	/// </summary>
	public class QueryOperand : CriteriaOperator {
		DBColumn column;
		string nodeAlias;
		public QueryOperand(DBColumn column, string nodeAlias) {
			this.column = column;
			this.nodeAlias = nodeAlias;
		}
		public string NodeAlias { get { return nodeAlias; } }
		public string ColumnName { get { return column.Name; } }
		public override object Accept(ICriteriaVisitor visitor) {
			return ((IQueryCriteriaVisitor)visitor).Visit(this);
		}
	}
	/// <summary>
	/// An aggregate over the rows of a nested select; without a node it aggregates the rows of the
	/// current group.
	/// </summary>
	public class QuerySubQueryContainer : CriteriaOperator {
		BaseStatement node;
		CriteriaOperator aggregateProperty;
		Aggregate aggregateType;
		public QuerySubQueryContainer(BaseStatement node, CriteriaOperator aggregateProperty, Aggregate aggregateType) {
			this.node = node;
			this.aggregateProperty = aggregateProperty;
			this.aggregateType = aggregateType;
		}
		public JoinNode Node { get { return node; } }
		public CriteriaOperator AggregateProperty { get { return aggregateProperty; } }
		public Aggregate AggregateType { get { return aggregateType; } }
		public override object Accept(ICriteriaVisitor visitor) {
			return ((IQueryCriteriaVisitor)visitor).Visit(this);
		}
	}
	/// <summary>
	/// Stands for the key that the insert numbered Index generates, until the store knows it.
	/// </summary>
	public class IdentityValue : OperandValue {
		int index;
		public IdentityValue(int index) : base(null) {
			this.index = index;
		}
		public int Index { get { return index; } }
	}
	public class SelectStatementResult {
		public readonly object[][] Rows;
		public SelectStatementResult(object[][] rows) {
			this.Rows = rows;
		}
	}
	public class SelectedData {
		public readonly SelectStatementResult[] ResultSet;
		public SelectedData(params SelectStatementResult[] resultSet) {
			this.ResultSet = resultSet;
		}
	}
	public class ModificationResult {
		/// <summary>
		/// The generated keys as OperandValues, by the Index of their IdentityValue.
		/// </summary>
		public object[] Identities;
		public ModificationResult(object[] identities) {
			this.Identities = identities;
		}
	}
	public enum AutoCreateOption {
		None,
		SchemaAlreadyExists,
		DatabaseAndSchema
	}
	public enum UpdateSchemaResult {
		SchemaExists,
		FirstTableNotExists
	}
}
