/*
 * Presents two page providers as one page source and forwards each call to the primary or the
 * paged provider depending on usePrimary. In paged mode, AddKey does not pass its key on; it asks
 * for pages through keys of the form "CLIENTPAGE=offset:size", and offset advances with each
 * request. FetchPage moves past pages that fail with record-not-found, works out the key columns
 * from the paged provider's select statement on first use, and sends refills that were deferred.
 * It then drops rows whose key appeared in the sampled rows of the previous page.
 */
using App.Serialization;
using System;
using System.Collections.Generic;

namespace App.Serialization {
  sealed class PagedCursor : PagingBase, IPageSource {
    private static readonly string ClientPagePrefix = "CLIENTPAGE=";
    private static readonly int DefaultDuplicateCheckCount = 100;
    private readonly bool usePrimary = false;

    private int offset;
    private int pageSize;
    private bool refillPending;
    private WrappedList<string> keyColumns;

    private readonly ConnectionAdapter connection;
    private NameTableMap<string, string> previousKeys;
    private NameTableMap<string, ColumnTable> tableKeyColumns;
    private readonly IPageProvider primaryProvider;
    private readonly IPageProvider pagedProvider;
    private readonly int duplicateCheckCount;
    private Exception lastError;

    public PagedCursor(ConnectionAdapter connection, IPageProvider primary, IPageProvider paged) {
      this.offset = 0;
      // A missing Pagesize property yields -1.
      this.pageSize = DataConvert.ToInt(connection.GetConnectionProperty("Pagesize"), -1);
      this.primaryProvider = primary;
      // Both providers get this cursor under the "pageprovider" attribute.
      this.primaryProvider.Attributes.Put("pageprovider", this);
      this.pagedProvider = paged;
      this.pagedProvider.Attributes.Put("pageprovider", this);
      this.connection = connection;
      this.previousKeys = new NameTableMap<string, string>();
      this.duplicateCheckCount = DataConvert.ToInt(connection.GetConnectionProperty("DUPLICATECHECKCOUNT"), DefaultDuplicateCheckCount);
    }

    /// <summary>
    /// Empty keys are ignored. In paged mode the given key only triggers page requests and is not
    /// added itself.
    /// </summary>
    public void AddKey(string key) {
      if(DataConvert.IsNullOrEmpty(key)) {
        return;
      }
      if(this.usePrimary) {
        this.primaryProvider.AddKey(key);
        return;
      }
      this.RequestPages(this.pagedProvider);
    }

    public void Reset() {
      this.primaryProvider.Reset();
      this.pagedProvider.Reset();
    }

    public bool HasMore() {
      return this.usePrimary ? this.primaryProvider.HasMore() : this.pagedProvider.HasMore();
    }

    public string GetCursorToken() {
      return this.usePrimary ? this.primaryProvider.GetCursorToken() : this.pagedProvider.GetCursorToken();
    }

    public WrappedList<MetadataRow> FetchPage() {
      WrappedList<MetadataRow> rows;

      try {
        rows = this.usePrimary ? this.primaryProvider.FetchPage() : this.pagedProvider.FetchPage();
      }
      catch(DataException error) {
        // Errors are rethrown unless a RecordNotFoundException is in the cause chain and the
        // ThrowsKeyNotFound property is false.
        if(!DataConvert.HasCause(error, typeof(RecordNotFoundException)) || this.connection.GetBooleanProperty("ThrowsKeyNotFound", false)) {
          throw;
        }
        // Skips the failed page by recursing, whose page comes back already cleared of duplicates;
        // with no more pages an empty page is returned and the error kept for GetLastError.
        if(this.HasMore()) {
          return this.FetchPage();
        }
        else {
          rows = new WrappedList<MetadataRow>();
          this.lastError = error;
        }
      }
      // tableKeyColumns is assigned only for select statements, so for other statements this check
      // repeats on every fetch.
      if(this.tableKeyColumns == null && !this.usePrimary) {
        LoadKeyColumns();
      }
      // Set by RequestPages when the synced provider had no free capacity.
      if(this.refillPending) {
        this.RequestPages(this.usePrimary ? this.primaryProvider : this.pagedProvider);
        this.refillPending = false;
      }
      this.RemoveDuplicates(rows);
      return rows;
    }

    public WrappedList<MetadataRow> PeekPage() {
      return this.usePrimary ? this.primaryProvider.PeekPage() : this.pagedProvider.PeekPage();
    }

    public ColumnTable GetSchema() {
      return this.usePrimary ? this.primaryProvider.GetSchema() : this.pagedProvider.GetSchema();
    }

    public Exception GetLastError() {
      return this.lastError;
    }

    private void RequestPages(IPageProvider provider) {
      if(this.pagedProvider is SyncedProvider) {
        SyncedProvider synced = (SyncedProvider)provider;
        lock(synced) {
          // For example, with Capacity 4 and 1 pending request, 3 page requests are sent. With
          // none missing, the refill is left to the next FetchPage. The lock keeps the count
          // stable while requests are added, for code locking on the same provider.
          int missing = synced.Capacity - synced.Pending.Count;
          if(missing > 0) {
            for(int i = 0; i < missing; i++) {
              this.RequestPage(provider);
            }
          }
          else {
            this.refillPending = true;
          }
        }
      }
      else {
        RequestPage(provider);
      }
    }

