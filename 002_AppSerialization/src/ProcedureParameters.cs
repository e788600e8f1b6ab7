using System;

using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// The parameters of a procedure in declaration order (result columns are those of type 6).
	/// </summary>
	internal sealed class ProcedureParameters {
		private readonly SpParameterInfo[] parameters;

		public ProcedureParameters(SpParameterInfo[] parameters) {
			this.parameters = parameters;
		}

		public int GetCount() {
			return parameters.Length;
		}

		/// <summary>The number of input parameters: those that are no result column.</summary>
		public int GetInputCount() {
			return Array.FindAll(parameters, p => p.GetParamType() != 6).Length;
		}

		public SpParameterInfo GetItem(int index) {
			return parameters[index];
		}

		public string GetParameterName(int index) {
			return parameters[index].GetParameterName();
		}

		public SpParameterInfo[] GetParameterArray() {
			return parameters;
		}
	}
}
