using System;

namespace EvdeFen.Sql {
	/// <summary>
	/// The base of every expression of a statement: values, parameters and columns.
	/// </summary>
	internal abstract class SqlExpression : ICloneable {
		public abstract SqlValue Evaluate();

		public virtual object Clone() {
			return MemberwiseClone();
		}
	}

	/// <summary>
	/// A literal value, a named parameter or a positional '?' parameter. A parameter evaluates to
	/// the value bound to it (NULL until bound).
	/// </summary>
	internal sealed class SqlValueExpression : SqlExpression {
		private SqlValue value;
		private readonly string parameterName;
		private readonly int parameterIndex = -1;

		public SqlValueExpression(SqlValue value) {
			this.value = value;
		}

		public SqlValueExpression(SqlValueType type, string text) {
			this.value = new SqlValue(type, text);
		}

		/// <summary>
		/// A named parameter with its first value.
		/// </summary>
		public SqlValueExpression(string parameterName, object value) {
			this.parameterName = parameterName;
			this.value = SqlValue.FromObject(value);
		}

		/// <summary>
		/// The positional parameter '?' number parameterIndex (from 0) of its statement.
		/// </summary>
		public SqlValueExpression(int parameterIndex) {
			this.parameterIndex = parameterIndex;
			this.value = SqlValue.FromObject(null);
		}

		/// <summary>
		/// Takes the value of the matching parameter: by name for a named parameter, by position
		/// for '?'. A literal, or a parameter with no match, keeps its value.
		/// </summary>
		public void Bind(QueryParameterCollection parameters) {
			QueryParameter parameter = null;
			if (parameterName != null) {
				parameter = parameters.Find(parameterName);
			}
			else if (parameterIndex >= 0 && parameterIndex < parameters.Size()) {
				parameter = parameters.Get(parameterIndex);
			}
			if (parameter != null) {
				value = SqlValue.FromObject(parameter.GetValue());
			}
		}

		public override SqlValue Evaluate() {
			return value;
		}
	}
}
