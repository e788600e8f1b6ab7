using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// Base of the document-database metadata providers: views of a database and columns of a
	/// collection, read through the session context with its settings options; columnQuery is the column query that
	/// SetSource gave (null: each provider picks its own).
	/// </summary>
	internal abstract class DataTypeMapper {
		/// <summary>The extra info of the views GetViews lists.</summary>
		internal static IList<string> ViewExtraInfo = new List<string>(new string[] { "____INTERNAL_TYPE", "____SOURCE_VIEW" });
		protected internal DataContext context;
		protected internal string catalogName;
		protected internal ProviderSettings options;
		protected internal ColumnQueryBase columnQuery;

		protected DataTypeMapper(DataContext context, string dbAlias) {
			this.context = context;
			catalogName = dbAlias;
			options = context.GetOptions();
		}

		public void SetSource(ColumnQueryBase source) {
			columnQuery = source;
		}

		/// <summary>A provider that lists no views gives none.</summary>
		protected internal virtual TableInfo[] GetViews(string catalog) {
			return new TableInfo[0];
		}

		protected internal abstract ColumnInfo[] GetColumns(string database, string collection);

		protected internal abstract ColumnInfo[] GetColumnsForStatement(string database, object statement);

		/// <summary>True when the reader's current row has a non-zero "ok" value at okIndex.</summary>
		internal static bool IsOk(IResponseReader reader, int okIndex) {
			object ok = reader.GetValue(okIndex);
			return ok != null && Convert.ToDouble(ok, CultureInfo.InvariantCulture) != 0d;
		}

		/// <summary>The BSON type code of a type name (case ignored); an unknown name counts as a string (2).</summary>
		internal static int ToBsonType(string typeName) {
			switch (typeName == null ? "" : typeName.ToLowerInvariant()) {
				case "double": return 1;
				case "object": case "document": return 3;
				case "array": return 4;
				case "bindata": case "binary": return 5;
				case "objectid": return 7;
				case "bool": case "boolean": return 8;
				case "date": case "datetime": return 9;
				case "null": return 10;
				case "regex": return 11;
				case "javascript": return 13;
				case "int": case "int32": case "integer": return 16;
				case "timestamp": return 17;
				case "long": case "int64": return 18;
				case "decimal": case "decimal128": return 19;
				default: return 2;
			}
		}
	}

	/// <summary>
	/// Finds the columns of a collection and their types from the documents its column query reads.
	/// </summary>
	internal sealed class DefaultMetadataProvider : DataTypeMapper {
		public DefaultMetadataProvider(DataContext context, string dbAlias) : base(context, dbAlias) {
		}

		/// <summary>
		/// The columns of the sampled documents in the order first met: nested objects give a.b
		/// columns (FlattenObjects), the first FlattenArrayCount items of an array give arr.0, ...
		/// beside the array itself. A column takes the BSON type of its values; null gives way to
		/// any type, and differing types make it a string. _id is the key.
		/// </summary>
		protected internal override ColumnInfo[] GetColumns(string database, string collection) {
			ColumnQueryBase rows = columnQuery != null ? columnQuery : new ColumnQuery(context, database, collection);
			List<string> names = new List<string>();
			Dictionary<string, int> types = new Dictionary<string, int>();
			while (rows.MoveNext()) {
				BsonElement document = rows.GetCurrent();
				for (int i = 0; i < document.GetChildCount(); i++) {
					AddColumn(document.GetChildAt(i), document.GetChildAt(i).Name, names, types);
				}
			}
			ColumnInfo[] columns = new ColumnInfo[names.Count];
			for (int i = 0; i < columns.Length; i++) {
				bool key = names[i] == "_id";
				columns[i] = new ColumnInfo(i, catalogName, database, collection, names[i], ToDataType(types[names[i]]), 0, 0, 0, false, false, false, !key, false, key, false, null, null, (Hashtable)null);
				columns[i].dataTypeName = TypeName(types[names[i]]);
			}
			return columns;
		}

		protected internal override ColumnInfo[] GetColumnsForStatement(string database, object statement) {
			return GetColumns(database, ((SqlStatement)statement).GetTableName());
		}

		private void AddColumn(BsonElement value, string name, List<string> names, Dictionary<string, int> types) {
			string separator = options.ColumnDelimiters[0].ToString();
			if (value.TypeCode == 3 && options.FlattenObjects && value.GetChildCount() > 0) {
				for (int i = 0; i < value.GetChildCount(); i++) {
					AddColumn(value.GetChildAt(i), name + separator + value.GetChildAt(i).Name, names, types);
				}
				return;
			}
			int type;
			if (!types.TryGetValue(name, out type)) {
				names.Add(name);
				types[name] = value.TypeCode;
			} else if (type == 10) {
				types[name] = value.TypeCode;
			} else if (type != value.TypeCode && value.TypeCode != 10) {
				types[name] = 2;
			}
			if (value.TypeCode == 4) {
				for (int i = 0; i < Math.Min(options.FlattenArrayCount, value.GetChildCount()); i++) {
					AddColumn(value.GetChildAt(i), name + separator + i.ToString(CultureInfo.InvariantCulture), names, types);
				}
			}
		}

		/// <summary>The BSON type name of a type code (the name DataTypeMapper.ToBsonType reads back).</summary>
		private static string TypeName(int bsonType) {
			switch (bsonType) {
				case 1: return "double";
				case 3: return "object";
				case 4: return "array";
				case 5: return "binData";
				case 7: return "objectId";
				case 8: return "bool";
				case 9: return "date";
				case 10: return "null";
				case 16: return "int";
				case 17: return "timestamp";
				case 18: return "long";
				case 19: return "decimal";
				default: return "string";
			}
		}

		/// <summary>The data type code (DbType numbering) of a BSON type code.</summary>
		private static int ToDataType(int bsonType) {
			switch (bsonType) {
				case 1: return 8;
				case 5: return 1;
				case 8: return 3;
				case 9: case 17: return 6;
				case 16: return DataTypeEnum.Integer;
				case 18: return 12;
				case 19: return 7;
				default: return DataTypeEnum.String;
			}
		}
	}
}
