using System;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// The in-memory metadata store that connections with the same settings share, with expiry.
	/// </summary>
	internal sealed class MetadataSession {
		private readonly ConnectionAdapter connection;
		private readonly int flags;

		/// <summary>
		/// Entries expire CacheTolerance seconds (600 by default) after they were loaded.
		/// </summary>
		public MetadataSession(ConnectionAdapter connection, int flags) {
			this.connection = connection;
			this.flags = flags;
			this.tolerance = TimeSpan.TicksPerSecond * DataConvert.ToInt(connection.GetConnectionProperty("CacheTolerance"), 600);
		}

		/// <summary>The key of a table: the upper-cased catalog, schema and table, separated by '\0'.</summary>
		public static string GetTableKey(string catalog, string schema, string table) {
			return (catalog + "\0" + schema + "\0" + table).ToUpper();
		}

		/// <summary>Drops an entry: its list and what it covered.</summary>
		public void Invalidate(MetadataRequest request, string catalog, string schema, string name) {
			lock (this) {
				lists.Remove(Key(request, catalog, schema, name));
				stamps.Remove(Key(request, catalog, schema, name));
			}
		}

		/// <summary>True when the entry was loaded longer ago than the CacheTolerance seconds.</summary>
		public bool IsExpired(MetadataRequest request, string catalog, string schema, string name) {
			lock (this) {
				Stamp stamp = stamps.Get(Key(request, catalog, schema, name));
				return stamp != null && SystemClock.GetInstance().GetUtcTicks() - stamp.loaded > tolerance;
			}
		}

		/// <summary>
		/// Marks what a stored list covers, now. A list that covered everything keeps covering
		/// everything.
		/// </summary>
		public void MarkCovered(MetadataRequest request, string catalog, string schema, string[] tableTypes, RefreshMode mode) {
			lock (this) {
				string key = Key(request, catalog, schema, null);
				Stamp old = stamps.Get(key);
				stamps.Put(key, new Stamp(old != null && old.mode == RefreshMode.IncludesEverything ? old.mode : mode));
			}
		}

		public CatalogInfo[] GetCatalogs() {
			return (CatalogInfo[])Covered(MetadataRequest.Catalogs, null, null, null, typeof(CatalogInfo));
		}

		public void SaveCatalogs(CatalogInfo[] catalogs) {
			Store(MetadataRequest.Catalogs, null, null, null, catalogs, false);
		}

		public SchemaInfo[] GetSchemas(string catalog) {
			return (SchemaInfo[])Covered(MetadataRequest.Schemas, catalog, null, null, typeof(SchemaInfo));
		}

		public void SaveSchemas(string catalog, SchemaInfo[] schemas) {
			Store(MetadataRequest.Schemas, catalog, null, null, schemas, false);
		}

		/// <summary>
		/// The cached tables whose name matches the pattern (% and _ wildcards, case ignored) and
		/// whose type is one of the types (any for none).
		/// </summary>
		public TableInfo[] GetTables(string catalog, string schema, string tablePattern, string[] types) {
			return (TableInfo[])Covered(MetadataRequest.Tables, catalog, schema, tablePattern, typeof(TableInfo), types);
		}

		public void SaveTables(string catalog, string schema, string pattern, TableInfo[] tables) {
			Store(MetadataRequest.Tables, catalog, schema, null, tables, false, pattern != null);
		}

		public SpInfo[] GetProcedures(string catalog, string schema, string procedurePattern) {
			return (SpInfo[])Covered(MetadataRequest.Procedures, catalog, schema, procedurePattern, typeof(SpInfo));
		}

		public void SaveProcedures(string catalog, string schema, string pattern, SpInfo[] procedures) {
			Store(MetadataRequest.Procedures, catalog, schema, null, procedures, false, pattern != null);
		}

		public ColumnInfo[] GetColumns(string catalog, string schema, string table) {
			return (ColumnInfo[])Get(MetadataRequest.Columns, catalog, schema, table);
		}

		public void SaveColumns(string catalog, string schema, string table, ColumnInfo[] columns) {
			Store(MetadataRequest.Columns, catalog, schema, table, columns, true);
		}

		public SpParameterInfo[] GetProcedureParameters(string catalog, string schema, string procedure) {
			return (SpParameterInfo[])Get(MetadataRequest.SPParameters, catalog, schema, procedure);
		}

		public void SaveProcedureParameters(string catalog, string schema, string procedure, SpParameterInfo[] parameters) {
			Store(MetadataRequest.SPParameters, catalog, schema, procedure, parameters, true);
		}

		public IndexInfo[] GetIndexes(string catalog, string schema, string table) {
			return (IndexInfo[])Get(MetadataRequest.Indexes, catalog, schema, table);
		}

		public void SaveIndexes(string catalog, string schema, string table, IndexInfo[] indexes) {
			Store(MetadataRequest.Indexes, catalog, schema, table, indexes, true);
		}

		private readonly NameTableMap<string, Array> lists = new NameTableMap<string, Array>();
		private readonly NameTableMap<string, Stamp> stamps = new NameTableMap<string, Stamp>();
		private readonly long tolerance;

		/// <summary>When a list was loaded (clock ticks) and what it covers.</summary>
		private sealed class Stamp {
			public readonly long loaded = SystemClock.GetInstance().GetUtcTicks();
			public readonly RefreshMode mode;
			public Stamp(RefreshMode mode) {
				this.mode = mode;
			}
		}

		private static string Key(MetadataRequest request, string catalog, string schema, string name) {
			return request + "\0" + GetTableKey(catalog, schema, name);
		}

		/// <summary>
		/// Stores a list; a list of one object (columns, parameters, indexes) covers it from now.
		/// Tables and procedures of a name pattern (merge) are added to those of the schema, replacing
		/// any of the same name; those of the whole schema replace them.
		/// </summary>
		private void Store(MetadataRequest request, string catalog, string schema, string name, Array items, bool stamp, bool merge = false) {
			lock (this) {
				string key = Key(request, catalog, schema, name);
				Array old = lists.Get(key);
				if (old != null && merge) {
					WrappedList<object> merged = new WrappedList<object>();
					foreach (object item in old) {
						if (IndexOf(items, ItemName(item)) < 0) {
							merged.Add(item);
						}
					}
					merged.AddRange((object[])items);
					Array mergedArray = Array.CreateInstance(items.GetType().GetElementType(), merged.Count);
					merged.CopyTo((object[])mergedArray, 0);
					items = mergedArray;
				}
				lists.Put(key, items);
				if (stamp) {
					stamps.Put(key, new Stamp(RefreshMode.IncludesEverything));
				}
			}
		}

		private Array Get(MetadataRequest request, string catalog, string schema, string name) {
			lock (this) {
				return lists.Get(Key(request, catalog, schema, name));
			}
		}

		/// <summary>
		/// The stored list of a kind marked by MarkCovered, filtered by the name pattern (and table types);
		/// null when nothing is stored, or when the list covers only part of it and nothing matches.
		/// </summary>
		private Array Covered(MetadataRequest request, string catalog, string schema, string pattern, Type type, params string[] types) {
			lock (this) {
				Stamp stamp = stamps.Get(Key(request, catalog, schema, null));
				Array items = lists.Get(Key(request, catalog, schema, null));
				if (stamp == null || items == null) {
					return null;
				}
				WrappedList<object> matches = new WrappedList<object>();
				foreach (object item in items) {
					string tableType = item is TableInfo ? ((TableInfo)item).GetTableType() : null;
					if ((pattern == null || DataConvert.Like(ItemName(item), pattern)) && (types == null || types.Length == 0 || Array.IndexOf(types, tableType) >= 0)) {
						matches.Add(item);
					}
				}
				if (matches.Count == 0 && stamp.mode != RefreshMode.IncludesEverything) {
					return null;
				}
				Array result = Array.CreateInstance(type, matches.Count);
				matches.CopyTo((object[])result, 0);
				return result;
			}
		}

		private static string ItemName(object item) {
			return item is TableInfo ? ((TableInfo)item).GetTableName() : ((SpInfo)item).GetProcedureName();
		}

		private static int IndexOf(Array items, string name) {
			for (int i = 0; i < items.Length; i++) {
				if (DataConvert.EqualsIgnoreCase(ItemName(items.GetValue(i)), name)) {
					return i;
				}
			}
			return -1;
		}
	}
}
