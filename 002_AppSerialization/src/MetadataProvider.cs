/*
 * Caches database metadata (catalogs, schemas, tables, procedures, columns, procedure parameters
 * and indexes) in a MetadataSession that is shared across provider instances through a static
 * dictionary keyed by a string built from the connection's properties. Each read first asks the
 * session whether that request has expired, so a caller that gets MetadataCacheException is
 * expected to query the database and hand the result to the matching Save method. Saves for
 * catalogs, schemas, tables and procedures also record how far each request is covered, with the
 * parent levels widened or narrowed by connection options. Column saves can split a multi-table
 * result by table, using the instance field currentTableKey, which carries over from one call to
 * the next.
 */
using System;
using EvdeFen.Sql;

namespace App.Serialization {
  /// <summary>
  /// Cache layer over a shared MetadataSession: each Get* throws MetadataCacheException when the
  /// session reports the entry as expired, and each Save* stores results and marks what they cover
  /// so later reads can be answered from the cache.
  /// </summary>
  internal class MetadataProvider:MetadataStorageBase {
    /// <summary>
    /// A cache over the session shared by the connections whose settings give the same key.
    /// </summary>
    public MetadataProvider(ConnectionAdapter connection,int sessionFlags) {
      // Both fields are used lazily: connection supplies options and the key, and sessionFlags
      // only matters when GetSession has to create a new session.
      this.connection=connection;
      this.sessionFlags=sessionFlags;
    }
    /// <summary>
    /// Returns the constant all-flags mask; the result does not depend on the connection or the
    /// session.
    /// </summary>
    public long GetCapabilities() {
      long mask=CacheOptions.AllFlagsMask;
      return mask;
    }
    /// <summary>
    /// The columns of a table, as a ColumnTable.
    /// </summary>
    public static ColumnTable GetColumnTable(IDataConnection connection,string catalogName,string schemaName,string tableName) {
      // Reads straight from the connection with default LoadOptions and bypasses the cache; a
      // connection that is not a ConnectionAdapter makes the cast throw InvalidCastException.
      return new ColumnTable(((ConnectionAdapter)connection).GetTableColumns(catalogName,schemaName,tableName,new LoadOptions()));
    }
    /// <summary>
    /// Forwards to the session only for the eight request kinds listed; any other MetadataRequest
    /// value leaves the cache unchanged.
    /// </summary>
    public void Invalidate(MetadataRequest cacheKey,string catalogName,string schemaName,string tableName) {
      MetadataSession session=GetSession();
      if (cacheKey==MetadataRequest.Catalogs) {
        session.Invalidate(MetadataRequest.Catalogs,catalogName,schemaName,tableName);
      } else if (cacheKey==MetadataRequest.Schemas) {
        session.Invalidate(MetadataRequest.Schemas,catalogName,schemaName,tableName);
      } else if (cacheKey==MetadataRequest.Tables) {
        session.Invalidate(MetadataRequest.Tables,catalogName,schemaName,tableName);
      } else if (cacheKey==MetadataRequest.Views) {
        session.Invalidate(MetadataRequest.Views,catalogName,schemaName,tableName);
      } else if (cacheKey==MetadataRequest.Procedures) {
        session.Invalidate(MetadataRequest.Procedures,catalogName,schemaName,tableName);
      } else if (cacheKey==MetadataRequest.Columns) {
        session.Invalidate(MetadataRequest.Columns,catalogName,schemaName,tableName);
      } else if (cacheKey==MetadataRequest.Indexes) {
        session.Invalidate(MetadataRequest.Indexes,catalogName,schemaName,tableName);
      } else if (cacheKey==MetadataRequest.SPParameters) {
        session.Invalidate(MetadataRequest.SPParameters,catalogName,schemaName,tableName);
      }
    }
    public CatalogInfo[] GetCatalogs() {
      MetadataSession session=GetSession();
      // Catalogs are cached as one list, so expiry is checked with no names.
      if(session.IsExpired(MetadataRequest.Catalogs,null,null,null)) throw new MetadataCacheException("Expired","Catalogs");
      CatalogInfo[] cis=session.GetCatalogs();
      return cis;
    }
    public void SaveCatalogs(CatalogInfo[] cis) {
      MetadataSession session=GetSession();
      session.SaveCatalogs(cis);
      // IncludesEverything records the whole catalog list as known, so the next GetCatalogs is
      // answered from the session.
      session.MarkCovered(MetadataRequest.Catalogs,null,null,null,RefreshMode.IncludesEverything);
    }
    public SchemaInfo[] GetSchemas(string catalogName) {
      MetadataSession session=GetSession();
      if(session.IsExpired(MetadataRequest.Schemas,catalogName,null,null)) throw new MetadataCacheException("Expired","Schemas");
      SchemaInfo[] sis=session.GetSchemas(catalogName);
      return sis;
    }
    public void SaveSchemas(string catalogName,SchemaInfo[] sis) {
      MetadataSession session=GetSession();
      // An empty result stores nothing and leaves catalog coverage alone, but the schema request
      // is still marked covered below, so an empty answer is cached as well.
      if(sis.Length>0) {
        bool multipleCatalogs=connection.GetBooleanOption(DbOptions.SupportsMultipleCatalogs,false);
        session.SaveSchemas(catalogName,sis);
        // Example: catalogName "sales" with SupportsMultipleCatalogs true gives IncludesCatalog; a
        // null catalogName, or the option false (its default), gives IncludesEverything.
        session.MarkCovered(MetadataRequest.Catalogs,null,null,null,catalogName==null||!multipleCatalogs ? RefreshMode.IncludesEverything : RefreshMode.IncludesCatalog);
      }
      session.MarkCovered(MetadataRequest.Schemas,catalogName,null,null,RefreshMode.IncludesEverything);
    }
    public TableInfo[] GetTables(string catalogName,string schemaName,string tableNamePattern,string[] types) {
      MetadataSession session=GetSession();
      // Expiry is judged by catalog and schema only; tableNamePattern and types do not take part.
      if(session.IsExpired(MetadataRequest.Tables,catalogName,schemaName,null)) throw new MetadataCacheException("Expired","Tables");
      TableInfo[] tis=session.GetTables(catalogName,schemaName,tableNamePattern,types);
      return tis;
    }
    public void SaveTables(string catalogName,string schemaName,string tableNamePattern,string[] types,TableInfo[] tis) {
      MetadataSession session=GetSession();
      if(tis.Length>0) {
        session.SaveTables(catalogName,schemaName,tableNamePattern,tis);
        // When the QueryFullMetadata option (read as a string array) lists "Tables" in any case, a
        // table listing is treated as spanning all catalogs and schemas, so both are marked fully
        // covered.
        if(DataConvert.IndexOfIgnoreCase((string[])connection.GetDbOption(DbOptions.QueryFullMetadata),"Tables")>-1) {
          session.MarkCovered(MetadataRequest.Catalogs,null,null,null,RefreshMode.IncludesEverything);
          session.MarkCovered(MetadataRequest.Schemas,null,null,null,RefreshMode.IncludesEverything);
        } else {
          // Otherwise coverage of the parents is partial when the server supports more than one
          // catalog or schema; both options default to false, which gives IncludesEverything.
          bool multipleCatalogs=connection.GetBooleanOption(DbOptions.SupportsMultipleCatalogs,false);
          bool multipleSchemas=connection.GetBooleanOption(DbOptions.SupportsMultipleSchemas,false);
          session.MarkCovered(MetadataRequest.Catalogs,null,null,null,multipleCatalogs ? RefreshMode.IncludesCatalog : RefreshMode.IncludesEverything);
          session.MarkCovered(MetadataRequest.Schemas,catalogName,null,null,multipleSchemas ? RefreshMode.IncludesCatalog : RefreshMode.IncludesEverything);
        }
      }
      // A null pattern means the listing for this catalog, schema and types is complete; any
      // pattern records only IncludesCatalog.
      session.MarkCovered(MetadataRequest.Tables,catalogName,schemaName,types,tableNamePattern==null ? RefreshMode.IncludesEverything : RefreshMode.IncludesCatalog);
    }
    public SpInfo[] GetProcedures(string catalogName,string schemaName,string procNamePattern) {
      MetadataSession session=GetSession();
      if(session.IsExpired(MetadataRequest.Procedures,catalogName,schemaName,null)) throw new MetadataCacheException("Expired","Procedures");
      SpInfo[] spis=session.GetProcedures(catalogName,schemaName,procNamePattern);
      return spis;
    }
    public void SaveProcedures(string catalogName,string schemaName,string procNamePattern,SpInfo[] spis) {
      MetadataSession session=GetSession();
      // Procedures are stored even when the array is empty, and unlike SaveTables no catalog or
      // schema coverage is recorded.
      session.SaveProcedures(catalogName,schemaName,procNamePattern,spis);
      session.MarkCovered(MetadataRequest.Procedures,catalogName,schemaName,null,procNamePattern==null ? RefreshMode.IncludesEverything : RefreshMode.IncludesCatalog);
    }
    public ColumnInfo[] GetColumns(string catalogName,string schemaName,string tableName) {
      MetadataSession session=GetSession();
      if(session.IsExpired(MetadataRequest.Columns,catalogName,schemaName,tableName)) throw new MetadataCacheException("Expired","Columns");
      ColumnInfo[] cis=session.GetColumns(catalogName,schemaName,tableName);
      return cis;
    }
    public void SaveColumns(string catalogName,string schemaName,string tableName,ColumnInfo[] cis) {
      MetadataSession session=GetSession();
      bool groupByTable;
      // Grouping is used when the result can hold columns of other tables: QueryFullMetadata lists
      // "Columns", or AllowListExtraColumns is set (default false).
      if(DataConvert.IndexOfIgnoreCase((string[])connection.GetDbOption(DbOptions.QueryFullMetadata),"Columns")>-1) {
        groupByTable=true;
      } else {
        groupByTable=connection.GetBooleanOption(DbOptions.AllowListExtraColumns,false);
      }
      if(groupByTable) {
        // Only the side effect is wanted here: each table's columns are saved separately and the
        // returned matching subset is dropped.
        GetMatchingColumns(cis,session,catalogName,schemaName,tableName);
      } else {
        // Column saves mark no coverage here.
        session.SaveColumns(catalogName,schemaName,tableName,cis);
      }
    }
    public SpParameterInfo[] GetProcedureParameters(string catalogName,string schemaName,string procName) {
      MetadataSession session=GetSession();
      // Expiry is checked for the single procedure named by procName.
      if(session.IsExpired(MetadataRequest.SPParameters,catalogName,schemaName,procName)) throw new MetadataCacheException("Expired","Procedures");
      SpParameterInfo[] spis=session.GetProcedureParameters(catalogName,schemaName,procName);
      return spis;
    }
    public void SaveProcedureParameters(string catalogName,string schemaName,string procName,SpParameterInfo[] spis) {
      MetadataSession session=GetSession();
      // Parameters, like indexes below, are stored without any coverage mark.
      session.SaveProcedureParameters(catalogName,schemaName,procName,spis);
    }
    public IndexInfo[] GetIndexes(string catalogName,string schemaName,string tableName) {
      MetadataSession session=GetSession();
      if(session.IsExpired(MetadataRequest.Indexes,catalogName,schemaName,tableName)) throw new MetadataCacheException("Expired","Indexes");
      IndexInfo[] iis=session.GetIndexes(catalogName,schemaName,tableName);
      return iis;
    }
    public void SaveIndexes(string catalogName,string schemaName,string tableName,IndexInfo[] iis) {
      MetadataSession session=GetSession();
      session.SaveIndexes(catalogName,schemaName,tableName,iis);
    }
    /// <summary>
    /// Built on first use and kept; a null or empty value makes GetCacheKey build it again. Because
    /// it is kept, later changes to connection properties do not change the session this instance
    /// uses.
    /// </summary>
    protected internal string cachedKey;
    private string GetCacheKey() {
      if(DataConvert.IsNullOrEmpty(cachedKey)) {
        cachedKey=BuildCacheKey();
      }
      return cachedKey;
    }

