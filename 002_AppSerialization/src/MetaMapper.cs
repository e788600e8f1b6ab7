/*
 * Converts database metadata records to and from flat rows: each mapper's ToRow lays an info
 * object out as RowValues in the order of its Columns array, and FromResultSet rebuilds the object
 * by reading the same ordinals back. The generic base supplies readers that turn database nulls
 * into caller-chosen defaults, plus the XML form used for the ExtraInfo column in both directions.
 * Three further classes hold column layouts only, with no conversion code. DualTableQuery answers
 * a select against DUAL by running it over a one-row, one-column table that is built once and
 * shared by every instance.
 */
using System;
namespace App.Serialization {
	using EvdeFen.Sql;
	using System;
	using System.Collections;

	/// <summary>
	/// Base for the mappers; TInfo is the record type rebuilt from a row. Each subclass has to keep
	/// three things in step: the ordinal given to each FieldDescriptor, that descriptor's position
	/// in Columns, and the position of its value in ToRow. FromResultSet reads by those ordinals,
	/// so moving one column without the other two shifts every later value into the wrong field.
	/// </summary>
	abstract internal class MetaMapper<TInfo> {
		public abstract FieldDescriptor[] GetColumns();
		public abstract RowValues ToRow(object item);
		public abstract TInfo FromResultSet(IResultSet resultSet);
		/// <summary>
		/// Asks the result set to return the cell as a string and casts the result; a null comes
		/// back as null.
		/// </summary>
		protected internal string ReadString(IResultSet resultSet, int index) {
			string value = (string)resultSet.GetValue(index, DataTypeEnum.String);
			return value;
		}
		/// <summary>
		/// Folds DBNull.Value into null so that ReadInt and ReadBool need only one test before
		/// falling back to their default.
		/// </summary>
		protected internal object ReadValue(IResultSet resultSet, int index) {
			object value = resultSet.GetValue(index);
			if (value == null || value == System.DBNull.Value) {
				return null;
			}
			return value;
		}
		/// <summary>
		/// A missing cell gives defaultValue without parsing. Any other value is expected to arrive
		/// as a string, which goes to DataConvert.ToInt together with the same default. For
		/// example, ColumnMapper gets 255 when ColumnSize is NULL.
		/// </summary>
		protected internal int ReadInt(IResultSet resultSet, int index, int defaultValue) {
			object value = ReadValue(resultSet, index);
			if (value == null) {
				return defaultValue;
			}
			return DataConvert.ToInt((string) value, defaultValue);
		}
		/// <summary>
		/// Same pattern as ReadInt, using DataConvert.ToBoolean. ColumnMapper passes true for
		/// IsNullable, so a NULL cell there reads as nullable, while its other flags default to
		/// false.
		/// </summary>
		protected internal bool ReadBool(IResultSet resultSet, int index, bool defaultValue) {
			object value = ReadValue(resultSet, index);
			if (value == null) {
				return defaultValue;
			}
			return DataConvert.ToBoolean((string) value, defaultValue);
		}
		/// <summary>
		/// Returns defaultValue only when ReadString yields null. Every call in this document
		/// passes null as the default, so a missing string stays null.
		/// </summary>
		protected internal string ReadStringOr(IResultSet resultSet, int index, string defaultValue) {
			string value = ReadString(resultSet, index);
			if (value == null) {
				return defaultValue;
			}
			return value;
		}
		/// <summary>
		/// Null or empty XML gives a null bag rather than an empty one, so a record saved with no
		/// extra info comes back with null. Otherwise the builder is pointed at /Root/Info, which
		/// is the element path that BuildExtraInfoXml writes.
		/// </summary>
		protected internal PropertyBag BuildExtraInfo(string xml) {
			if (DataConvert.IsNullOrEmpty(xml)) {
				return null;
			}
			PropertyBagBuilder builder = new PropertyBagBuilder();
			builder.SetPath("/Root/Info");
			builder.Parse(xml);
			return builder.GetPropertyBag();
		}
		/// <summary>
		/// List form of BuildExtraInfo, with the same null-on-empty rule and path. The catalog,
		/// table, procedure and procedure-parameter mappers read extra info through this method;
		/// the schema, column and index mappers use the property-bag form.
		/// </summary>
		protected internal WrappedList<string> BuildExtraInfoList(string xml) {
			if (DataConvert.IsNullOrEmpty(xml)) {
				return null;
			}
			ItemListBuilder builder = new ItemListBuilder();
			builder.SetPath("/Root/Info");
			builder.Parse(xml);
			return builder.GetItems();
		}
		/// <summary>
		/// Produces &lt;Root&gt;, then one &lt;Info name="N"&gt;V&lt;/Info&gt; element per name,
		/// then any subclass output, then &lt;/Root&gt;. An item that lists no names therefore
		/// still gives "&lt;Root&gt;&lt;/Root&gt;" from the base class rather than null.
		/// </summary>
		protected internal string BuildExtraInfoXml(TInfo item) {
			// The cast lets any TInfo be tried as IExtraInfo. A null item gives
			// null; an item that does not implement IExtraInfo throws here.
			IExtraInfo extraInfo = (IExtraInfo)item;
			if (extraInfo == null) {
				return null;
			}
			TextBuilder xml = new TextBuilder();
			xml.Append("<Root>");
			string[] names = extraInfo.ListExtraInfoNames();
			// Elements appear in the order ListExtraInfoNames returns them. The name goes into a
			// quoted attribute and the value into element text, and both pass through
			// DataConvert.EscapeXmlText first.
			foreach (string name in names) {
				string value = extraInfo.GetExtraInfo(name);
				xml.Append("<Info").Append(" name").Append("=")
						.Append("\"")
						.Append(DataConvert.EscapeXmlText(name))
						.Append("\"")
						.Append(">");
				xml.Append(DataConvert.EscapeXmlText(value));
				xml.Append("</Info>");
			}
			// The hook runs after the Info elements and before the closing tag, so whatever an
			// override appends stays inside the Root element.
			this.WriteExtraInfo(item, xml);
			xml.Append("</Root>");
			return xml.ToString();
		}
		/// <summary>
		/// Extension point called from BuildExtraInfoXml; the base version adds nothing.
		/// ProcedureParameterMapper overrides it.
		/// </summary>
		protected internal virtual void WriteExtraInfo(TInfo item, TextBuilder xml) {
		}
	}
}

