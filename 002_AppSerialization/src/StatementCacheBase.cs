/// <summary>
/// The global-namespace base of App.Serialization.StatementCacheBase (which takes its name).
/// </summary>
internal abstract class StatementCacheBase {
}