    /// <summary>
    /// The key is the connection's base string plus the hash of every non-string property value,
    /// upper-cased. Properties named "_persist_*" and string values never affect it. Properties for
    /// which IsSensitiveProperty is true are skipped, except, when initiateoauth is OFF, those for which IsOAuthProperty is also
    /// true.
    /// </summary>
    private string BuildCacheKey() {
      string key=connection.GetCacheKeyBase();
      // Compared case-insensitively, so "off" or "Off" also enables the OAuth exception.
      bool oauthOff=DataConvert.EqualsIgnoreCase("OFF",connection.GetConnectionProperty("initiateoauth"));
      using(ItemEnumerator<string> propNames=connection.ListConnectionPropertyNames().CreateEnumerator())
      {
        while(propNames.MoveNext()) {
          string propName=propNames.Current;
          if(propName.StartsWith("_persist_")) continue;
          bool isOAuthProperty=connection.IsOAuthProperty(propName);
          if(connection.IsSensitiveProperty(propName)&&!(oauthOff&&isOAuthProperty)) continue;
          object propValue=connection.GetTypedProperty(propName);
          // Strings never reach the key, so two connections that differ only in string settings
          // share one session.
          if(propValue is string) continue;
          // Example: a property named "timeout" holding the int 30 appends ";timeout=30", since an
          // Int32 hashes to its own value.
          key=key+";"+propName+"="+propValue.GetHashCode();
        }
      }
      // Upper-casing means keys that differ only in letter case map to the same session.
      return key.ToUpper();
    }
    