namespace App.Serialization {
	using System;
	using System.Collections;
	using EvdeFen.Sql;

	/// <summary>
	/// Catalog rows have three cells: name, extra-info XML and the element-type tag.
	/// </summary>
	internal sealed class CatalogMapper : MetaMapper<CatalogInfo>{
		/// <summary>
		/// The second constructor argument is the ordinal. It equals the descriptor's index in
		/// Columns and the position of its value in ToRow.
		/// </summary>
		public static FieldDescriptor CatalogNameColumn = new FieldDescriptor("CatalogName", 0);
		/// <summary>
		/// Unlike the other descriptors, the extra-info column passes DataTypeEnum.String and 65535
		/// explicitly, because it carries the XML text from BuildExtraInfoXml.
		/// </summary>
		public static FieldDescriptor ExtraInfoColumn = new FieldDescriptor("ExtraInfo",1,DataTypeEnum.String,65535);
		public static FieldDescriptor ElementTypeColumn = new FieldDescriptor("ElementType",2);
		public static FieldDescriptor[] Columns = new FieldDescriptor[]{CatalogNameColumn,ExtraInfoColumn,ElementTypeColumn};
		public override FieldDescriptor[] GetColumns() {
			return Columns;
		}
		/// <summary>
		/// Values are added in Columns order. The last cell is the fixed tag "Catalog" rather than
		/// a property of the item.
		/// </summary>
		public override RowValues ToRow(object item) {
			CatalogInfo info = (CatalogInfo)item;
			RowValues row = new RowValues();
			row.Add(info.GetCatalogName());
			row.Add(BuildExtraInfoXml(info));
			row.Add("Catalog");
			return row;
		}
		/// <summary>
		/// The element-type cell is not read back. Extra info comes back as a list of strings, or
		/// null when the cell was empty.
		/// </summary>
		public override CatalogInfo FromResultSet(IResultSet resultSet) {
			string catalogName = ReadStringOr(resultSet, CatalogNameColumn.Ordinal, null);
			WrappedList<string> extraInfo = BuildExtraInfoList(ReadStringOr(resultSet, ExtraInfoColumn.Ordinal, null));
			CatalogInfo info = new CatalogInfo(catalogName, extraInfo);
			return info;
		}
    }
}

namespace App.Serialization {
	using EvdeFen.Sql;
	using System;
	using System.Collections;
	/// <summary>
	/// Schema rows have four cells: catalog, schema, extra-info XML and the element-type tag.
	/// </summary>
	internal sealed class SchemaMapper : MetaMapper<SchemaInfo>{
		public static FieldDescriptor CatalogNameColumn = new FieldDescriptor("CatalogName", 0);
		public static FieldDescriptor SchemaNameColumn = new FieldDescriptor("SchemaName",1);
		public static FieldDescriptor ExtraInfoColumn = new FieldDescriptor("ExtraInfo",2,DataTypeEnum.String,65535);
		public static FieldDescriptor ElementTypeColumn = new FieldDescriptor("ElementType",3);
		public static FieldDescriptor[] Columns = new FieldDescriptor[]{CatalogNameColumn,SchemaNameColumn,ExtraInfoColumn,ElementTypeColumn};
		public override FieldDescriptor[] GetColumns() {
			return Columns;
		}
		/// <summary>
		/// Four values in Columns order, ending with the fixed tag "Schema".
		/// </summary>
		public override RowValues ToRow(object item) {
			SchemaInfo info = (SchemaInfo)item;
			RowValues row = new RowValues();
			row.Add(info.GetCatalogName());
			row.Add(info.GetSchemaName());
			row.Add(BuildExtraInfoXml(info));
			row.Add("Schema");
			return row;
		}
		/// <summary>
		/// Unlike CatalogMapper, this mapper rebuilds extra info as a PropertyBag.
		/// </summary>
		public override SchemaInfo FromResultSet(IResultSet resultSet) {
			string catalogName = ReadStringOr(resultSet, CatalogNameColumn.Ordinal, null);
			string schemaName = ReadStringOr(resultSet, SchemaNameColumn.Ordinal, null);
			PropertyBag extraInfo = BuildExtraInfo(ReadStringOr(resultSet, ExtraInfoColumn.Ordinal, null));
			SchemaInfo info = new SchemaInfo(catalogName, schemaName, extraInfo);
			return info;
		}
    }
}

