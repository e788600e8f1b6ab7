namespace App.Serialization {
	/// <summary>
	/// Pages rows for a source that must be a string name. A source of any other type fails the
	/// cast in Load. No concurrency limit or slot applies.
	/// </summary>
	internal sealed class NamedPageProvider : PageProviderBase {
		private zh handler;
		private POF pager;
		public NamedPageProvider(wK provider, LoadContext request, object source, PropertyBag options, zh handler) : base(provider, request, source, options) {
			this.handler = handler;
		}
		public override void Load() {
			we definition = provider.n((string)source);
			PropertyBag loadOptions;
			if (definition!= null) {
				loadOptions = options;
				if (loadOptions == null) {
					loadOptions = new PropertyBag();
				}
				// A name that does not resolve leaves pager null, and GetResults then returns an
				// empty list.
				pager = provider.M(request, definition, loadOptions, handler);
			}
			if (pager!= null) {
				pager.S(1);
				pager.A(-1);
				if (handler is zq) {
					pager.B((zq)(object)handler);
				}
			}
		}
		public override WrappedList<MetadataRow> GetResults() {
			WrappedList<MetadataRow> rows = new WrappedList<MetadataRow>();
			WrappedList<MetadataRow> result;
			if (pager == null) {
				result = rows;
			}
			else {
				// Reads until the pager reports done or has no next row, draining every page into
				// one list.
				while (!pager.B() && pager.X(-1)) {
					rows.Add(pager.D());
				}
				result = rows;
			}
			return result;
		}
	}
}
