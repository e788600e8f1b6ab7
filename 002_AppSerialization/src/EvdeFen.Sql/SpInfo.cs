/*
 * Holds stored procedures and their parameters as read-only records, as returned by
 * IDataAccess.GetProcedures and GetProcedureParameters. Both take their extra values as a flat
 * list that ExtraInfoBase reads in name/value pairs. If the list has an odd length, the last name
 * gets a null value. A repeated name keeps its first position but takes the later value. The
 * constructors only store their arguments, so nulls and any codes come back exactly as given.
 */
using System;
using System.Collections.Generic;

namespace EvdeFen.Sql {
	/// <summary>
	/// A stored procedure or function.
	/// </summary>
	internal class SpInfo : ExtraInfoBase {
		private readonly string catalogName;
		private readonly string schemaName;
		private readonly string procedureName;
		private readonly string procedureType;
		private readonly string description;
		/// <summary>
		/// base(extraInfo) reads the list before these fields are set: for ["owner", "x", "owner",
		/// "y"], GetExtraInfo("owner") returns "y" and ListExtraInfoNames returns one name.
		/// </summary>
		public SpInfo(string catalogName, string schemaName, string procedureName, string procedureType, string description, IList<string> extraInfo) : base(extraInfo) {
			this.catalogName = catalogName;
			this.schemaName = schemaName;
			this.procedureName = procedureName;
			this.procedureType = procedureType;
			this.description = description;
		}
		public string GetCatalogName() {
			return catalogName;
		}
		public string GetSchemaName() {
			return schemaName;
		}
		public string GetProcedureName() {
			return procedureName;
		}
		public string GetProcedureType() {
			return procedureType;
		}
		public string GetDescription() {
			return description;
		}
	}

	/// <summary>
	/// A parameter (or, with parameter type 6, a result column) of a procedure.
	/// </summary>
	internal class SpParameterInfo : ExtraInfoBase {
		private readonly int ordinal;
		private readonly string id;
		private readonly string catalogName;
		private readonly string schemaName;
		private readonly string procedureName;
		private readonly string parameterName;
		private readonly int paramType;
		private readonly int dataType;
		private readonly int columnSize;
		private readonly int precision;
		private readonly int scale;
		/// <summary>
		/// isNullable and isRequired are stored as separate flags, and the record does not keep
		/// them consistent with each other.
		/// </summary>
		private readonly bool isNullable;
		private readonly bool isRequired;
		private readonly string dataTypeName;
		private readonly string description;
		/// <summary>
		/// Sixteen arguments are matched by position; five int parameters in a row, from paramType
		/// to scale, so swapping two of them at a call site still compiles and goes unnoticed.
		/// </summary>
		public SpParameterInfo(int ordinal, string id, string catalogName, string schemaName, string procedureName, string parameterName, int paramType, int dataType, int columnSize, int precision, int scale, bool isNullable, bool isRequired, string dataTypeName, string description, IList<string> extraInfo) : base(extraInfo) {
			this.ordinal = ordinal;
			this.id = id;
			this.catalogName = catalogName;
			this.schemaName = schemaName;
			this.procedureName = procedureName;
			this.parameterName = parameterName;
			this.paramType = paramType;
			this.dataType = dataType;
			this.columnSize = columnSize;
			this.precision = precision;
			this.scale = scale;
			this.isNullable = isNullable;
			this.isRequired = isRequired;
			this.dataTypeName = dataTypeName;
			this.description = description;
		}
		public int GetOrdinal() {
			return ordinal;
		}
		public string GetId() {
			return id;
		}
		public string GetCatalogName() {
			return catalogName;
		}
		public string GetSchemaName() {
			return schemaName;
		}
		public string GetProcedureName() {
			return procedureName;
		}
		public string GetParameterName() {
			return parameterName;
		}
		public int GetParamType() {
			return paramType;
		}
		public int GetDataType() {
			return dataType;
		}
		public int GetColumnSize() {
			return columnSize;
		}
		public int GetPrecision() {
			return precision;
		}
		public int GetScale() {
			return scale;
		}
		public bool GetIsNullable() {
			return isNullable;
		}
		public bool GetIsRequired() {
			return isRequired;
		}
		public string GetDataTypeName() {
			return dataTypeName;
		}
		public string GetDescription() {
			return description;
		}
	}
}
