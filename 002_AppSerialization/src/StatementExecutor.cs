using System;
using System.Collections.Generic;
using System.Globalization;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// The running statement as ResultInfoWriter sees it: the pseudo tables (such as LastResultInfo)
	/// that a write leaves for later queries.
	/// </summary>
	internal interface StatementExecutor {
		bool HasTable(string name);
		void AddTable(string name, ColumnInfo[] columns);
		void SetTable(string name, MetadataRow row);
		void AddValues(SqlTable table, RowValues values);
	}

	/// <summary>
	/// The server's write errors of one command, read row by row: index, code, errmsg.
	/// </summary>
	internal interface CommandResult {
		bool MoveNext();
		object GetValue(int index);
	}

	/// <summary>
	/// The pseudo tables of a write command by name; the command gives LastResultInfo as its result.
	/// </summary>
	internal sealed class WriteResults : StatementExecutor {
		private readonly Dictionary<string, ResultTable> tables = new Dictionary<string, ResultTable>(StringComparer.OrdinalIgnoreCase);
		public bool HasTable(string name) {
			return tables.ContainsKey(name);
		}
		public void AddTable(string name, ColumnInfo[] columns) {
			tables[name] = new ResultTable(columns);
		}
		/// <summary>The row becomes the table's only row.</summary>
		public void SetTable(string name, MetadataRow row) {
			ResultTable table = tables[name];
			table.Rows.Clear();
			table.Rows.Add(row);
		}
		/// <summary>Adds a row of values in the order of the table's columns.</summary>
		public void AddValues(SqlTable table, RowValues values) {
			ResultTable target = tables[table.GetName()];
			MetadataRow row = RowFactory.Create();
			for (int i = 0; i < values.GetItemCount(); i++) {
				row.SetString(DataConvert.EscapeIdentifier(target.Columns[i].GetColumnName()), values.GetValue(i) == null ? null : Convert.ToString(values.GetValue(i), CultureInfo.InvariantCulture));
			}
			target.Rows.Add(row);
		}
		public IResultSet GetResult(string name) {
			return new TableResultSet(tables[name]);
		}
	}

	/// <summary>The writeErrors array of a write command's reply, as a CommandResult.</summary>
	internal sealed class WriteErrors : CommandResult {
		private static readonly string[] Names = new string[] { "index", "code", "errmsg" };
		private readonly BsonElement errors;
		private int position = -1;
		public WriteErrors(BsonElement errors) {
			this.errors = errors;
		}
		public bool MoveNext() {
			position++;
			return position < errors.GetChildCount();
		}
		public object GetValue(int index) {
			return errors.GetChildAt(position).FindChildByName(Names[index]).Value;
		}
	}
}