namespace App.Serialization {
	using System;
	using System.Collections;
	using EvdeFen.Sql;
	/// <summary>
	/// Table rows have nine cells, with the extra-info XML at ordinal 7 and the element-type tag at
	/// 8.
	/// </summary>
	internal sealed class TableMapper : MetaMapper<TableInfo>{
		public static FieldDescriptor CatalogNameColumn = new FieldDescriptor("CatalogName", 0);
		public static FieldDescriptor SchemaNameColumn = new FieldDescriptor("SchemaName",1);
		public static FieldDescriptor NameColumn = new FieldDescriptor("Name",2);
		public static FieldDescriptor TypeColumn = new FieldDescriptor("Type",3);
		public static FieldDescriptor PropertiesColumn = new FieldDescriptor("Properties",4);
		public static FieldDescriptor RemarkColumn = new FieldDescriptor("Remark",5);
		public static FieldDescriptor IsHiddenColumn = new FieldDescriptor("IsHidden",6);
		public static FieldDescriptor ExtraInfoColumn = new FieldDescriptor("ExtraInfo",7,DataTypeEnum.String,65535);
		public static FieldDescriptor ElementTypeColumn = new FieldDescriptor("ElementType",8);
		public static FieldDescriptor[] Columns = new FieldDescriptor[]{CatalogNameColumn,SchemaNameColumn,NameColumn,TypeColumn,PropertiesColumn,RemarkColumn,IsHiddenColumn,ExtraInfoColumn,ElementTypeColumn};
		public override FieldDescriptor[] GetColumns() {
			return Columns;
		}
		/// <summary>
		/// Nine values in Columns order: the seven table properties, then the extra-info XML, then
		/// the fixed tag "Table".
		/// </summary>
		public override RowValues ToRow(object item) {
			TableInfo info = (TableInfo)item;
			RowValues row = new RowValues();
			row.Add(info.GetCatalogName());
			row.Add(info.GetSchemaName());
			row.Add(info.GetTableName());
			row.Add(info.GetTableType());
			row.Add(info.GetProperties());
			row.Add(info.GetRemark());
			row.Add(info.GetIsHidden());
			row.Add(BuildExtraInfoXml(info));
			row.Add("Table");
			return row;
		}
		/// <summary>
		/// Every string field defaults to null, and a NULL IsHidden reads as false. Extra info
		/// comes back in list form.
		/// </summary>
		public override TableInfo FromResultSet(IResultSet resultSet) {
			string catalogName = ReadStringOr(resultSet, CatalogNameColumn.Ordinal, null);
			string schemaName = ReadStringOr(resultSet, SchemaNameColumn.Ordinal, null);
			string tableName = ReadStringOr(resultSet, NameColumn.Ordinal, null);
			string tableType = ReadStringOr(resultSet, TypeColumn.Ordinal, null);
			string properties = ReadStringOr(resultSet, PropertiesColumn.Ordinal, null);
			string remark = ReadStringOr(resultSet, RemarkColumn.Ordinal, null);
			bool isHidden = ReadBool(resultSet, IsHiddenColumn.Ordinal, false);
			WrappedList<string> extraInfo = BuildExtraInfoList(ReadStringOr(resultSet, ExtraInfoColumn.Ordinal, null));
			TableInfo info = new TableInfo(catalogName, schemaName, tableName, tableType, properties, remark, isHidden, extraInfo);
			return info;
		}
    }
}

namespace App.Serialization {
	using System;
	using System.Collections;
	using EvdeFen.Sql;
	/// <summary>
	/// Column rows have twenty cells. Ordinal comes first here, whereas the table and schema
	/// mappers start with CatalogName.
	/// </summary>
	internal sealed class ColumnMapper : MetaMapper<ColumnInfo>{
		public static FieldDescriptor OrdinalColumn = new FieldDescriptor("Ordinal",0);
		public static FieldDescriptor CatalogNameColumn = new FieldDescriptor("CatalogName",1);
		public static FieldDescriptor SchemaNameColumn = new FieldDescriptor("SchemaName",2);
		public static FieldDescriptor TableNameColumn = new FieldDescriptor("TableName",3);
		public static FieldDescriptor NameColumn = new FieldDescriptor("Name",4);
		public static FieldDescriptor DataTypeColumn = new FieldDescriptor("DataType",5);
		public static FieldDescriptor ColumnSizeColumn = new FieldDescriptor("ColumnSize",6);
		public static FieldDescriptor PrecisionColumn = new FieldDescriptor("Precision",7);
		public static FieldDescriptor ScaleColumn = new FieldDescriptor("Scale",8);
		public static FieldDescriptor IsDbGeneratedColumn = new FieldDescriptor("IsDbGenerated",9);
		public static FieldDescriptor IsOwnedByDbColumn = new FieldDescriptor("IsOwnedByDB",10);
		public static FieldDescriptor IsHiddenColumn = new FieldDescriptor("IsHidden",11);
		public static FieldDescriptor IsNullableColumn = new FieldDescriptor("IsNullable",12);
		public static FieldDescriptor IsReadonlyColumn = new FieldDescriptor("IsReadonly",13);
		public static FieldDescriptor IsKeyColumn = new FieldDescriptor("IsKey",14);
		public static FieldDescriptor IsAutoIncrementColumn = new FieldDescriptor("IsAutoIncrement",15);
		public static FieldDescriptor DescriptionColumn = new FieldDescriptor("Description",16);
		public static FieldDescriptor ReferenceColumn = new FieldDescriptor("Reference",17);
		public static FieldDescriptor ExtraInfoColumn = new FieldDescriptor("ExtraInfo",18,DataTypeEnum.String,65535);
		public static FieldDescriptor ElementTypeColumn = new FieldDescriptor("ElementType",19);
		public static FieldDescriptor[] Columns = new FieldDescriptor[]{OrdinalColumn,CatalogNameColumn,SchemaNameColumn,TableNameColumn,NameColumn,DataTypeColumn,ColumnSizeColumn,PrecisionColumn,ScaleColumn,IsDbGeneratedColumn,IsOwnedByDbColumn,IsHiddenColumn,IsNullableColumn,IsReadonlyColumn,IsKeyColumn,IsAutoIncrementColumn,DescriptionColumn,ReferenceColumn,ExtraInfoColumn,ElementTypeColumn};
		public override FieldDescriptor[] GetColumns() {
			return Columns;
		}
		/// <summary>
		/// The row has 20 values, matching the 20 columns in Columns; the ElementType "Column" keeps
		/// column rows apart from the index and parameter rows of the same table.
		/// </summary>
		public override RowValues ToRow(object item) {
			ColumnInfo info = (ColumnInfo)item;
			RowValues row = new RowValues();
			row.Add(info.GetOrdinal());
			row.Add(info.GetCatalogName());
			row.Add(info.GetSchemaName());
			row.Add(info.GetTableName());
			row.Add(info.GetColumnName());
			row.Add(info.GetDataType());
			row.Add(info.GetColumnSize());
			row.Add(info.GetPrecision());
			row.Add(info.GetScale());
			row.Add(info.GetIsDbGenerated());
			row.Add(info.GetIsOwnedByDB());
			row.Add(info.GetIsHidden());
			row.Add(info.GetIsNullable());
			row.Add(info.GetIsReadonly());
			row.Add(info.GetIsKey());
			row.Add(info.GetIsAutoIncrement());
			row.Add(info.GetDescription());
			row.Add(info.GetReference());
			row.Add(BuildExtraInfoXml(info));
			row.Add("Column");
			return row;
		}
		/// <summary>
		/// Missing cells get the defaults passed to ReadInt and ReadBool. For example, a row whose
		/// numeric and flag cells are all NULL yields column size 255, precision 255, scale 0,
		/// nullable true, and every other flag false.
		/// </summary>
		public override ColumnInfo FromResultSet(IResultSet resultSet) {
			int ordinal = ReadInt(resultSet, OrdinalColumn.Ordinal, 0);
			string catalogName = ReadStringOr(resultSet, CatalogNameColumn.Ordinal, null);
			string schemaName = ReadStringOr(resultSet, SchemaNameColumn.Ordinal, null);
			string tableName = ReadStringOr(resultSet, TableNameColumn.Ordinal, null);
			string columnName = ReadStringOr(resultSet, NameColumn.Ordinal, null);
			// DataTypeEnum.String serves here as the integer default for the type code, the same
			// constant that ReadString passes to GetValue.
			int dataType = ReadInt(resultSet, DataTypeColumn.Ordinal, DataTypeEnum.String);
			int columnSize = ReadInt(resultSet, ColumnSizeColumn.Ordinal, 255);
			int precision = ReadInt(resultSet, PrecisionColumn.Ordinal, 255);
			int scale = ReadInt(resultSet, ScaleColumn.Ordinal, 0);
			bool isDbGenerated = ReadBool(resultSet, IsDbGeneratedColumn.Ordinal, false);
			bool isOwnedByDb = ReadBool(resultSet, IsOwnedByDbColumn.Ordinal, false);
			bool isHidden = ReadBool(resultSet, IsHiddenColumn.Ordinal, false);
			bool isNullable = ReadBool(resultSet, IsNullableColumn.Ordinal, true);
			bool isReadonly = ReadBool(resultSet, IsReadonlyColumn.Ordinal, false);
			bool isKey = ReadBool(resultSet, IsKeyColumn.Ordinal, false);
			bool isAutoIncrement = ReadBool(resultSet, IsAutoIncrementColumn.Ordinal, false);
			string description = ReadStringOr(resultSet, DescriptionColumn.Ordinal, null);
			string reference = ReadStringOr(resultSet, ReferenceColumn.Ordinal, null);
			PropertyBag extraInfo = BuildExtraInfo(ReadStringOr(resultSet, ExtraInfoColumn.Ordinal, null));
			// As for schemas and indexes, the extra info comes back as a property bag and is passed
			// on as a Hashtable.
			ColumnInfo info = new ColumnInfo(ordinal, catalogName, schemaName, tableName, columnName, dataType, columnSize, precision, scale, isDbGenerated, isOwnedByDb, isHidden, isNullable, isReadonly, isKey, isAutoIncrement, description, reference, extraInfo);
			return info;
		}
    }
}