    /// <summary>
    /// Static, so every provider in the process shares it; the code here only adds entries and
    /// never removes them.
    /// </summary>
    private static NameTableMap<string,MetadataSession> sessions=new NameTableMap<string,MetadataSession>();
    /// <summary>
    /// The lookup runs under the lock: the dictionary is not safe to read while another thread
    /// adds to it, and the check keeps two threads from creating separate sessions for the same key.
    /// </summary>
    internal MetadataSession GetSession() {
      // The key is computed outside the lock, so concurrent callers may each build their own copy
      // of the string.
      string key=GetCacheKey();
      lock(sessions) {
        if(sessions.ContainsKey(key)) {
          return sessions.Get(key);
        }
        // The first caller's connection and flags create the session; later providers with the
        // same key reuse it whatever their own flags are.
        MetadataSession session=new MetadataSession(connection,sessionFlags);
        sessions.Put(key,session);
        return session;
      }
    }
    protected internal ConnectionAdapter connection;
    private int sessionFlags;
    /// <summary>
    /// Saves every table group to the session (skipped when session is null) and collects the
    /// columns of groups whose first column matches the requested names, where a null or empty name
    /// matches anything.
    /// </summary>
    private ColumnInfo[] GetMatchingColumns(ColumnInfo[] cis,MetadataSession session,string catalogName,string schemaName,string tableName) {
      WrappedList<ColumnInfo> matches=new WrappedList<ColumnInfo>();
      ColumnGroups<string,WrappedList<ColumnInfo>> groups=GroupColumnsByTable(cis);
      foreach(string key in groups.Keys) {
        WrappedList<ColumnInfo> tableColumns=groups.Get(key);
        if(session!=null) {
          // The group's first column supplies the catalog, schema and table names used as the save
          // key.
          session.SaveColumns(tableColumns.GetItemAt(0).GetCatalogName(),tableColumns.GetItemAt(0).GetSchemaName(),tableColumns.GetItemAt(0).GetTableName(),tableColumns.ToTypedArray(typeof(ColumnInfo)));
        }
        // Example: catalogName null, schemaName "dbo", tableName "Orders" matches a group whose
        // first column has schema "DBO" and table "orders", in any catalog.
        bool match=(DataConvert.IsNullOrEmpty(catalogName)||DataConvert.EqualsIgnoreCase(tableColumns.GetItemAt(0).GetCatalogName(),catalogName))&&(DataConvert.IsNullOrEmpty(schemaName)||DataConvert.EqualsIgnoreCase(tableColumns.GetItemAt(0).GetSchemaName(),schemaName))&&(DataConvert.IsNullOrEmpty(tableName)||DataConvert.EqualsIgnoreCase(tableColumns.GetItemAt(0).GetTableName(),tableName));
        if(match) matches.AddRange(tableColumns);
      }
      return matches.ToTypedArray(typeof(ColumnInfo));
    }

