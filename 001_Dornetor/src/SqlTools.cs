/*
 * Builds pieces of T-SQL text and display strings from .NET values: bracket-quoted identifiers and
 * their reverse, quoted string literals, literals for typed values, one-line comments, unique
 * column names, DECLARE scripts for parameters and WHERE-style conditions. The helpers keep no
 * state and build on one another: StringifyValue and GenerateParametersDeclaration fall back on
 * ToSafeString, and the dictionary overload turns its input into SqlParameter objects before
 * reusing the list overload. Stringify and ToSafeJSValue separately flatten values, lists and
 * dates into text or arrays for JavaScript-style output. A small enum for change-log modes closes
 * the file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Data.SqlClient;
using Microsoft.VisualBasic.CompilerServices;

namespace Dornetor
{
	public static class SqlTools
	{
		/// <summary>
		/// Matches SQL Server's 128-character limit on identifiers; BuildValidColumnName truncates
		/// to it, suffix included.
		/// </summary>
		public const int ColumnName_MaxLength = 128;

		public static string ToSafeIdentifier(string name)
		{
			// Wraps the name in square brackets and doubles each closing bracket, so a]b becomes
			// [a]]b] and cannot end the identifier early.
			return string.Format("[{0}]", name.Replace("]", "]]"));
		}

		public static string ToSafeIdentifier(string name, char delimiter, char escapeCharacter)
		{
			// Same scheme for other quoting styles: with delimiter and escape character both set
			// to a double quote, a"b becomes "a""b".
			return string.Format("{0}{1}{2}", delimiter, name.Replace(delimiter.ToString(), escapeCharacter.ToString() + delimiter.ToString()), delimiter);
		}

		public static string ToSafeIdentifier(string parentName, string elementName)
		{
			// Quotes each part separately, so dbo and T give [dbo].[T], and a dot inside either
			// name stays inside its brackets.
			return string.Format("{0}.{1}", ToSafeIdentifier(parentName), ToSafeIdentifier(elementName));
		}

		public static string FromIdentifier(string identifier)
		{
			// Reverses the bracket form, so [a]]b] gives a]b; text without matching outer
			// delimiters, including null or blank input, is returned as it came.
			if (!string.IsNullOrWhiteSpace(identifier) && identifier.StartsWith("[") && identifier.EndsWith("]"))
			{
				return identifier.Substring(1, identifier.Length - 2).Replace("]]", "]");
			}
			// The double-quoted form is undone the same way, turning each doubled quote back into
			// one.
			if (!string.IsNullOrWhiteSpace(identifier) && identifier.StartsWith("\"") && identifier.EndsWith("\""))
			{
				return identifier.Substring(1, identifier.Length - 2).Replace("\"\"", "\"");
			}

			return identifier;
		}

		public static string ToSafeString(string pString)
		{
			if (pString != null)
			{
				// Doubles every single quote, so O'Neil becomes 'O''Neil'; null gives the bare
				// keyword NULL rather than a quoted string.
				return "'" + pString.Replace("'", "''") + "'";
			}

			return "NULL";
		}

		public static string StringifyValue(object value)
		{
			if (value == null)
			{
				return "NULL";
			}

			var type = value.GetType();
			var underlyingType = Nullable.GetUnderlyingType(type);
			if (underlyingType != null)
			{
				value = underlyingType.GetProperty("Value").GetValue(value);
				type = underlyingType;
			}

			if (Equals(type, typeof(string)))
			{
				return SqlTools.ToSafeString((string)value);
			}
			else if (value is bool)
			{
				// T-SQL has no boolean literal; a bit is written as 1 or 0.
				return (bool)value ? "1" : "0";
			}
			else if (Versioned.IsNumeric(value))
			{
				// Numeric values are written unquoted, with the invariant culture's '.' decimal point.
				return Convert.ToString(value, CultureInfo.InvariantCulture);
			}
			else if (Equals(type, typeof(DateTime)))
			{
				// Dates are formatted by ToISOString and then quoted like any other string.
				return SqlTools.ToSafeString(((DateTime)value).ToISOString());
			}
			else if (Equals(type, typeof(DateTimeOffset)))
			{
				return SqlTools.ToSafeString(((DateTimeOffset)value).ToISOString());
			}
			else
			{
				// Any other type falls back to its ToString text, quoted.
				return SqlTools.ToSafeString(value.ToString());
			}
		}

		public static string ToSafeUnicodeString(string pString)
		{
			if (pString != null)
			{
				// The N prefix makes an nvarchar literal so characters outside the code page
				// survive; quoting is otherwise as in ToSafeString.
				return "N'" + pString.Replace("'", "''") + "'";
			}

			return "NULL";
		}

		public static string Stringify(object obj)
		{
			// Null and DBNull give a null string, not the text NULL.
			if (obj == null || obj is DBNull)
			{
				return null;
			}
			else if (!(obj is string) && obj is IEnumerable)
			{
				// Lists are stringified element by element; a null element becomes an empty slot
				// after string.Join, so 1, null, 2 gives [1,,2]. Strings are excluded even though
				// they are enumerable.
				var list = new List<object>();
				foreach (object x in (IEnumerable)obj)
					list.Add(Stringify(x));
				return "[" + string.Join(",", list) + "]";
			}
			else
			{
				// Scalars go through ToSafeJSValue, so dates get its fixed formats; strings are
				// not quoted.
				return SqlTools.ToSafeJSValue(obj).ToString();
			}
		}

		public static object ToSafeJSValue(object obj)
		{
			if (obj is DBNull)
			{
				return null;
			}
			else if (!(obj is string) && obj is IEnumerable)
			{
				var list = new List<object>();
				foreach (object x in (IEnumerable)obj)
					list.Add(ToSafeJSValue(x));
				// Nested lists become nested object arrays.
				return list.ToArray();
			}
			else if (obj is DateTime)
			{
				// Seven fractional digits keep full tick precision.
				return ((DateTime)obj).ToString("yyyy-MM-dd HH:mm:ss.fffffff");
			}
			else if (obj is DateTime?)
			{
				return ((DateTime?)obj).Value.ToString("yyyy-MM-dd HH:mm:ss.fffffff");
			}
			else if (obj is DateTimeOffset)
			{
				// Offsets are converted to UTC and marked Z, so 10:00 at +02:00 becomes
				// 08:00:00.0000000Z on the same date.
				return ((DateTimeOffset)obj).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ");
			}
			else if (obj is DateTimeOffset?)
			{
				return ((DateTimeOffset?)obj).Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ");
			}
			else if (obj is TimeSpan)
			{
				// The TimeSpan's ticks are read as a time of day: 1 h 30 min gives
				// 01:30:00.0000000.
				return new DateTime(((TimeSpan)obj).Ticks).ToString("HH:mm:ss.fffffff");
			}
			else
			{
				// Any other value, null included, passes through unchanged.
				return obj;
			}
		}

		public static string ToSafeComment(string comment)
		{
			// Line breaks are removed so the whole text stays on the single line that a -- comment
			// covers.
			return string.Format("-- {0}", comment.Replace("\r", "").Replace("\n", ""));
		}

		public static void BuildValidColumnName(ref string pColumnName, IEnumerable<string> pPreviousColumnNames, bool pRenameDornetorId = true)
		{
			if (pRenameDornetorId)
			{
				// DornetorId is treated as already taken, so a source column with that name gets a
				// numbered suffix.
				pPreviousColumnNames = new[] { "DornetorId" }.Concat(pPreviousColumnNames);
			}

			// Truncation happens before trimming and before the uniqueness check.
			if (pColumnName.Length > ColumnName_MaxLength)
			{
				pColumnName = pColumnName.Substring(0, ColumnName_MaxLength);
			}

			pColumnName = pColumnName.Replace("\r", " ").Replace("\n", " ").Trim();

			int ColumnNameCount = 0;
			string candidateName = pColumnName;
			// Names are compared ignoring case, and suffixes (1), (2) and so on are tried until
			// none matches: Name, with name and Name (1) taken, ends as Name (2).
			while (pPreviousColumnNames.Any((string OtherColumnName) => string.Equals(OtherColumnName, candidateName, StringComparison.OrdinalIgnoreCase)))
			{
				ColumnNameCount += 1;
				string suffix = " (" + ColumnNameCount.ToString() + ")";
				// The base is cut so base plus suffix fits in 128 characters: for a 128-character
				// name the suffix " (1)" is four long, so 124 characters are kept.
				candidateName = pColumnName.Substring(0, Math.Min(pColumnName.Length, ColumnName_MaxLength - suffix.Length)) + suffix;
			}

			pColumnName = candidateName;
		}

		public static string GenerateParametersDeclaration(Dictionary<string, object> parameters)
		{
			// SqlParameter infers the SQL type from each value before the list overload renders
			// it.
			return SqlTools.GenerateParametersDeclaration(parameters.Select((parameter) => new SqlParameter(parameter.Key, parameter.Value)).ToList());
		}

		public static string GenerateParametersDeclaration(IEnumerable<SqlParameter> sqlParameters)
		{
			var s = new StringBuilder();
			foreach (SqlParameter parameter in sqlParameters)
			{
				// A line break goes only between declarations, never after the last one.
				if (s.Length > 0)
					s.AppendLine();
				// For example @id holding the Int 5 renders as DECLARE @id AS Int = 5; using the
				// SqlDbType enum name as the type.
				s.Append("DECLARE ").Append(parameter.ParameterName);
				s.Append(" AS ").Append(parameter.SqlDbType.ToString());
				// A positive Size wins; otherwise Decimal gets (precision,scale) and other types
				// (precision), so a Decimal with precision 10, scale 2 and no size gives
				// Decimal(10,2).
				if (parameter.Size > 0)
					s.Append("(").Append(parameter.Size).Append(")");

				else if (parameter.Precision > 0)
				{
					if (parameter.SqlDbType == SqlDbType.Decimal)
						s.Append("(").Append(parameter.Precision).Append(",").Append(parameter.Scale).Append(")");
					else
						s.Append("(").Append(parameter.Precision).Append(")");
				}

				s.Append(" = ");
				if (parameter.Value == null || parameter.Value is DBNull)
					s.Append("NULL");

				else if (parameter.Value is string || parameter.Value is DateTime || parameter.Value is DateTimeOffset)
				{
					// Strings and dates are quoted from the SqlValue text rather than through
					// StringifyValue.
					s.Append(SqlTools.ToSafeString(parameter.SqlValue.ToString()));
				}
				else
					s.Append(SqlTools.StringifyValue(parameter.Value));

				s.Append(";");
			}

			return s.ToString();
		}

		public static string GenerateCondition(string leftPart, string comparator, string rightPartParameter = null)
		{
			// A null right side becomes a null array, which only isnull and isnotnull tolerate
			// because they never read it.
			return SqlTools.GenerateCondition(leftPart, comparator, rightPartParameter == null ? null : new[] { rightPartParameter });
		}

		public static string GenerateCondition(string leftPart, string comparator, string[] rightPartParameters, bool stringSplit = false)
		{
			// Both sides are inserted verbatim, so leftPart should already be quoted and the right
			// side a parameter name or literal; only the first right-hand entry is read, except
			// for between and the list forms.
			if (comparator == "equals")
			{
				return string.Format("{0} = {1}", leftPart, rightPartParameters[0]);
			}
			else if (comparator == "notequal")
			{
				return string.Format("{0} <> {1}", leftPart, rightPartParameters[0]);
			}
			else if (comparator == "greaterthan")
			{
				return string.Format("{0} > {1}", leftPart, rightPartParameters[0]);
			}
			else if (comparator == "greaterthanorequal")
			{
				return string.Format("{0} >= {1}", leftPart, rightPartParameters[0]);
			}
			else if (comparator == "lessthan")
			{
				return string.Format("{0} < {1}", leftPart, rightPartParameters[0]);
			}
			else if (comparator == "lessthanorequal")
			{
				return string.Format("{0} <= {1}", leftPart, rightPartParameters[0]);
			}
			else if (comparator == "isnull")
			{
				return string.Format("{0} IS NULL", leftPart);
			}
			else if (comparator == "isnotnull")
			{
				return string.Format("{0} IS NOT NULL", leftPart);
			}
			else if (comparator == "contains")
			{
				// Wildcards are concatenated on the server, so @p holding ab matches any value
				// containing ab; % or _ inside @p still act as wildcards.
				return string.Format("{0} LIKE '%'+{1}+'%'", leftPart, rightPartParameters[0]);
			}
			else if (comparator == "notcontain")
			{
				return string.Format("{0} NOT LIKE '%'+{1}+'%'", leftPart, rightPartParameters[0]);
			}
			else if (comparator == "startswith")
			{
				return string.Format("{0} LIKE {1}+'%'", leftPart, rightPartParameters[0]);
			}
			else if (comparator == "notstartwith")
			{
				return string.Format("{0} NOT LIKE {1}+'%'", leftPart, rightPartParameters[0]);
			}
			else if (comparator == "endswith")
			{
				return string.Format("{0} LIKE '%'+{1}", leftPart, rightPartParameters[0]);
			}
			else if (comparator == "notendwith")
			{
				return string.Format("{0} NOT LIKE '%'+{1}", leftPart, rightPartParameters[0]);
			}
			else if (comparator == "between")
			{
				// Reads exactly two entries, as in [Age] BETWEEN @a AND @b.
				return string.Format("{0} BETWEEN {1} AND {2}", leftPart, rightPartParameters[0], rightPartParameters[1]);
			}
			else if (comparator == "oneof")
			{
				// With stringSplit the first entry holds one comma-separated value that
				// STRING_SPLIT breaks up on the server; otherwise the entries are listed with
				// duplicates dropped, so @a, @a, @b gives IN (@a,@b).
				if (stringSplit)
					return string.Format("{0} IN (SELECT value FROM STRING_SPLIT({1},','))", leftPart, rightPartParameters[0]);
				return string.Format("{0} IN ({1})", leftPart, string.Join(",", rightPartParameters.Distinct()));
			}
			else if (comparator == "notoneof")
			{
				if (stringSplit)
					return string.Format("{0} NOT IN (SELECT value FROM STRING_SPLIT({1},','))", leftPart, rightPartParameters[0]);
				return string.Format("{0} NOT IN ({1})", leftPart, string.Join(",", rightPartParameters.Distinct()));
			}
			else
			{
				// Any comparator string not listed above throws.
				throw new NotImplementedException();
			}
		}
	}
}

namespace Dornetor.Log
{
	/// <summary>
	/// Neither member has an explicit number, so Mask is 0 and Remove is 1.
	/// </summary>
	public enum ChangeLogSecurityMode
	{
		Mask,
		Remove
	}
}
