using System;

namespace EvdeFen.Sql {
	/// <summary>
	/// What a formula is typed and evaluated against: the source of the metadata of the columns a
	/// formula reads. The provider's contexts derive from it (SourceOptions).
	/// </summary>
	internal abstract class FormulaEvaluationContext {
		/// <summary>
		/// The metadata of a column a formula reads; null when the source has none for it.
		/// </summary>
		public abstract ColumnInfo GetMetadata(SqlColumn column);
	}
}
