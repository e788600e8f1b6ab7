/*
 * Turns a table's column metadata into primary-key index rows. The connection and the catalog,
 * schema and table names are read from the load context, and the table's columns are fetched. For
 * each key column, index fields are set on the context and the row is ended with NextRow. All key
 * columns share one index name built from the upper-cased table name. Failures while reading
 * columns or writing rows are rethrown as a DataException with the original as its inner
 * exception.
 */
using System;
using EvdeFen.Sql;
using App.Serialization;

namespace App.Serialization {
  internal class PrimaryKeyMetadataLoader : IMetadataLoader {
    private LoadContext context;
    private ConnectionAdapter connection;

    public string GetTypeName() {
      return null;
    }

    public void LoadPrimaryKeys(LoadContext context) {
      this.context = context;
      // The cast sits outside the try, so a wrong object type is not wrapped in DataException.
      this.connection = (ConnectionAdapter)context.GetObject("connection");

      string catalogName = this.context.GetString("catalogName");
      string schemaName = this.context.GetString("schemaName");
      string tableName = this.context.GetString("tableName");

      try {
        LoadOptions options = new LoadOptions();
        ColumnInfo[] columns = this.connection.GetTableColumns(catalogName, schemaName, tableName, options);
        int i = 0;
        int num = columns.Length;
        while(i < num) {
          ColumnInfo columnInfo = columns[i];
          if(columnInfo.GetIsKey()) {
            // For example, table "orders" gives "ORDERS_PRIMARYKEY".
            context.SetValue("IndexName", columnInfo.GetTableName().ToUpper() + "_PRIMARYKEY");
            context.SetValue("ColumnName", columnInfo.GetColumnName());
            context.SetValue("BaseCatalogName", columnInfo.GetCatalogName());
            context.SetValue("BaseSchemaName", columnInfo.GetSchemaName());
            context.SetValue("TableName", columnInfo.GetTableName());
            context.SetValue("IsKey", "true");
            context.SetValue("IsUnique", "true");
            context.SetValue("IndexType", "3");
            // Values set before NextRow belong to the current key column's row; non-key columns
            // produce no row.
            context.NextRow();
          }
          i++;
        }
        return;
      }
      catch(Exception ex) {
        throw new DataException("Core", DataConvert.GetExceptionMessage(ex), ex);
      }
    }
  }
}
