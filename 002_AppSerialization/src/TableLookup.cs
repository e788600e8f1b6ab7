using System;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// The mapping of a table onto a child table of a collection (an array flattened into rows with
	/// P_id and _index). With the RELATIONAL data model, a table named collection_array whose
	/// collection's sampled documents hold an array at that path is such a table. Find gives null
	/// when the table has no mapping.
	/// </summary>
	internal sealed class TableLookup {
		public readonly string Database;
		public readonly string Collection;
		public readonly string Path;

		private TableLookup(string database, string collection, string path) {
			Database = database;
			Collection = collection;
			Path = path;
		}

		public static TableLookup Find(SqlTable table, IDataConnection connection) {
			if (!DataConvert.EqualsIgnoreCase("RELATIONAL", connection.GetConnectionProperty("DataModel"))) {
				return null;
			}
			DataContext context = ((ConnectionAdapter)connection).GetContext();
			return Resolve(context, QueryHelpers.ResolveSchema(table, context.GetOptions()), table.GetName());
		}

		/// <summary>
		/// The mapping of a table name: each '_' from the left splits it into a collection and an
		/// array path; the first split whose collection has a document with an array there wins.
		/// </summary>
		internal static TableLookup Resolve(DataContext context, string database, string name) {
			for (int i = name.IndexOf('_'); i > 0 && i < name.Length - 1; i = name.IndexOf('_', i + 1)) {
				string collection = name.Substring(0, i);
				string path = name.Substring(i + 1);
				ColumnQuery rows = new ColumnQuery(context, database, collection);
				while (rows.MoveNext()) {
					BsonElement array = ValueAssigner.FindNodeFor(rows.GetCurrent(), FieldSpec.Create(path, path));
					if (array != null && array.TypeCode == 4) {
						return new TableLookup(database, collection, path);
					}
				}
			}
			return null;
		}

		/// <summary>The document path of a child-table column in an unwound document: P_id is _id, _index stays, an item field is under the array path.</summary>
		internal string ColumnPath(string column) {
			return DataConvert.StringEquals("P_id", column) ? "_id" : DataConvert.StringEquals("_index", column) ? "_index" : Path + "." + column;
		}

		/// <summary>
		/// The statement over the collection's unwound documents: its columns, WHERE, ORDER BY
		/// and limit with the child-table columns turned into their paths.
		/// </summary>
		internal SqlSelectStatement Rewrite(SqlQueryStatement statement) {
			SqlSelectStatement select = new SqlSelectStatement(null);
			select.SetTable(new SqlTable(null, Database, Collection));
			SqlCollection<SqlColumn> columns = new SqlCollection<SqlColumn>();
			for (int i = 0; i < statement.GetColumns().Size(); i++) {
				SqlColumn column = new SqlGeneralColumn(ColumnPath(statement.GetColumns().Get(i).GetColumnName()));
				column.SetAlias(statement.GetColumns().Get(i).GetAlias());
				columns.Add(column);
			}
			select.SetColumns(columns);
			if (statement.GetCriteria() != null) {
				select.SetCriteria(Rewrite(statement.GetCriteria()));
			}
			for (int i = 0; i < statement.GetOrderBy().Size(); i++) {
				SqlOrderSpec order = statement.GetOrderBy().Get(i);
				select.GetOrderBy().Add(new SqlOrderSpec(new SqlGeneralColumn(ColumnPath(order.GetColumn().GetColumnName())), order.IsDescending()));
			}
			select.SetLimit(statement.GetLimit());
			return select;
		}

		private SqlConditionNode Rewrite(SqlConditionNode node) {
			SqlCondition condition = node as SqlCondition;
			if (condition != null) {
				return new SqlCondition(Rewrite(condition.GetLeft()), condition.GetOperator(), Rewrite(condition.GetRight()));
			}
			SqlCriteria criteria = (SqlCriteria)node;
			return new SqlCriteria(new SqlGeneralColumn(ColumnPath(criteria.GetResolvedLeftName())), criteria.GetOperator(), criteria.GetRight());
		}
	}

	/// <summary>
	/// The columns of a table found by TableLookup: P_id, _index and the fields of the array's
	/// items, typed from the sampled documents as DefaultMetadataProvider does.
	/// </summary>
	internal sealed class TableLookupMetadataProvider : DataTypeMapper {
		public TableLookupMetadataProvider(DataContext context, string catalog) : base(context, catalog) {
		}
		protected internal override ColumnInfo[] GetColumns(string catalog, string tableName) {
			TableLookup lookup = TableLookup.Resolve(context, catalog, tableName);
			WrappedList<BsonElement> items = new WrappedList<BsonElement>();
			ColumnQuery rows = new ColumnQuery(context, catalog, lookup.Collection);
			while (rows.MoveNext()) {
				BsonElement array = ValueAssigner.FindNodeFor(rows.GetCurrent(), FieldSpec.Create(lookup.Path, lookup.Path));
				for (int i = 0; array != null && i < array.GetChildCount(); i++) {
					BsonElement item = WireProtocol.Element(null, 3, null);
					BsonElement parent = NodeTreeHelper.CloneTree(rows.GetCurrent().FindChildByName("_id"));
					parent.Name = "P_id";
					item.AddChild(parent);
					item.AddChild(WireProtocol.Element("_index", 18, (long)i));
					for (int j = 0; array.GetChildAt(i).TypeCode == 3 && j < array.GetChildAt(i).GetChildCount(); j++) {
						item.AddChild(array.GetChildAt(i).GetChildAt(j));
					}
					items.Add(item);
				}
			}
			DataTypeMapper mapper = new DefaultMetadataProvider(context, catalogName);
			mapper.SetSource(new ItemRows(items));
			return mapper.GetColumns(catalog, tableName);
		}
		protected internal override ColumnInfo[] GetColumnsForStatement(string catalog, object statement) {
			return CursorMetadataProvider.StatementColumns(this, catalog, (SqlStatement)statement);
		}

		/// <summary>The item documents as the rows a metadata provider samples.</summary>
		private sealed class ItemRows : ColumnQueryBase {
			private readonly ListCursor cursor;
			public ItemRows(WrappedList<BsonElement> items) {
				cursor = new ListCursor(items);
			}
			public bool MoveNext() {
				return cursor.MoveNext();
			}
			public BsonElement GetCurrent() {
				return cursor.GetCurrent();
			}
		}
	}
}
