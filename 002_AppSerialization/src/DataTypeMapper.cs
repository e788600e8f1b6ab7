using System;
using System.Collections.Generic;
using System.Globalization;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// Base of the document-database metadata providers: views of a database and columns of a
	/// collection, read through the session s with its settings o; chb is the column query that
	/// SetSource gave (null: each provider picks its own).
	/// </summary>
	internal abstract class DataTypeMapper {
		/// <summary>The extra info of the views GetViews lists.</summary>
		internal static IList<string> N = new List<string>(new string[] { "____INTERNAL_TYPE", "____SOURCE_VIEW" });
		protected internal DataContext s;
		protected internal string D;
		protected internal ProviderSettings o;
		protected internal ColumnQueryBase chb;

		protected DataTypeMapper(DataContext context, string dbAlias) {
			s = context;
			D = dbAlias;
			o = context.GetOptions();
		}

		public void SetSource(ColumnQueryBase source) {
			chb = source;
		}

		/// <summary>A provider that lists no views gives none.</summary>
		protected internal virtual TableInfo[] GetViews(string catalog) {
			return new TableInfo[0];
		}

		protected internal abstract ColumnInfo[] GetColumns(string database, string collection);

		protected internal abstract ColumnInfo[] GetColumnsForStatement(string database, object statement);

		/// <summary>True when the reader's current row has a non-zero "ok" value at okIndex.</summary>
		internal static bool v(IResponseReader reader, int okIndex) {
			object ok = reader.qm(okIndex);
			return ok != null && Convert.ToDouble(ok, CultureInfo.InvariantCulture) != 0d;
		}

		/// <summary>The BSON type code of a type name (case ignored); an unknown name counts as a string (2).</summary>
		internal static int J(string typeName) {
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

		protected internal override ColumnInfo[] GetColumns(string database, string collection) {
			throw new NotImplementedException("issue 6: discovery (columns from sampled documents)");
		}

		protected internal override ColumnInfo[] GetColumnsForStatement(string database, object statement) {
			throw new NotImplementedException("issue 6: discovery (columns from sampled documents)");
		}
	}
}
