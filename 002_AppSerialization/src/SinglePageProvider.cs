/*
 * Runs a loader or a named definition to completion within Load, gathers its rows through a
 * listener, and returns them from GetResults.
 */
namespace App.Serialization {
	internal sealed class SinglePageProvider : PageProviderBase {
		private RowCollector collector;
		public SinglePageProvider(MetadataLoadEngine provider, LoadContext request, object source, PropertyBag options) : base(provider, request, source, options) {
		}
		public override void Load() {
			LoadDefinition definition = null;
			if (source is string) {
				definition = provider.FindDefinition((string)source);
			}
			if (definition != null || source is IMetadataLoader) {
				// The collector's listener is registered before the run starts, so rows produced
				// during the run are gathered; the request must be a LoadRequest for the cast.
				this.collector = new RowCollector();
				((LoadRequest)request).GetListeners().AddListener(new RowListener(this.collector));
			}
			if (source is IMetadataLoader) {
				provider.RunLoader(request, (IMetadataLoader)source, options);
			}
			else if (definition != null) {
				provider.RunDefinition(request, definition, options);
			}
		}
		public override WrappedList<MetadataRow> GetResults() {
			WrappedList<MetadataRow> rows = null;
			if (this.collector != null) {
				rows = this.collector.GetRows();
			}
			// Without a collector, or when the collector holds no list, an empty list is returned,
			// so callers never get null.
			if (rows == null) {
				rows = new WrappedList<MetadataRow>();
			}
			return rows;
		}
	}
}