    /// <summary>
    /// The dictionary compares keys case-insensitively in the current culture, so table keys that
    /// differ only in case fall into one group.
    /// </summary>
    private ColumnGroups<string,WrappedList<ColumnInfo>> GroupColumnsByTable(ColumnInfo[] cis) {
      ColumnGroups<string,WrappedList<ColumnInfo>> groups=new ColumnGroups<string,WrappedList<ColumnInfo>>(StringComparer.CurrentCultureIgnoreCase);
      foreach(ColumnInfo ci in cis) {
        // A new key is built only when the row's table differs from the previous one, so runs of
        // columns from the same table reuse the key.
        if(this.currentTableKey==null) {
          this.currentTableKey=MetadataSession.GetTableKey(ci.GetCatalogName(),ci.GetSchemaName(),ci.GetTableName());
        } else if(IsDifferentTable(ci.GetCatalogName(),ci.GetSchemaName(),ci.GetTableName())) {
          this.currentTableKey=MetadataSession.GetTableKey(ci.GetCatalogName(),ci.GetSchemaName(),ci.GetTableName());
        }
        if(groups.ContainsKey(this.currentTableKey)) {
          groups.Get(this.currentTableKey).Add(ci);
        } else {
          WrappedList<ColumnInfo> list=new WrappedList<ColumnInfo>();
          list.Add(ci);
          groups.Put(this.currentTableKey,list);
        }
      }
      return groups;
    }

