using System;

using EvdeFen.Sql;

namespace App.Serialization
{
	/// <summary>
	/// Option flags for the metadata cache
	/// </summary>
	internal sealed class CacheOptions
	{
		/// <summary>
		/// Masks every capability bit of a 32-bit value.
		/// </summary>
		public static long AllFlagsMask = 4294967295L;
		public static long CacheEnabledFlag = 1L;
	}


    /// <summary>
    /// A data access class used to cache metadata information for the Exec engine (Query, Insert, Update, and Delete) as it is executing queries.
    /// This also forces the cache to build and allow the Exec engine to execute queries immediately after the connection is established
    /// </summary>
    internal class CachingDataAccess
        : EvdeFen.Sql.ProxyIDataAccess
    {
        private readonly ConnectionAdapter m_context;
        private MetadataStorageBase m_cache;
        private CacheLocator m_key;
        private EvdeFen.Sql.IDataAccess m_source;

        /// <summary>
        /// Constructor
        /// </summary>
        public CachingDataAccess(ConnectionAdapter context, EvdeFen.Sql.IDataAccess source)
            : base(context, source)
        {
            m_context = context;
            m_source = source;

        }

        /// <summary>
        /// Gets the catalogs that exist in a datastore.
        /// </summary>
        public override CatalogInfo[] GetCatalogs()
        {
            //Attempt to find metadata with caching, else query
            if (HasProperty(m_cache, CacheOptions.CacheEnabledFlag))
            {
                // Read first without any lock so repeated hits avoid lock contention.
                CatalogInfo[] results = m_cache.GetCatalogs();
                if (results != null)
                    return results;
            }
            //Either nothing cached, or we don't want to use caching and just return results
            lock (GetMetadataLock("Catalog", null, null, null))
            {
                // Checked again under the per-key lock because another thread may have filled the
                // entry while this one waited.
                CatalogInfo[] results = m_cache.GetCatalogs();
                if (results != null)
                    return results;

                results = m_source.GetCatalogs();
                // Writes to the cache take the single global lock, separate from the per-key lock,
                // so concurrent saves for different keys do not interleave.
                lock (GetLock())
                {
                    m_cache.SaveCatalogs(results);
                }

                return results;
            }
        }

        /// <summary>
        /// Gets the schemas that exist in a datastore catalog.
        /// </summary>
        public override SchemaInfo[] GetSchemas(string catalogName)
        {
            //Attempt to find metadata with caching, else query
            if (HasProperty(m_cache, CacheOptions.CacheEnabledFlag))
            {
                SchemaInfo[] results = m_cache.GetSchemas(catalogName);
                if (results != null)
                    return results;
            }
            //Either nothing cached, or we don't want to use caching and just return results
            lock (GetMetadataLock("Schema", catalogName, null, null))
            {
                SchemaInfo[] results = m_cache.GetSchemas(catalogName);
                if (results != null)
                    return results;

                results = m_source.GetSchemas(catalogName);
                lock (GetLock())
                {
                    m_cache.SaveSchemas(catalogName, results);
                }

                return results;
            }
        }

        /// <summary>
        /// Gets the tables that exist in a datastore catalog/schema.
        /// </summary>
        public override TableInfo[] GetTables(string catalogName, string schemaName, string tableName, string[] tableTypes)
        {
            //Attempt to find metadata with caching, else query
            if (HasProperty(m_cache, CacheOptions.CacheEnabledFlag))
            {
                TableInfo[] results = m_cache.GetTables(catalogName, schemaName, tableName, tableTypes);
                if (results != null)
                    return results;
            }
            //Either nothing cached, or we don't want to use caching and just return results
            lock (GetMetadataLock("Table", catalogName, schemaName, tableName))
            {
                TableInfo[] results = m_cache.GetTables(catalogName, schemaName, tableName, tableTypes);
                if (results != null)
                    return results;

                results = m_source.GetTables(catalogName, schemaName, tableName, tableTypes);
                lock (GetLock())
                {
                    m_cache.SaveTables(catalogName, schemaName, tableName, tableTypes, results);
                }

                return results;
            }
        }

        /// <summary>
        /// Gets the columns that exist in a datastore catalog/schema/table.
        /// </summary>
        public override ColumnInfo[] GetColumns(string catalogName, string schemaName, string tableName)
        {
            //Attempt to find metadata with caching, else query
            if (HasProperty(m_cache, CacheOptions.CacheEnabledFlag))
            {
                ColumnInfo[] results = m_cache.GetColumns(catalogName, schemaName, tableName);
                if (results != null)
                    return results;
            }
            //Either nothing cached, or we don't want to use caching and just return results
            lock (GetMetadataLock("Colummn", catalogName, schemaName, tableName))
            {
                ColumnInfo[] results = m_cache.GetColumns(catalogName, schemaName, tableName);
                if (results != null)
                    return results;

                results = m_source.GetColumns(catalogName, schemaName, tableName);
                lock (GetLock())
                {
                    m_cache.SaveColumns(catalogName, schemaName, tableName, results);
                }

                return results;
            }
        }

        /// <summary>
        /// Gets the unqiue indexes that exist in a datastore catalog/schema/table.
        /// </summary>
        public override IndexInfo[] GetIndexes(string catalogName, string schemaName, string tableName)
        {
            //Attempt to find metadata with caching, else query
            if (HasProperty(m_cache, CacheOptions.CacheEnabledFlag))
            {
                IndexInfo[] results = m_cache.GetIndexes(catalogName, schemaName, tableName);
                if (results != null)
                    return results;
            }
            //Either nothing cached, or we don't want to use caching and just return results
            lock (GetMetadataLock("Index", catalogName, schemaName, tableName))
            {
                IndexInfo[] results = m_cache.GetIndexes(catalogName, schemaName, tableName);
                if (results != null)
                    return results;

                results = m_source.GetIndexes(catalogName, schemaName, tableName);
                lock (GetLock())
                {
                    m_cache.SaveIndexes(catalogName, schemaName, tableName, results);
                }

                return results;
            }
        }

        /// <summary>
        /// Gets the procedures that exist in a datastore catalog/schema.
        /// </summary>
        public override SpInfo[] GetProcedures(string catalogName, string schemaName, string procedureName)
        {
            //Attempt to find metadata with caching, else query
            if (HasProperty(m_cache, CacheOptions.CacheEnabledFlag))
            {
                SpInfo[] results = m_cache.GetProcedures(catalogName, schemaName, procedureName);
                if (results != null)
                    return results;
            }
            //Either nothing cached, or we don't want to use caching and just return results
            lock (GetMetadataLock("Procedure", catalogName, schemaName, procedureName))
            {
                SpInfo[] results = m_cache.GetProcedures(catalogName, schemaName, procedureName);
                if (results != null)
                    return results;

                results = m_source.GetProcedures(catalogName, schemaName, procedureName);
                lock (GetLock())
                {
                    m_cache.SaveProcedures(catalogName, schemaName, procedureName, results);
                }

                return results;
            }
        }

        /// <summary>
        /// Gets the parameters used with a datastore procedure.
        /// </summary>
        public override SpParameterInfo[] GetProcedureParameters(string catalogName, string schemaName, string procedureName)
        {
            //Attempt to find metadata with caching, else query
            if (HasProperty(m_cache, CacheOptions.CacheEnabledFlag))
            {
                SpParameterInfo[] results = m_cache.GetProcedureParameters(catalogName, schemaName, procedureName);
                if (results != null)
                    return results;
            }
            //Either nothing cached, or we don't want to use caching and just return results
            lock (GetMetadataLock("ProcedureParameters", catalogName, schemaName, procedureName))
            {
                SpParameterInfo[] results = m_cache.GetProcedureParameters(catalogName, schemaName, procedureName);
                if (results != null)
                    return results;

                results = m_source.GetProcedureParameters(catalogName, schemaName, procedureName);
                lock (GetLock())
                {
                    m_cache.SaveProcedureParameters(catalogName, schemaName, procedureName, results);
                }

                return results;
            }
        }

        public override void Connect()
        {
            // Connect must run before any metadata call, because m_cache and m_key are only
            // assigned here and the getters dereference them.
            if (m_source == null)
                throw new DataException("MetadataCacheContext", "There is no source DataContext!");

            m_source.Connect();
            try
            {
                // The source is connected first because the storage is built from it.
                m_cache = new MetadataStorage(m_context, m_source);
            }
            catch (Exception ex)
            {
                EvdeFen.Sql.ILogger logger = m_context.GetLogger();
                if (logger != null)
                    logger.Log(EvdeFen.Sql.LOG_LEVEL.CRITICAL, "MetadataCacheContex", DataConvert.GetExceptionMessage(ex));
                //Catch all cleanup, hopefully to make DB Explorer/Discover Schema/Design Dialog experiences a little more intuitive
                throw new System.Exception(DataConvert.GetExceptionMessage(ex), ex);
            }
            // The locator is created after the cache because fine-grained locking depends on the
            // cache capabilities.
            m_key = new DictionaryCacheLocator(HasProperty(m_cache, CacheOptions.CacheEnabledFlag));
        }

        private object GetMetadataLock(string type, string catalog, string schema, string table)
        {
            return m_key.GetLockObject(type, catalog, schema, table);
        }

        private object GetLock()
        {
            return m_key.GetGlobalLockObject();
        }

        private static bool HasProperty(MetadataStorageBase cache, long capability)
        {
            // Any overlap of the capability mask with the requested bit counts as present.
            if ((cache.GetCapabilities() & capability) == 0)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Base class for key gen. implementation.
        /// </summary>
        internal abstract class CacheLocator
        {
            /// <summary>
            /// Gets the key for a type+catalog+schema+table combination.
            /// <param name="name">Type of the metadata requested.</param>
            /// <param name="catalog">Catalog name. Set this to NULL if the database does not support catalogs.</param>
            /// <param name="schema">Schema name.</param>
            /// <param name="table">Table name.</param>
            /// <returns>An object handle that uniquely represents the specified parameters. The same handle can be passed to the other lock methods when required.</returns>
            /// </summary>
            public virtual object GetLockObject(string name, string catalog, string schema, string table)
            {
                // The base locator returns null; locking on null throws ArgumentNullException, so
                // callers need a subclass that overrides this.
                return null;
            }
            /// <summary>
            /// Returns the lock used for all cache write operations.
            /// </summary>
            /// <returns>
            /// An object handle that can be locked to make it thread-safe.
            /// </returns>
            public virtual object GetGlobalLockObject()
            {
                return null;
            }

            /// <summary>
            /// Gets the normalized key
            /// </summary>
            protected virtual string BuildCacheKey(string type, string catalog, string schema, string table)
            {
                // We need case insensitive data, so just converting all to uppercase
                // is faster than using other built-in case-insensitive matching.
                System.Text.StringBuilder key = new System.Text.StringBuilder();
                // Empty or null parts contribute nothing but their separator is still appended, so
                // a null catalog and an empty catalog give the same key.
                if (!string.IsNullOrEmpty(type)) key.Append(type);
                // A '\0' separator keeps parts from running together, so "ab"+"c" and "a"+"bc"
                // produce different keys.
                key.Append('\0');
                if (!string.IsNullOrEmpty(catalog)) key.Append(catalog);
                key.Append('\0');
                if (!string.IsNullOrEmpty(schema)) key.Append(schema);
                key.Append('\0');
                if (!string.IsNullOrEmpty(table)) key.Append(table);
                key.Append('\0');
                // Upper-casing makes keys case-insensitive, so "Orders" and "ORDERS" share a key
                // and therefore a lock.
                string normalizedKey = key.ToString().ToUpper();
                return normalizedKey;
            }
        }

        /// <summary>
        /// Class that implements key generation based on fine grained locking.
        /// </summary>
        internal sealed class DictionaryCacheLocator : CacheLocator
        {
            public DictionaryCacheLocator(bool canUseFine)
            {
                this.m_UseFine = canUseFine;
            }
            private readonly bool m_UseFine;
            private readonly NameTableMap<string, object> CacheTable = new NameTableMap<string, object>();
            private static readonly object WriteLock = new object();

            /// <summary>
            /// With fine locking, one lock object per key, made on first use; otherwise the table
            /// itself serves every key.
            /// </summary>
            public override object GetLockObject(string name, string catalog, string schema, string table)
            {
                if (!m_UseFine)
                    return CacheTable;
                string key = BuildCacheKey(name, catalog, schema, table);
                lock (CacheTable)
                {
                    object lockObject = CacheTable.Get(key);
                    if (lockObject == null)
                    {
                        lockObject = new object();
                        CacheTable.Put(key, lockObject);
                    }
                    return lockObject;
                }
            }

            /// <summary>
            /// One lock for the writes of every connection, which share the cache database.
            /// </summary>
            public override object GetGlobalLockObject()
            {
                return WriteLock;
            }
        }
    }
}
