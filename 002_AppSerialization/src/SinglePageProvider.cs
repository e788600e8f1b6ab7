namespace App.Serialization {
	/// <summary>
	/// Loads every row in one pass into a collector registered on the request, rather than paging.
	/// </summary>
	internal sealed class SinglePageProvider : PageProviderBase {
		private cD collector;
		public SinglePageProvider(wK provider, LoadContext request, object source, PropertyBag options) : base(provider, request, source, options) {
		}
		public override void Load() {
			we definition = null;
			if (source is string) {
				definition = provider.n((string)source);
			}
			// The collector is registered only when something will be loaded. Otherwise it stays
			// null and GetResults yields an empty list.
			if (definition != null || source is IMetadataLoader) {
				this.collector = new cD();
				((PPa)(object)request).P().wj(new PLt(this.collector));
			}
			if (source is IMetadataLoader) {
				provider.y(request, (IMetadataLoader)source, options);
			}
			else if (definition != null) {
				provider.M(request, definition, options);
			}
		}
		/// <summary>
		/// Never returns null. When nothing was collected, the result is a fresh empty list.
		/// </summary>
		public override WrappedList<MetadataRow> GetResults() {
			WrappedList<MetadataRow> rows = null;
			if (this.collector != null) {
				rows = this.collector.g();
			}
			WrappedList<MetadataRow> result;
			if (rows == null) {
				result = new WrappedList<MetadataRow>();
			} else {
				result = rows;
			}
			return result;
		}
	}
}
