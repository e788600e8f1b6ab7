/*
 * Works out ColumnInfo metadata for the columns of a reader-based query. ColumnInfoResolver picks
 * a path from the column expression's runtime type. Constants get default size, precision and
 * scale from their value's data type. Formula and operation columns are built by
 * ColumnFormulaBuilder and typed through an evaluation context. Plain value columns are looked up
 * in a shared map of already-fetched table metadata, keyed by lower-cased table name.
 * CachedColumnMetadataProvider is that evaluation context and reads the same map, so formulas can
 * resolve the column references inside them; both classes rely on the map's keys being lower-cased
 * valid table names.
 */
using System;
using System.Collections.Generic;

namespace App.Serialization
{	
	/// <summary>
	/// This class is used to create Datareader based ColumnInfo objects.  
	/// These are different from those used with DataSets in that there is not as much information available.
	/// The driver does not know the length and type information beforehand, so it is not set here
	/// The hope is that the columnSize check below will be enough to pass to the FormulaEvaluationContext 
	/// so that EVAL can calc functions and constants.
	/// </summary>
	internal sealed class ColumnInfoResolver : ColumnInfoProviderBase
	{
       
		private EvdeFen.Sql.SqlStatement m_query;
        private EvdeFen.Sql.SqlTable m_table;
        private readonly NameTableMap<string, ColumnTable> m_processedTables;
        private readonly ColumnFormulaBuilder m_builder;
        private EvdeFen.Sql.FormulaEvaluationContext m_evaluationContext;
        private readonly bool m_includeResults;

        public ColumnInfoResolver(ConnectionAdapter provider, EvdeFen.Sql.SqlStatement query, NameTableMap<string, ColumnTable> processedTableMetadataCollection, bool includeResults)
		{
			m_query = query;            
            m_processedTables = processedTableMetadataCollection;
            m_builder = new ColumnFormulaBuilder();
			// The query's main table is the last fallback when a value column names no table and
			// no context table is given.
			m_table = query.GetTable();
            // The provider stores the same map instance, so formula typing and value-column lookup
            // see identical table entries.
            m_evaluationContext = new CachedColumnMetadataProvider(provider, m_table, query.GetColumns(), processedTableMetadataCollection);            
            this.m_includeResults = includeResults;
		}

		 /// <summary>
		 /// A column may be a formula, constant, operation or value column
		 /// </summary>
        public override EvdeFen.Sql.ColumnInfo GetColumnInfo(EvdeFen.Sql.SqlTable context, EvdeFen.Sql.SqlColumn expression)
		{
			EvdeFen.Sql.ColumnInfo metadata;
			// Anything that is not a formula, constant or operation column falls through to the
			// table lookup, which can return null.
			if (expression is EvdeFen.Sql.SqlFormulaColumn)
				metadata = EvaluateFormulaColumn((EvdeFen.Sql.SqlFormulaColumn)expression);
			else if (expression is EvdeFen.Sql.SqlConstantColumn)
				metadata = EvaluateConstantColumn((EvdeFen.Sql.SqlConstantColumn)expression);
			else if (expression is EvdeFen.Sql.SqlOperationColumn)
				metadata = EvaluateOperationColumn((EvdeFen.Sql.SqlOperationColumn)expression);                      			            			
			else
                metadata = EvaluateValueColumn(context, expression);                    
			return metadata;
		}

        /// <summary>
        /// Create a constant value ColumnInfo
        /// </summary>
        private EvdeFen.Sql.ColumnInfo EvaluateConstantColumn(EvdeFen.Sql.SqlConstantColumn expression)
        {
            EvdeFen.Sql.SqlValue value = expression.Evaluate();
            int columnSize = TypeSizeMapper.GetDefaultSize(value.GetDataType());
            // Precision is derived from both the value's type and the size just computed, so the
            // size must be worked out first.
            int precision = TypeSizeMapper.GetDefaultPrecision(value.GetDataType(), columnSize);
            int scale = TypeSizeMapper.GetDefaultScale(value.GetDataType());
            EvdeFen.Sql.ColumnInfo info = new EvdeFen.Sql.ColumnInfo(-1, "", "", null, null, expression.GetColumnName(), expression.GetAlias(), value.GetDataType(), 0, columnSize, precision, scale, false, false, false, true, true, false, false, null, null, null);
            return info;
        }

        private EvdeFen.Sql.ColumnInfo EvaluateOperationColumn(EvdeFen.Sql.SqlOperationColumn expression)
        {
            // The cast requires the builder to return an OperationFormula for operation columns;
            // any other result throws InvalidCastException.
            OperationFormula eval = (OperationFormula)m_builder.Build(expression);
            EvdeFen.Sql.ResultDataType dataType = eval.GetResultDataType(m_evaluationContext);
            EvdeFen.Sql.ColumnInfo info = new EvdeFen.Sql.ColumnInfo(-1, "", "", null, null, expression.GetColumnName(), expression.GetAlias(), dataType.DataType, 0, dataType.ColumnSize, dataType.Precision, dataType.Scale, false, false, false, true, true, false, false, null, null, null);
            return info;
        }