namespace App.Serialization {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using EvdeFen.Sql;
	/// <summary>
	/// Procedure rows have seven cells: four descriptive fields plus description, extra-info XML
	/// and the element-type tag.
	/// </summary>
	internal sealed class ProcedureMapper : MetaMapper<SpInfo>{
		public static FieldDescriptor CatalogNameColumn = new FieldDescriptor("CatalogName",0);
		public static FieldDescriptor SchemaNameColumn = new FieldDescriptor("SchemaName",1);
		public static FieldDescriptor NameColumn = new FieldDescriptor("Name",2);
		public static FieldDescriptor TypeColumn = new FieldDescriptor("Type",3);
		public static FieldDescriptor DescriptionColumn = new FieldDescriptor("Description",4);
		public static FieldDescriptor ExtraInfoColumn = new FieldDescriptor("ExtraInfo",5,DataTypeEnum.String,65535);
		public static FieldDescriptor ElementTypeColumn = new FieldDescriptor("ElementType",6);
		public static FieldDescriptor[] Columns = new FieldDescriptor[]{CatalogNameColumn,SchemaNameColumn,NameColumn,TypeColumn,DescriptionColumn,ExtraInfoColumn,ElementTypeColumn};
		public override FieldDescriptor[] GetColumns() {
			return Columns;
		}
		/// <summary>
		/// Seven values in Columns order, ending with the fixed tag "Procedure".
		/// </summary>
		public override RowValues ToRow(object item) {
			SpInfo info = (SpInfo)item;
			RowValues row = new RowValues();
			row.Add(info.GetCatalogName());
			row.Add(info.GetSchemaName());
			row.Add(info.GetProcedureName());
			row.Add(info.GetProcedureType());
			row.Add(info.GetDescription());
			row.Add(BuildExtraInfoXml(info));
			row.Add("Procedure");
			return row;
		}
		/// <summary>
		/// All five text fields default to null, and extra info comes back in list form.
		/// </summary>
		public override SpInfo FromResultSet(IResultSet resultSet) {
			string catalogName = ReadStringOr(resultSet, CatalogNameColumn.Ordinal, null);
			string schemaName = ReadStringOr(resultSet, SchemaNameColumn.Ordinal, null);
			string procedureName = ReadStringOr(resultSet, NameColumn.Ordinal, null);
			string procedureType = ReadStringOr(resultSet, TypeColumn.Ordinal, null);
			string description = ReadStringOr(resultSet, DescriptionColumn.Ordinal, null);
			WrappedList<string> extraInfo = BuildExtraInfoList(ReadStringOr(resultSet, ExtraInfoColumn.Ordinal, null));
			SpInfo info = new SpInfo(catalogName, schemaName, procedureName, procedureType, description, extraInfo);
			return info;
		}
    }
}

