using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// The running statement as ResultInfoWriter sees it: the pseudo tables (such as LastResultInfo)
	/// that a write leaves for later queries.
	/// </summary>
	internal interface StatementExecutor {
		bool HasTable(string name);
		void AddTable(ColumnInfo[] columns);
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
}
