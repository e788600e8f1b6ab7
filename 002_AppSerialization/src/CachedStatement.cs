namespace App.Serialization {
	/// <summary>
	/// A statement kept in a StatementCacheBase to be run later.
	/// </summary>
	internal abstract class CachedStatement {
		public abstract void Execute();
	}
}