namespace App.Serialization {
	using System;
	using System.Collections;
	using EvdeFen.Sql;
	/// <summary>
	/// Procedure-parameter rows have sixteen cells. This layout has no ElementType column, and
	/// ExtraInfo is the last cell at ordinal 15.
	/// </summary>
	internal sealed class ProcedureParameterMapper : MetaMapper<SpParameterInfo>{
		public static FieldDescriptor OrdinalColumn = new FieldDescriptor("Ordinal",0);
		public static FieldDescriptor IdColumn = new FieldDescriptor("Id",1);
		public static FieldDescriptor CatalogNameColumn = new FieldDescriptor("CatalogName",2);
		public static FieldDescriptor SchemaNameColumn = new FieldDescriptor("SchemaName",3);
		public static FieldDescriptor ProcedureNameColumn = new FieldDescriptor("ProcedureName",4);
		public static FieldDescriptor ParameterNameColumn = new FieldDescriptor("ParameterName",5);
		public static FieldDescriptor ParamTypeColumn = new FieldDescriptor("ParamType",6);
		public static FieldDescriptor DataTypeColumn = new FieldDescriptor("DataType",7);
		public static FieldDescriptor ColumnSizeColumn = new FieldDescriptor("ColumnSize",8);
		public static FieldDescriptor PrecisionColumn = new FieldDescriptor("Precision",9);
		public static FieldDescriptor ScaleColumn = new FieldDescriptor("Scale",10);
		public static FieldDescriptor IsNullableColumn = new FieldDescriptor("IsNullable",11);
		public static FieldDescriptor IsRequiredColumn = new FieldDescriptor("IsRequired",12);
		public static FieldDescriptor DataTypeNameColumn = new FieldDescriptor("DataTypeName",13);
		public static FieldDescriptor DescriptionColumn = new FieldDescriptor("Description",14);
		public static FieldDescriptor ExtraInfoColumn = new FieldDescriptor("ExtraInfo",15,DataTypeEnum.String,65535);
		public static FieldDescriptor[] Columns = new FieldDescriptor[]{OrdinalColumn,IdColumn,CatalogNameColumn,SchemaNameColumn,ProcedureNameColumn,ParameterNameColumn,ParamTypeColumn,DataTypeColumn,ColumnSizeColumn,PrecisionColumn,ScaleColumn,IsNullableColumn,IsRequiredColumn,DataTypeNameColumn,DescriptionColumn,ExtraInfoColumn};
		public override FieldDescriptor[] GetColumns() {
			return Columns;
		}
		/// <summary>
		/// Sixteen values, matching Columns one for one. No type tag is appended, so the extra-info
		/// XML is the final cell.
		/// </summary>
		public override RowValues ToRow(object item) {
			SpParameterInfo info = (SpParameterInfo)item;
			RowValues row = new RowValues();
			row.Add(info.GetOrdinal());
			row.Add(info.GetId());
			row.Add(info.GetCatalogName());
			row.Add(info.GetSchemaName());
			row.Add(info.GetProcedureName());
			row.Add(info.GetParameterName());
			row.Add(info.GetParamType());
			row.Add(info.GetDataType());
			row.Add(info.GetColumnSize());
			row.Add(info.GetPrecision());
			row.Add(info.GetScale());
			row.Add(info.GetIsNullable());
			row.Add(info.GetIsRequired());
			row.Add(info.GetDataTypeName());
			row.Add(info.GetDescription());
			row.Add(BuildExtraInfoXml(info));
			return row;
		}
		/// <summary>
		/// Numeric defaults match ColumnMapper's (size 255, precision 255, scale 0); ParamType
		/// defaults to 0, nullable to true and required to false.
		/// </summary>
		public override SpParameterInfo FromResultSet(IResultSet resultSet) {
			int ordinal = ReadInt(resultSet, OrdinalColumn.Ordinal, 0);
			string id = ReadStringOr(resultSet, IdColumn.Ordinal, null);
			string catalogName = ReadStringOr(resultSet, CatalogNameColumn.Ordinal, null);
			string schemaName = ReadStringOr(resultSet, SchemaNameColumn.Ordinal, null);
			string procedureName = ReadStringOr(resultSet, ProcedureNameColumn.Ordinal, null);
			string parameterName = ReadStringOr(resultSet, ParameterNameColumn.Ordinal, null);
			int paramType = ReadInt(resultSet, ParamTypeColumn.Ordinal, 0);
			int dataType = ReadInt(resultSet, DataTypeColumn.Ordinal, DataTypeEnum.String);
			int columnSize = ReadInt(resultSet, ColumnSizeColumn.Ordinal, 255);
			int precision = ReadInt(resultSet, PrecisionColumn.Ordinal, 255);
			int scale = ReadInt(resultSet, ScaleColumn.Ordinal, 0);
			bool isNullable = ReadBool(resultSet, IsNullableColumn.Ordinal, true);
			bool isRequired = ReadBool(resultSet, IsRequiredColumn.Ordinal, false);
			string dataTypeName = ReadStringOr(resultSet, DataTypeNameColumn.Ordinal, null);
			string description = ReadStringOr(resultSet, DescriptionColumn.Ordinal, null);
			string extraInfoXml = ReadStringOr(resultSet, ExtraInfoColumn.Ordinal, null);
			WrappedList<string> extraInfo = BuildExtraInfoList(extraInfoXml);
			SpParameterInfo info = new SpParameterInfo(ordinal, id, catalogName, schemaName, procedureName, parameterName, paramType, dataType, columnSize, precision, scale, isNullable, isRequired, dataTypeName, description, extraInfo);
			return info;
		}
		/// <summary>
		/// Adds &lt;AdvancedInfo name="IsRequired"&gt;True&lt;/AdvancedInfo&gt;, or False, after
		/// the Info elements. This puts the required flag into the XML as well as into its own
		/// IsRequired cell. The text is a fixed literal, so no escaping is applied.
		/// </summary>
		protected internal override void WriteExtraInfo(SpParameterInfo item, TextBuilder xml) {
			xml.Append("<AdvancedInfo").Append(" name").Append("=")
					.Append("\"")
					.Append("IsRequired")
					.Append("\"")
					.Append(">");
			xml.Append(item.GetIsRequired() ? "True" : "False");
		    xml.Append("</AdvancedInfo>");
		}
    }
}