        private EvdeFen.Sql.ColumnInfo EvaluateFormulaColumn(EvdeFen.Sql.SqlFormulaColumn expression)
        {
            // Same pattern as operation columns, but the builder's result must be a
            // FormulaDefinition.
            FormulaDefinition eval = (FormulaDefinition)m_builder.Build(expression);
            EvdeFen.Sql.ResultDataType dataType = eval.GetResultDataType(m_evaluationContext);
            EvdeFen.Sql.ColumnInfo info = new EvdeFen.Sql.ColumnInfo(-1, "", "", null, null, expression.GetColumnName(), expression.GetAlias(), dataType.DataType, 0, dataType.ColumnSize, dataType.Precision, dataType.Scale, false, false, false, true, true, false, false, null, null, null);
            return info;
        }

        private EvdeFen.Sql.ColumnInfo EvaluateValueColumn(EvdeFen.Sql.SqlTable context, EvdeFen.Sql.SqlColumn expression)
        {
            EvdeFen.Sql.SqlTable table;
            // The table is chosen in order: the column's own table alias, then the context table's
            // alias, then the query's main table. Alias resolution goes through the query.
            if (expression.GetTable() != null)
                table = m_query.GetResolvedTable(expression.GetTable().GetAlias());
            else if (context != null)
                table = m_query.GetResolvedTable(context.GetAlias());
            else
                table = m_table;

            string tableName = table.GetValidName();
            // Lower-casing must match how the caller stored keys; for example "Sys_Tables" becomes
            // "sys_tables".
            string tableKey = tableName.ToLower();
            if (m_processedTables.ContainsKey(tableKey))
            {
                ColumnTable tableMetadata = m_processedTables.Get(tableKey);
                string colName = expression.GetColumnName();
                if (tableMetadata != null && tableMetadata.HasColumn(colName))
                {
                    EvdeFen.Sql.ColumnInfo colInfo = tableMetadata.FindColumn(colName);
                    // For join queries a new ColumnInfo is built from the cached one, with extra
                    // info cloned. Otherwise the cached object itself is returned and shared with
                    // the map.
                    if (m_query != null && m_query.IsJoinQuery())
                    {
                        return new EvdeFen.Sql.ColumnInfo(-1, colInfo.GetCatalogName(), colInfo.GetSchemaName(), colInfo.GetTableName(), colInfo.GetColumnName(), colInfo.GetDataType(), 0, colInfo.GetColumnSize(), colInfo.GetPrecision(), colInfo.GetScale(), false, false, false, true, false, false, false, colInfo.GetDescription(), colInfo.GetReference(), EvdeFen.Sql.InfoUtilities.CloneExtraInfo(colInfo));
                    }
                    else
                    {
                        return colInfo;
                    }
                }
                else if (this.m_includeResults)
                {
                    // An unknown column in a known table is still reported when results are
                    // included, typed as a String of size 2000 and carrying the table and column
                    // names.
                    return new EvdeFen.Sql.ColumnInfo(-1, "", "", tableName, colName, EvdeFen.Sql.DataTypeEnum.String, 0, 2000, 0, 0, false, false, false, true, true, false, false, null, null, (IList<string>)null);
                }
		    }
            // Reached when the table is not in the map, or when the column is missing and results
            // are not included.
            return null;     
        }
    }

    /// <summary>
    /// Special FormulaEvaluationContext to be used with DataReader based queries ONLY
    /// Unlike the InMemTable, the arguments to a scalar function do not produce a value.
    /// </summary>
    internal sealed class CachedColumnMetadataProvider : SourceOptions
    {
        private readonly NameTableMap<string, ColumnTable> m_processedTables;
        private readonly string m_tableName;

        public CachedColumnMetadataProvider(ConnectionAdapter context, EvdeFen.Sql.SqlTable table, EvdeFen.Sql.SqlCollection<EvdeFen.Sql.SqlColumn> columns, NameTableMap<string, ColumnTable> processedTables) : base(context, table, columns, null)
        {
            // Used for columns without a table of their own, such as function arguments written
            // without a table prefix.
            m_tableName = table.GetValidName().ToLower();
            m_processedTables = processedTables;
        }

        public override EvdeFen.Sql.ColumnInfo GetMetadata(EvdeFen.Sql.SqlColumn column)
	    {
            //Get table, this is used to match functions without a matching table
            string name = m_tableName;
            EvdeFen.Sql.SqlTable table = column.GetTable();
            if (table != null)
                name = table.GetValidName().ToLower();
        
            if (m_processedTables.ContainsKey(name))
            {
                ColumnTable collection = m_processedTables.Get(name);
                int position;
                // Aliased columns are matched by alias only, and others by column name only;
                // IndexOf yields -1 when nothing matches.
                if (column.HasAlias())
                    position = collection.IndexOf(null, column.GetAlias());
                else
                    position = collection.IndexOf(column.GetColumnName(), null);

                if (position > -1)
                    return collection.GetColumn(position);
            }
		
			// Null when the table is not in the map or the column is not found in it.
			return null;
	    }
    }
}
