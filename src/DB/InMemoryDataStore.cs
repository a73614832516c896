/*
 * The data store over a System.Data.DataSet: a DataTable per DBTable, and per foreign key two
 * DataRelations without constraints (referenced table -> referencing rows for collections,
 * referencing table -> referenced row for references). Selects are turned into property-path
 * criteria and evaluated per row; modifications run in a batch that is committed at its end or
 * rejected as a whole.
 */
using System;
using System.Collections;
using System.Data;
using DevExpress.Data.Filtering;
using DevExpress.Data.Filtering.Helpers;
using DevExpress.Xpo.DB.Exceptions;
using DevExpress.Xpo.DB.Helpers;

namespace DevExpress.Xpo.DB {
	public class InMemoryDataStore {
		/// <summary>
		/// The store reads and writes this caller-supplied DataSet in place, and accepts or rejects
		/// its changes as a whole.
		/// </summary>
		DataSet data;
		AutoCreateOption autoCreateOption;
		/// <summary>
		/// The DBTables that UpdateSchema was given, by name, so that a foreign key's relations are
		/// made once the table it refers to comes in a later call.
		/// </summary>
		Hashtable schemaTables = new Hashtable();
		public InMemoryDataStore(DataSet data, AutoCreateOption autoCreateOption) {
			this.data = data;
			this.autoCreateOption = autoCreateOption;
		}
		protected DataSet Data { get { return data; } }
		public AutoCreateOption AutoCreateOption { get { return autoCreateOption; } }
		public UpdateSchemaResult UpdateSchema(bool dontCreateIfFirstTableNotExist, params DBTable[] tables) {
			// Only the first table is checked, and nothing is created when this returns early.
			if(dontCreateIfFirstTableNotExist && tables.Length > 0 && Data.Tables[tables[0].Name] == null)
				return UpdateSchemaResult.FirstTableNotExists;
			// None and SchemaAlreadyExists both only check existence: a missing table throws
			// SchemaCorrectionNeededException, and nothing is recorded or related.
			bool create = AutoCreateOption == AutoCreateOption.DatabaseAndSchema;
			foreach(DBTable table in tables) {
				if(!create) {
					// Without leave to create, the table must exist.
					GetTable(table.Name);
					continue;
				}
				DataTable dataTable = Data.Tables[table.Name];
				bool isNew = dataTable == null;
				if(isNew)
					dataTable = Data.Tables.Add(table.Name);
				foreach(DBColumn column in table.Columns) {
					// A column already present keeps its type and settings, even when the DBColumn
					// says otherwise.
					if(dataTable.Columns.Contains(column.Name))
						continue;
					DataColumn dataColumn = dataTable.Columns.Add(column.Name, column.ColumnType);
					if(column.IsIdentity) {
						dataColumn.AutoIncrement = true;
						dataColumn.AutoIncrementSeed = 1;
						dataColumn.AutoIncrementStep = 1;
					}
				}
				// A key is set only on tables made in this call; an existing table keeps its own
				// key.
				if(isNew && table.PrimaryKey != null)
					dataTable.PrimaryKey = GetColumns(dataTable, table.PrimaryKey.Columns);
				// A table given again under the same name replaces the earlier entry.
				schemaTables[table.Name] = table;
			}
			// Relations are rebuilt over all tables recorded so far, so a foreign key whose
			// referenced table arrives in a later call is related then. AddRelation skips
			// relations that already exist.
			if(create)
				CreateRelations();
			return UpdateSchemaResult.SchemaExists;
		}
		static DataColumn[] GetColumns(DataTable table, IList names) {
			DataColumn[] columns = new DataColumn[names.Count];
			for(int i = 0; i < columns.Length; i++)
				columns[i] = table.Columns[(string)names[i]];
			return columns;
		}
		void CreateRelations() {
			foreach(DBTable table in schemaTables.Values) {
				foreach(DBForeignKey foreignKey in table.ForeignKeys) {
					DataTable child = Data.Tables[table.Name];
					DataTable parent = Data.Tables[foreignKey.PrimaryKeyTable];
					if(child == null || parent == null)
						continue;
					DataColumn[] foreignColumns = GetColumns(child, foreignKey.Columns);
					DataColumn[] keyColumns = GetColumns(parent, foreignKey.PrimaryKeyTableKeyColumns);
					// For table Book with foreign column Author, the names are "Book_Author" and
					// "Book_Author_Collection". Dots become underscores because
					// DataRowEvaluatorContextDescriptor splits paths on '.'.
					string name = table.Name;
					foreach(string column in foreignKey.Columns)
						name += "_" + column;
					name = name.Replace('.', '_');
					// The foreign columns are the parent here, so GetChildRows from a Book row
					// finds its Author row. The second relation reverses this, so an Author row
					// finds its Books.
					AddRelation(name, foreignColumns, keyColumns);
					AddRelation(name + "_Collection", keyColumns, foreignColumns);
				}
			}
		}
		/// <summary>
		/// DataColumns are compared by reference and in order.
		/// </summary>
		static bool SameColumns(DataColumn[] left, DataColumn[] right) {
			if(left.Length != right.Length)
				return false;
			for(int i = 0; i < left.Length; i++) {
				if(left[i] != right[i])
					return false;
			}
			return true;
		}
		/// <summary>
		/// Adds the relation unless one over the same columns exists; a name already taken gets a
		/// number.
		/// </summary>
		void AddRelation(string name, DataColumn[] parentColumns, DataColumn[] childColumns) {
			// A relation over the same parent and child columns ends the call, whatever its name.
			foreach(DataRelation relation in Data.Relations) {
				if(SameColumns(relation.ParentColumns, parentColumns) && SameColumns(relation.ChildColumns, childColumns))
					return;
			}
			string uniqueName = name;
			// If "Book_Author" is taken, the next tries are "Book_Author1", then "Book_Author2".
			for(int i = 1; Data.Relations.Contains(uniqueName); i++)
				uniqueName = name + i.ToString();
			// With createConstraints false, no unique or foreign-key constraints are made, so a
			// row may refer to a missing row.
			Data.Relations.Add(new DataRelation(uniqueName, parentColumns, childColumns, false));
		}
		DataTable GetTable(string name) {
			DataTable table = Data.Tables[name];
			if(table == null)
				throw new SchemaCorrectionNeededException("The table " + name + " does not exist in the data store.");
			return table;
		}
		/// <summary>
		/// Collects the relation paths of the inner-joined nodes under node.
		/// </summary>
		static void CollectInnerJoinPaths(QueryCriteriaReprocessor reprocessor, JoinNode node, ArrayList paths) {
			// The walk goes below every sub-node, including left outer ones, but only inner nodes
			// add a path.
			foreach(JoinNode subNode in node.SubNodes) {
				if(subNode.Type == JoinType.Inner) {
					// A column with an empty name comes out as "path." and so gives the node's path.
					string path = ((OperandProperty)reprocessor.Process(new QueryOperand(subNode.GetColumn(string.Empty), subNode.Alias))).PropertyName;
					// For example, "Book_Author." becomes "Book_Author".
					paths.Add(path.Substring(0, path.Length - 1));
				}
				CollectInnerJoinPaths(reprocessor, subNode, paths);
			}
		}
		/// <summary>
		/// The current rows of the statement's table that have a row for every inner join and fit
		/// the condition.
		/// </summary>
		ArrayList FindRows(BaseStatement statement, QueryCriteriaReprocessor reprocessor, EvaluatorContextDescriptor descriptor) {
			DataTable table = GetTable(statement.TableName);
			ArrayList innerJoinPaths = new ArrayList();
			// The statement is itself a JoinNode and serves as the root of the walk.
			CollectInnerJoinPaths(reprocessor, statement, innerJoinPaths);
			CriteriaOperator condition = reprocessor.Process(statement.Condition);
			ExpressionEvaluator evaluator = object.ReferenceEquals(condition, null) ? null : new ExpressionEvaluator(descriptor, condition);
			ArrayList rows = new ArrayList();
			foreach(DataRow row in table.Rows) {
				// Rows deleted earlier in the same ModifyData batch stay in Rows marked Deleted
				// until the commit; skipping them keeps later statements from matching them.
				if(row.RowState == DataRowState.Deleted)
					continue;
				bool joined = true;
				foreach(string path in innerJoinPaths) {
					// An inner join needs a row at the end of its path; a path that breaks at any
					// step drops the row.
					if(descriptor.GetNestedContext(row, path) == null) {
						joined = false;
						break;
					}
				}
				if(joined && (evaluator == null || evaluator.Fit(row)))
					rows.Add(row);
			}
			return rows;
		}
		public SelectedData SelectData(params SelectStatement[] selects) {
			SelectStatementResult[] results = new SelectStatementResult[selects.Length];
			for(int i = 0; i < selects.Length; i++)
				results[i] = SelectData(selects[i]);
			return new SelectedData(results);
		}
		SelectStatementResult SelectData(SelectStatement select) {
			EvaluatorContextDescriptor descriptor = new DataRowEvaluatorContextDescriptor();
			QueryCriteriaReprocessor reprocessor = new QueryCriteriaReprocessor(Data, select);
			ArrayList rows = FindRows(select, reprocessor, descriptor);
			// Each group is an ArrayList of rows, one per distinct tuple of group values, listed
			// in the order each tuple first appears.
			if(select.GroupProperties.Count > 0) {
				ExpressionEvaluator[] groupEvaluators = GetEvaluators(descriptor, reprocessor, select.GroupProperties);
				ArrayList groups = new ArrayList();
				Hashtable groupsByValues = new Hashtable();
				foreach(DataRow row in rows) {
					object[] values = new object[groupEvaluators.Length];
					for(int i = 0; i < values.Length; i++)
						values[i] = groupEvaluators[i].Evaluate(row);
					InMemoryGroup key = new InMemoryGroup(values);
					ArrayList group = (ArrayList)groupsByValues[key];
					if(group == null) {
						group = new ArrayList();
						groupsByValues.Add(key, group);
						groups.Add(group);
					}
					group.Add(row);
				}
				// From here the evaluators read groups instead of rows, so sorting and operands
				// work on groups.
				descriptor = new InMemoryGroupDescriptor(descriptor);
				rows = groups;
				// The group condition filters whole groups after grouping.
				CriteriaOperator groupCondition = reprocessor.Process(select.GroupCondition);
				if(!object.ReferenceEquals(groupCondition, null)) {
					ExpressionEvaluator groupConditionEvaluator = new ExpressionEvaluator(descriptor, groupCondition);
					rows = new ArrayList();
					foreach(object group in groups) {
						if(groupConditionEvaluator.Fit(group))
							rows.Add(group);
					}
				}
			}
			// Sorting runs after filtering and grouping and before the top limit, so the limit
			// keeps the first rows in sorted order.
			if(select.SortProperties.Count > 0) {
				ArrayList sortProperties = new ArrayList();
				foreach(SortingColumn column in select.SortProperties)
					sortProperties.Add(column.Property);
				rows.Sort(new SortingComparer(GetEvaluators(descriptor, reprocessor, sortProperties), select.SortProperties));
			}
			// A limit of 0 or less keeps all rows. For example, a limit of 2 over 5 sorted rows
			// keeps the first 2.
			if(select.TopSelectedRecords > 0 && rows.Count > select.TopSelectedRecords)
				rows = rows.GetRange(0, select.TopSelectedRecords);
			// Each result row gets one value per operand, in operand order.
			ExpressionEvaluator[] operandEvaluators = GetEvaluators(descriptor, reprocessor, select.Operands);
			object[][] result = new object[rows.Count][];
			for(int i = 0; i < result.Length; i++) {
				result[i] = new object[operandEvaluators.Length];
				for(int j = 0; j < operandEvaluators.Length; j++)
					result[i][j] = operandEvaluators[j].Evaluate(rows[i]);
			}
			return new SelectStatementResult(result);
		}
		static ExpressionEvaluator[] GetEvaluators(EvaluatorContextDescriptor descriptor, QueryCriteriaReprocessor reprocessor, IList operands) {
			ExpressionEvaluator[] evaluators = new ExpressionEvaluator[operands.Count];
			for(int i = 0; i < evaluators.Length; i++)
				evaluators[i] = new ExpressionEvaluator(descriptor, reprocessor.Process((CriteriaOperator)operands[i]));
			return evaluators;
		}
		public ModificationResult ModifyData(params ModificationStatement[] dmlStatements) {
			// One identity list serves the whole batch, so a later statement can use a key an
			// earlier insert generated.
			ArrayList identities = new ArrayList();
			try {
				foreach(ModificationStatement statement in dmlStatements) {
					// An update with no columns is skipped entirely, so its expected count is not
					// checked.
					if(statement is UpdateStatement && statement.Operands.Count == 0)
						continue;
					int recordsAffected;
					if(statement is InsertStatement)
						recordsAffected = Insert((InsertStatement)statement, identities);
					else if(statement is UpdateStatement)
						recordsAffected = Update((UpdateStatement)statement, identities);
					else
						recordsAffected = Delete((DeleteStatement)statement, identities);
					// An expected count of 0 turns the check off. An update that expects 1 row but
					// finds 0, for example, throws LockingException.
					if(statement.RecordsAffected != 0 && recordsAffected != statement.RecordsAffected)
						throw new LockingException();
				}
				// Changes are accepted only after every statement in the batch has run.
				DoCommit();
			} catch {
				// RejectChanges undoes everything since the last AcceptChanges, including earlier
				// statements of this batch, and the exception is then rethrown.
				Data.RejectChanges();
				throw;
			}
			return new ModificationResult(identities.ToArray());
		}
		static object GetParameterValue(OperandValue parameter, IList identities) {
			if(parameter is IdentityValue)
				return ((OperandValue)identities[((IdentityValue)parameter).Index]).Value;
			return parameter.Value;
		}
		static void SetValue(DataRow row, string columnName, object value) {
			DataColumn column = row.Table.Columns[columnName];
			if(value == null)
				value = DBNull.Value;
			else if(column.DataType != typeof(object) && !column.DataType.IsInstanceOfType(value))
				value = Convert.ChangeType(value, column.DataType);
			row[column] = value;
		}
		static void SetValues(DataRow row, ModificationStatement statement, IList identities) {
			for(int i = 0; i < statement.Operands.Count; i++)
				SetValue(row, ((QueryOperand)statement.Operands[i]).ColumnName, GetParameterValue(statement.Parameters[i], identities));
		}
		int Insert(InsertStatement statement, ArrayList identities) {
			DataTable table = GetTable(statement.TableName);
			DataRow row = table.NewRow();
			SetValues(row, statement, identities);
			table.Rows.Add(row);
			if(!object.ReferenceEquals(statement.IdentityParameter, null)) {
				int index = statement.IdentityParameter.Index;
				// Nulls pad the list so any index can be set. For example, Index 2 on an empty
				// list adds three entries.
				while(identities.Count <= index)
					identities.Add(null);
				// The key is wrapped in an OperandValue, which GetParameterValue unwraps.
				identities[index] = new OperandValue(row[statement.IdentityColumn]);
			}
			return 1;
		}
		ArrayList FindRows(ModificationStatement statement, IList identities) {
			// The reprocessor gets the identities so that conditions can use keys generated
			// earlier in the batch.
			return FindRows(statement, new QueryCriteriaReprocessor(Data, statement, identities), new DataRowEvaluatorContextDescriptor());
		}
		int Update(UpdateStatement statement, ArrayList identities) {
			ArrayList rows = FindRows(statement, identities);
			foreach(DataRow row in rows)
				SetValues(row, statement, identities);
			return rows.Count;
		}
		int Delete(DeleteStatement statement, ArrayList identities) {
			ArrayList rows = FindRows(statement, identities);
			// Deleted rows stay in the table marked Deleted until AcceptChanges at the commit.
			foreach(DataRow row in rows)
				row.Delete();
			return rows.Count;
		}
		/// <summary>
		/// This runs inside ModifyData's try block, so an exception from an override also rejects
		/// the batch.
		/// </summary>
		protected virtual void DoCommit() {
			Data.AcceptChanges();
		}
	}
}