namespace App.Serialization {
	using System;
	using System.Collections;
	using EvdeFen.Sql;
	/// <summary>
	/// Index rows have twelve cells, one per indexed column, carrying that column's name, sort
	/// order and ordinal together with the index's flags.
	/// </summary>
	internal sealed class IndexMapper : MetaMapper<IndexInfo>{
		public static FieldDescriptor CatalogNameColumn = new FieldDescriptor("CatalogName",0);
		public static FieldDescriptor SchemaNameColumn = new FieldDescriptor("SchemaName",1);
		public static FieldDescriptor TableNameColumn = new FieldDescriptor("TableName",2);
		public static FieldDescriptor NameColumn = new FieldDescriptor("Name",3);
		public static FieldDescriptor ColumnNameColumn = new FieldDescriptor("ColumnName",4);
		public static FieldDescriptor IsUniqueColumn = new FieldDescriptor("IsUnique",5);
		public static FieldDescriptor IsPrimaryColumn = new FieldDescriptor("IsPrimary",6);
		public static FieldDescriptor TypeColumn = new FieldDescriptor("Type",7);
		public static FieldDescriptor SortOrderColumn = new FieldDescriptor("SortOrder",8);
		public static FieldDescriptor OrdinalColumn = new FieldDescriptor("Ordinal",9);
		public static FieldDescriptor ExtraInfoColumn = new FieldDescriptor("ExtraInfo",10,DataTypeEnum.String,65535);
		public static FieldDescriptor ElementTypeColumn = new FieldDescriptor("ElementType",11);
		public static FieldDescriptor[] Columns = new FieldDescriptor[]{CatalogNameColumn,SchemaNameColumn,TableNameColumn,NameColumn,ColumnNameColumn,IsUniqueColumn,IsPrimaryColumn,TypeColumn,SortOrderColumn,OrdinalColumn,ExtraInfoColumn,ElementTypeColumn};
		public override FieldDescriptor[] GetColumns() {
			return Columns;
		}
		/// <summary>
		/// Twelve values in Columns order, ending with the fixed tag "Index".
		/// </summary>
		public override RowValues ToRow(object item) {
			IndexInfo info = (IndexInfo)item;
			RowValues row = new RowValues();
			row.Add(info.GetCatalogName());
			row.Add(info.GetSchemaName());
			row.Add(info.GetTableName());
			row.Add(info.GetIndexName());
			row.Add(info.GetColumnName());
			row.Add(info.GetIsUnique());
			row.Add(info.GetIsprimary());
			row.Add(info.GetType());
			row.Add(info.GetSortOrder());
			row.Add(info.GetOrdinal());
			row.Add(BuildExtraInfoXml(info));
			row.Add("Index");
			return row;
		}
		/// <summary>
		/// A NULL IsUnique reads as true and IsPrimary as false. A NULL Type falls back to 16 and a
		/// NULL Ordinal to 0. Extra info comes back as a PropertyBag.
		/// </summary>
		public override IndexInfo FromResultSet(IResultSet resultSet) {
			string catalogName = ReadStringOr(resultSet, CatalogNameColumn.Ordinal, null);
			string schemaName = ReadStringOr(resultSet, SchemaNameColumn.Ordinal, null);
			string tableName = ReadStringOr(resultSet, TableNameColumn.Ordinal, null);
			string indexName = ReadStringOr(resultSet, NameColumn.Ordinal, null);
			string columnName = ReadStringOr(resultSet, ColumnNameColumn.Ordinal, null);
			bool isUnique = ReadBool(resultSet, IsUniqueColumn.Ordinal, true);
			bool isPrimary = ReadBool(resultSet, IsPrimaryColumn.Ordinal, false);
			int type = ReadInt(resultSet, TypeColumn.Ordinal, 16);
			string sortOrder = ReadStringOr(resultSet, SortOrderColumn.Ordinal, null);
			int ordinal = ReadInt(resultSet, OrdinalColumn.Ordinal, 0);
			PropertyBag extraInfo = BuildExtraInfo(ReadStringOr(resultSet, ExtraInfoColumn.Ordinal, null));
			IndexInfo info = new IndexInfo(catalogName, schemaName, tableName, indexName, columnName, isUnique, isPrimary, type, sortOrder, ordinal, extraInfo);
			return info;
		}
    }
}

namespace App.Serialization {
	using System;
	using System.Collections;
	using EvdeFen.Sql;
	/// <summary>
	/// Layout of five descriptors whose ordinals 0 to 4 follow their order in Columns.
	/// </summary>
	internal sealed class TableSummaryColumns {
		public static FieldDescriptor CatalogColumn = new FieldDescriptor("Catalog",0);
		public static FieldDescriptor SchemaColumn = new FieldDescriptor("Schema",1);
		public static FieldDescriptor TableTypeColumn = new FieldDescriptor("TableType",2);
		public static FieldDescriptor ElementTypeColumn = new FieldDescriptor("ElementType",3);
		public static FieldDescriptor StatusColumn = new FieldDescriptor("Status",4);
		public static FieldDescriptor[] Columns = new FieldDescriptor[]{CatalogColumn,SchemaColumn,TableTypeColumn,ElementTypeColumn,StatusColumn};
	}
}

