/*
 * Holds connection option names as string constants, plus two data type codes in the
 * System.Data.DbType numbering, so plain int codes can be compared with casts of that enum.
 */
using System;

namespace EvdeFen.Sql {
	/// <summary>
	/// Names of the connection's database options.
	/// </summary>
	internal static class DbOptions {
		public const string SupportsMultipleCatalogs = "SupportsMultipleCatalogs";
		public const string SupportsMultipleSchemas = "SupportsMultipleSchemas";
		public const string QueryFullMetadata = "QueryFullMetadata";
		public const string AllowListExtraColumns = "AllowListExtraColumns";
		public const string SourceResolvesFunctions = "SourceResolvesFunctions";
		public const string SourceResolvesAliases = "SourceResolvesAliases";
		public const string SourceDatetimeStringFormat = "SourceDatetimeStringFormat";
		public const string ParallelPageProviderQueueSize = "ParallelPageProviderQueueSize";
	}

	/// <summary>
	/// Data type codes (the System.Data.DbType numbering).
	/// </summary>
	internal static class DataTypeEnum {
		/// <summary>
		/// Equals (int)DbType.Int32, the code SqlFormulaColumn.GetResultType gives for COUNT.
		/// </summary>
		public const int Integer = 11;
		public const int String = 16;
	}
}
