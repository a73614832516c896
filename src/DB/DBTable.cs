/*
 * The shape of a table as the metadata describes it: its columns, primary key and foreign keys.
 */
using System;
using System.Collections;
using System.Collections.Specialized;

namespace DevExpress.Xpo.DB {
	/// <summary>
	/// All fields are public and writable. InMemoryDataStore uses ColumnType as the DataColumn's
	/// type and IsIdentity to number the column from 1 in steps of 1.
	/// </summary>
	public class DBColumn {
		public string Name;
		public bool IsKey;
		public bool IsIdentity;
		public Type ColumnType;
		public int Size;
		public DBColumn(string name, bool isKey, bool isIdentity, Type columnType, int size) {
			this.Name = name;
			this.IsKey = isKey;
			this.IsIdentity = isIdentity;
			this.ColumnType = columnType;
			this.Size = size;
		}
	}
	/// <summary>
	/// A DBTable's PrimaryKey may stay null, and UpdateSchema then sets no key on the DataTable.
	/// </summary>
	public class DBPrimaryKey {
		public readonly StringCollection Columns = new StringCollection();
	}
	public class DBForeignKey {
		/// <summary>
		/// Columns and PrimaryKeyTableKeyColumns pair up by position, as
		/// InMemoryDataStore.CreateRelations reads them.
		/// </summary>
		public readonly StringCollection Columns = new StringCollection();
		public readonly string PrimaryKeyTable;
		public readonly StringCollection PrimaryKeyTableKeyColumns = new StringCollection();
		public DBForeignKey(string column, string primaryKeyTable, string primaryKeyTableKeyColumn) {
			Columns.Add(column);
			PrimaryKeyTable = primaryKeyTable;
			PrimaryKeyTableKeyColumns.Add(primaryKeyTableKeyColumn);
		}
	}
	public class DBTable {
		public string Name;
		public readonly ArrayList Columns = new ArrayList();
		public DBPrimaryKey PrimaryKey;
		public readonly ArrayList ForeignKeys = new ArrayList();
		public DBTable(string name) {
			this.Name = name;
		}
		public DBColumn GetColumn(string columnName) {
			foreach(DBColumn column in Columns) {
				if(column.Name == columnName)
					return column;
			}
			return null;
		}
		public void AddColumn(DBColumn column) {
			Columns.Add(column);
		}
	}
}