namespace App.Serialization {
	using System;
	using System.Collections;
	using EvdeFen.Sql;
	/// <summary>
	/// Thirteen descriptors, ordinals 0 to 12 in array order. The first seven match TableMapper's,
	/// but Description takes ordinal 7, which moves ExtraInfo to 8 and ElementType to 9.
	/// TableMapper's descriptors therefore cannot be used to read this layout. ExtraInfo here also
	/// uses the two-argument constructor.
	/// </summary>
	internal sealed class DatabaseInfoColumns {
		public static FieldDescriptor CatalogNameColumn = new FieldDescriptor("CatalogName",0);
		public static FieldDescriptor SchemaNameColumn = new FieldDescriptor("SchemaName",1);
		public static FieldDescriptor NameColumn = new FieldDescriptor("Name",2);
		public static FieldDescriptor TypeColumn = new FieldDescriptor("Type",3);
		public static FieldDescriptor PropertiesColumn = new FieldDescriptor("Properties",4);
		public static FieldDescriptor RemarkColumn = new FieldDescriptor("Remark",5);
		public static FieldDescriptor IsHiddenColumn = new FieldDescriptor("IsHidden",6);
		public static FieldDescriptor DescriptionColumn = new FieldDescriptor("Description",7);
		public static FieldDescriptor ExtraInfoColumn = new FieldDescriptor("ExtraInfo",8);
		public static FieldDescriptor ElementTypeColumn = new FieldDescriptor("ElementType",9);
		public static FieldDescriptor CreateTimeColumn = new FieldDescriptor("CreateTime",10);
		public static FieldDescriptor VersionColumn = new FieldDescriptor("Version",11);
		public static FieldDescriptor EditionColumn = new FieldDescriptor("Edition",12);
		public static FieldDescriptor[] Columns = new FieldDescriptor[]{CatalogNameColumn,SchemaNameColumn,NameColumn,TypeColumn,PropertiesColumn,RemarkColumn,IsHiddenColumn,DescriptionColumn,ExtraInfoColumn,ElementTypeColumn,CreateTimeColumn,VersionColumn,EditionColumn};
    }
}

namespace App.Serialization {
	using System;
	using System.Collections;
	using EvdeFen.Sql;
	/// <summary>
	/// Column layout only: the columns that the column, procedure-parameter and index mappers
	/// write.
	/// </summary>
	internal sealed class ColumnDetailColumns {
		/// <summary>
		/// Ordinals run 0 to 33 in array order, for 34 entries. They do not match the mappers' own
		/// ordinals; DataType, for example, is 9 here but 5 in ColumnMapper. Reads against this
		/// layout must use these descriptors.
		/// </summary>
		public static FieldDescriptor OrdinalColumn = new FieldDescriptor("Ordinal",0);
		public static FieldDescriptor IdColumn = new FieldDescriptor("Id",1);
		public static FieldDescriptor CatalogNameColumn = new FieldDescriptor("CatalogName",2);
		public static FieldDescriptor SchemaNameColumn = new FieldDescriptor("SchemaName",3);
		public static FieldDescriptor TableNameColumn = new FieldDescriptor("TableName",4);
		public static FieldDescriptor NameColumn = new FieldDescriptor("Name",5);
		public static FieldDescriptor ColumnSizeColumn = new FieldDescriptor("ColumnSize",6);
		public static FieldDescriptor PrecisionColumn = new FieldDescriptor("Precision",7);
		public static FieldDescriptor ScaleColumn = new FieldDescriptor("Scale",8);
		public static FieldDescriptor DataTypeColumn = new FieldDescriptor("DataType",9);
		public static FieldDescriptor IsDbGeneratedColumn = new FieldDescriptor("IsDbGenerated",10);
		public static FieldDescriptor IsOwnedByDbColumn = new FieldDescriptor("IsOwnedByDB",11);
		public static FieldDescriptor IsHiddenColumn = new FieldDescriptor("IsHidden",12);
		public static FieldDescriptor IsNullableColumn = new FieldDescriptor("IsNullable",13);
		public static FieldDescriptor IsReadonlyColumn = new FieldDescriptor("IsReadonly",14);
		public static FieldDescriptor IsKeyColumn = new FieldDescriptor("IsKey",15);
		public static FieldDescriptor IsAutoIncrementColumn = new FieldDescriptor("IsAutoIncrement",16);
		public static FieldDescriptor DataTypeNameColumn = new FieldDescriptor("DataTypeName",17);
		public static FieldDescriptor DescriptionColumn = new FieldDescriptor("Description",18);
		public static FieldDescriptor ReferenceColumn = new FieldDescriptor("Reference",19);
		public static FieldDescriptor ExtraInfoColumn = new FieldDescriptor("ExtraInfo",20);
		public static FieldDescriptor ElementTypeColumn = new FieldDescriptor("ElementType",21);
		public static FieldDescriptor CreateTimeColumn = new FieldDescriptor("CreateTime",22);
		public static FieldDescriptor VersionColumn = new FieldDescriptor("Version",23);
		public static FieldDescriptor EditionColumn = new FieldDescriptor("Edition",24);
		public static FieldDescriptor ProcedureNameColumn = new FieldDescriptor("ProcedureName",25);
		public static FieldDescriptor ParameterNameColumn = new FieldDescriptor("ParameterName",26);
		public static FieldDescriptor ParamTypeColumn = new FieldDescriptor("ParamType",27);
		public static FieldDescriptor IsRequiredColumn = new FieldDescriptor("IsRequired",28);
		public static FieldDescriptor ColumnNameColumn = new FieldDescriptor("ColumnName",29);
		public static FieldDescriptor IsUniqueColumn = new FieldDescriptor("IsUnique",30);
		public static FieldDescriptor IsPrimaryColumn = new FieldDescriptor("IsPrimary",31);
		public static FieldDescriptor TypeColumn = new FieldDescriptor("Type",32);
		public static FieldDescriptor SortOrderColumn = new FieldDescriptor("SortOrder",33);
		public static FieldDescriptor[] Columns = new FieldDescriptor[]{OrdinalColumn,IdColumn,CatalogNameColumn,SchemaNameColumn,TableNameColumn,NameColumn,ColumnSizeColumn,PrecisionColumn,ScaleColumn,DataTypeColumn,IsDbGeneratedColumn,IsOwnedByDbColumn,IsHiddenColumn,IsNullableColumn,IsReadonlyColumn,IsKeyColumn,IsAutoIncrementColumn,DataTypeNameColumn,DescriptionColumn,ReferenceColumn,ExtraInfoColumn,ElementTypeColumn,CreateTimeColumn,VersionColumn,EditionColumn,ProcedureNameColumn,ParameterNameColumn,ParamTypeColumn,IsRequiredColumn,ColumnNameColumn,IsUniqueColumn,IsPrimaryColumn,TypeColumn,SortOrderColumn};
	}
}