    private void RequestPage(IPageProvider provider) {
      // Produces keys like "CLIENTPAGE=0:4096"; offset advances by pageSize (the Pagesize property)
      // after each request.
      string pageKey = MessageFormatter.Format(ClientPagePrefix + "{0}:{1}", new string[] { this.offset.ToString(), this.pageSize.ToString() });
      provider.AddKey(pageKey);
      this.offset += this.pageSize;
    }

    /// <summary>
    /// For each table in the key map, every key column must appear in the select list, either
    /// through a wildcard or by a case-insensitive name match. If any key column is missing,
    /// keyColumns is reset to null, which turns off duplicate removal.
    /// </summary>
    private void LoadKeyColumns() {
      EvdeFen.Sql.SqlStatement statement = pagedProvider.Request.GetQuery().GetStatement();

      if(statement is EvdeFen.Sql.SqlSelectStatement && !this.connection.SkipKeyDetection() && statement != null) {
        this.tableKeyColumns = this.connection.GetKeyColumns(statement);
        KeyCursor cursor = this.tableKeyColumns.GetKeyEnumerator();
        bool resolved = true;

        while(cursor.MoveNext() && resolved) {
          string key = (string)cursor.GetCurrent();
          ColumnTable columnTable = this.tableKeyColumns.Get(key);
          IndexedList<string> keyNames = new IndexedList<string>();
          for(int i = 0; i < columnTable.GetCount(); i++) {
            if(columnTable.IsKeyColumn(i)) {
              if(this.keyColumns == null) {
                this.keyColumns = new WrappedList<string>();
              }
              keyNames.Add(columnTable.GetColumnName(i));
            }
          }
          for(int i = 0; i < keyNames.Size(); i++) {
            bool matched = false;
            string keyName = keyNames.GetAt(i);
            EvdeFen.Sql.SqlCollection<EvdeFen.Sql.SqlColumn> columns = statement.GetColumns();
            for(int j = 0; j < columns.Size(); j++) {
              EvdeFen.Sql.SqlColumn sqlColumn = columns.Get(j);
              // A wildcard marks the key as matched but keeps scanning, so a later named column
              // can still apply its alias.
              if(sqlColumn is EvdeFen.Sql.SqlWildcardColumn) {
                matched = true;
              }
              else if(sqlColumn is EvdeFen.Sql.SqlGeneralColumn && DataConvert.EqualsIgnoreCase(keyName, sqlColumn.GetColumnName())) {
                if(this.connection.HasOption(EvdeFen.Sql.DbOptions.SourceResolvesAliases) && sqlColumn.HasAlias()) {
                  // The alias replaces the name in keyNames, and that is what gets added to
                  // keyColumns.
                  keyNames.SetAt(sqlColumn.GetAlias(), i);
                }
                matched = true;
                break;
              }
            }
            if(!matched) {
              this.keyColumns = null;
              resolved = false;
              break;
            }
            this.keyColumns.Add(keyNames.GetAt(i));
          }
        }
      }
    }

    /// <summary>
    /// Only a sample is checked: the first duplicateCheckCount/2 rows and the last
    /// duplicateCheckCount/2. With 100 and 300 rows, indexes 0–49 and 250–299 are checked. With 70
    /// rows, the second pass starts at 20, so rows 20–49 are checked twice. With fewer than 50
    /// rows, the second pass does not run.
    /// </summary>
    private void RemoveDuplicates(WrappedList<MetadataRow> rows) {
      if(this.keyColumns == null || rows == null) {
        return;
      }
      NameTableMap<string, string> seenKeys = new NameTableMap<string, string>();
      WrappedList<MetadataRow> duplicates = new WrappedList<MetadataRow>();
      int i;
      for(i = 0; i < rows.GetItemCount() && i < this.duplicateCheckCount / 2; i++) {
        this.CheckRow(rows, i, seenKeys, duplicates);
      }
      i = this.duplicateCheckCount / 2;
      if(rows.GetItemCount() >= i) {
        i = rows.GetItemCount() - i;
      }
      while(i < rows.GetItemCount()) {
        this.CheckRow(rows, i, seenKeys, duplicates);
        i++;
      }
      for(i = 0; i < duplicates.GetItemCount(); i++) {
        rows.Remove(duplicates.GetItemAt(i));
      }
      // Keys are compared only with the page fetched just before, because this replaces the
      // earlier set. Repeats within one page are not removed.
      this.previousKeys = seenKeys;
    }

    private void CheckRow(WrappedList<MetadataRow> rows, int index, NameTableMap<string, string> seenKeys, WrappedList<MetadataRow> duplicates) {
      MetadataRow row = rows.GetItemAt(index);
      // Schema rows, flagged by "@isschema", are never treated as duplicates.
      if(DataConvert.ToBoolean(row.GetString("@isschema"), false)) {
        return;
      }
      bool hasKey = false;
      KeyBuilder builder = new KeyBuilder();
      for(int j = 0; j < this.keyColumns.GetItemCount(); j++) {
        string keyValue = row.GetString(this.keyColumns.GetItemAt(j));
        if(!DataConvert.IsNullOrEmpty(keyValue)) {
          hasKey = true;
          builder.Append(keyValue);
        }
      }
      // A row whose key columns are all empty has no key, so it is neither recorded nor removed.
      if(!hasKey) {
        return;
      }
      string rowKey = builder.Build();
      if(this.previousKeys.ContainsKey(rowKey)) {
        // Removed once both passes are done, so no row is skipped by the index-based loops.
        duplicates.Add(row);
      }
      seenKeys.Put(rowKey, rowKey);
    }
  }
}
