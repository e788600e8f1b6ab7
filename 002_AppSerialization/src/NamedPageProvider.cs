/*
 * Loads the rows of a named definition through a pull-style pager, and GetResults collects them
 * all; Load must run first.
 */
namespace App.Serialization {
	internal sealed class NamedPageProvider : PageProviderBase {
		private ILoadHandler handler;
		private RowPager pager;
		public NamedPageProvider(MetadataLoadEngine provider, LoadContext request, object source, PropertyBag options, ILoadHandler handler) : base(provider, request, source, options) {
			this.handler = handler;
		}
		public override void Load() {
			// The source must be a string, since any other type fails this cast.
			LoadDefinition definition = provider.FindDefinition((string)source);
			PropertyBag loadOptions;
			if (definition!= null) {
				loadOptions = options;
				if (loadOptions == null) {
					loadOptions = new PropertyBag();
				}
				pager = provider.PullDefinition(request, definition, loadOptions, handler);
			}
			// An unknown name leaves the pager null, and GetResults then returns an empty list.
			if (pager!= null) {
				pager.SetFirstRow(1);
				pager.SetMaxRows(-1);
				if (handler is IPagerHandler) {
					pager.SetHandler((IPagerHandler)handler);
				}
			}
		}
		public override WrappedList<MetadataRow> GetResults() {
			WrappedList<MetadataRow> rows = new WrappedList<MetadataRow>();
			if (pager != null) {
				while (!pager.IsDone() && pager.MoveNext(-1)) {
					rows.Add(pager.GetCurrent());
				}
			}
			return rows;
		}
	}
}