namespace App.Serialization {
	using System;
	using System.Collections;
	using EvdeFen.Sql;
	/// <summary>
	/// Statement that runs a select over DUAL by feeding the query a single synthetic row.
	/// </summary>
	internal class DualTableQuery:StatementBase{
		/// <summary>
		/// Set in Prepare from GetTable; its name decides both the join map and whether the
		/// statement is rewritten.
		/// </summary>
		protected internal EvdeFen.Sql.SqlTable Table;
		public DualTableQuery() {
		}
		/// <summary>
		/// Shared by all instances and built on first use; guarded by SyncRoot.
		/// </summary>
		private static WrappedList<ColumnInfo> DualColumns;
		/// <summary>
		/// Lock object for the lazy build of DualColumns.
		/// </summary>
		protected internal static object SyncRoot = new object();
		/// <summary>
		/// The base class runs first, then the parsed statement is set, and only then is the table
		/// taken from it. CreateJoinMap needs Table's name, so reordering these steps leaves Table
		/// unset when the map is built.
		/// </summary>
		protected internal override void Prepare() {
			base.Prepare();
			SetParsedStatement(parser);
			Table = GetTable();
			this.tableColumns = CreateJoinMap("", "", Table.GetName(), null);
			// The rewrite is skipped when the table has no name or the statement has no select
			// part. Otherwise the parsed statement is replaced by QueryRewriter's output.
			bool skipRewrite = DataConvert.IsNullOrEmpty(Table.GetName()) || parser.GetSelect() == null;
			if (!skipRewrite) {
				ReplaceParsedStatement(QueryRewriter.Rewrite(parser, this));
			}
		}
		/// <summary>
		/// Builds a one-row source whose columns are the DUAL columns, then hands the select and
		/// that source to a QueryExecutor. For example, a select of expressions from DUAL is
		/// evaluated against exactly one source row.
		/// </summary>
		protected internal override IResultSet ExecuteStatement() {
			SqlQueryStatement query = parser.GetSelect();
			ColumnTable dualColumns = GetDualColumns(null, null, "dual");
			ColumnTable resultColumns = new ColumnTable();
			foreach (ColumnInfo column in dualColumns.GetColumns()) {
				// Each shared dual column is rebuilt through MetaInfo.CreateFrom with its ordinal,
				// its table name twice and its column name twice.
				resultColumns.Add((ColumnInfo)EvdeFen.Sql.MetaInfo.CreateFrom(column.GetOrdinal(), column.GetTableName(), column.GetTableName(), column.GetColumnName(), column.GetColumnName(), column));
			}
			// The row holds one null, one value per dual column. If columns are added to the dual
			// list, this row must grow to match.
			RowValues row = new RowValues();
			row.Add(null);
			IResultSet rows = new SelectBuilder(connection, null).AddRow(resultColumns.GetColumns(), row).GetResult();
			// Function resolution by the source is set to "Disable", and schema-only mode is
			// switched off, so Execute runs the query rather than only describing it.
			SourceOptions options = new SourceOptions(connection, null, null, new ColumnInfo[0]);
			options.SetOption(DbOptions.SourceResolvesFunctions, "Disable");
			QueryExecutor executor = new QueryExecutor(connection, query, rows, parameters);
			executor.SetSourceMetadata(new MetadataWrapper(rows.GetMetadata()));
			executor.SetOptions(options);
			executor.SetSchemaOnly(false);
			executor.Execute();
			// The executor itself is the returned result set.
			return executor;
		}
		/// <summary>
		/// Only a table named DUAL in any letter case gets an entry; the key and the table name
		/// passed on are lowercased, so "Dual" maps under "dual". Any other name gives an empty
		/// map.
		/// </summary>
		protected internal virtual NameTableMap<string, ColumnTable> CreateJoinMap(string catalogName, string schemaName, string tableName, WrappedList<SqlJoin> joins) {
			NameTableMap<string, ColumnTable> map = new NameTableMap<string, ColumnTable>();
			if (DataConvert.EqualsIgnoreCase(tableName, "DUAL")) {
				map.Put(tableName.ToLower(), GetDualColumns(catalogName, schemaName, tableName.ToLower()));
			}
			return map;
		}
		/// <summary>
		/// The first caller builds the shared list under the lock, and the catalog, schema and
		/// table names it passes are baked into the single DUMMY column. Later callers' names are
		/// ignored: ExecuteStatement passes null names, and the join map passes empty ones.
		/// </summary>
		private ColumnTable GetDualColumns(string catalogName, string schemaName, string tableName) {
			lock (SyncRoot) {
				if (DualColumns == null) {
					DualColumns = new WrappedList<ColumnInfo>();
					int ordinal = 0;
					DualColumns.Add(ColumnInfoFactory.CreateColumn(catalogName, schemaName, tableName, "DUMMY", "255", ordinal++, "string", false, true, null, "", "", "", false, null, false));
				}
			}
			// Each call returns a new ColumnTable built from the shared list's contents.
			ColumnTable columns = new ColumnTable(DualColumns.ToTypedArray(typeof(ColumnInfo)));
			return columns;
		}
    }
}