    /// <summary>
    /// Holds the key of the last grouped column and is not reset, so the first row of a later
    /// GroupColumnsByTable call is compared against the last key of the previous call.
    /// </summary>
    private string currentTableKey;
    /// <summary>
    /// Walks currentTableKey backwards and compares it to the upper-cased table, schema and catalog
    /// names in that order, skipping '\0' characters as separators between the parts. It returns
    /// true at the first mismatch, or when the key runs out before the names do.
    /// </summary>
    private bool IsDifferentTable(string catalogName,string schemaName,string tableName) {
      // Both indexes start at the last character: the table name is matched against the end of the
      // key, then schema and catalog further left.
      int i=tableName.Length-1;
      int j=this.currentTableKey.Length-1;
      while(i>=0) {
        if(j<0) return true;
        if(this.currentTableKey[j]=='\u0000') {
          j--;
          continue;
        }
        // Each name character is upper-cased in the current culture before comparing, so the key's
        // letters must be upper-case for a match.
        if(this.currentTableKey[j]!=char.ToUpper(tableName[i])) return true;
        i--;
        j--;
      }
      if(DataConvert.IsNullOrEmpty(schemaName)) {
        // With no schema given, a non-'\0' character still left at a position above 0 means the
        // key holds more name parts than were passed.
        return j>0&&this.currentTableKey[j]!=0;
      } else {
        i=schemaName.Length-1;
        while(i>=0) {
          if(j<0) return true;
          if(this.currentTableKey[j]=='\u0000') {
            j--;
            continue;
          }
          if(this.currentTableKey[j]!=char.ToUpper(schemaName[i])) return true;
          i--;
          j--;
        }
        if(DataConvert.IsNullOrEmpty(catalogName)) {
          // Same rule when no catalog is given: leftover key characters past the '\0' separators
          // count as a different table.
          return j>0&&this.currentTableKey[j]!=0;
        } else {
          i=catalogName.Length-1;
          while(i>=0) {
            if(j<0) return true;
            if(this.currentTableKey[j]=='\u0000') {
              j--;
              continue;
            }
            if(this.currentTableKey[j]!=char.ToUpper(catalogName[i])) return true;
            i--;
            j--;
          }
          // After all three names match, only leftover non-separator characters make the table
          // count as different.
          return j>0&&this.currentTableKey[j]!=0;
        }
      }
    }
  }
}
