/*
 * Holds the engine, request, source and options used by the page providers and takes the session
 * from the engine at construction; subclasses supply Load and GetResults.
 */
namespace App.Serialization {
	internal abstract class PageProviderBase : ILoadTask {
		protected internal ConnectionAdapter session;
		protected internal MetadataLoadEngine provider;
		protected internal LoadContext request;
		protected internal object source;
		protected internal PropertyBag options;
		public abstract void Load();
		public abstract WrappedList<MetadataRow> GetResults();
		protected internal PageProviderBase(MetadataLoadEngine provider, LoadContext request, object source, PropertyBag options) {
			this.request = request;
			this.source = source;
			this.options = options;
			this.provider = provider;
			// The session is read once here, so a different session that the engine returns later
			// is not picked up.
			session = this.provider.GetSession();
		}
		public ConnectionAdapter GetSession() {
			return session;
		}
	}
}
