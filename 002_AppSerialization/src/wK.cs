using System;

namespace App.Serialization {
	/// <summary>
	/// The load engine: owns the session, resolves definitions by name and runs a definition or a
	/// loader, pushing rows to the request's listeners or handing them out through a POF pager.
	/// </summary>
	internal sealed class wK {
		public ConnectionAdapter M() {
			throw new NotImplementedException("issue 12: the load engine's session");
		}
		/// <summary>
		/// The definition of that name, or null when there is none.
		/// </summary>
		public we n(string name) {
			throw new NotImplementedException("issue 12: resolve a definition by name");
		}
		public void M(LoadContext request, we definition, PropertyBag options) {
			throw new NotImplementedException("issue 12: run a definition in push mode");
		}
		public void y(LoadContext request, IMetadataLoader loader, PropertyBag options) {
			throw new NotImplementedException("issue 12: run a loader in push mode");
		}
		public POF M(LoadContext request, we definition, PropertyBag options, zh handler) {
			throw new NotImplementedException("issue 12: run a definition in pull mode");
		}
		public POF Q(LoadContext request, IMetadataLoader loader, PropertyBag options, zh handler) {
			throw new NotImplementedException("issue 12: run a loader in pull mode");
		}
	}

	/// <summary>
	/// A definition resolved by wK.n, passed back to wK to run.
	/// </summary>
	internal sealed class we {
	}

	/// <summary>
	/// The handler given to a pull-mode load.
	/// </summary>
	internal interface zh {
	}

	/// <summary>
	/// A handler that a POF pager is handed through B(zq).
	/// </summary>
	internal interface zq {
	}

	/// <summary>
	/// A load task (PageProviderBase).
	/// </summary>
	internal interface Ku {
	}

	/// <summary>
	/// The pull-mode pager: a bounded queue of rows filled by the producer, read with X(timeout)
	/// and D(), done when B() is true.
	/// </summary>
	internal sealed class POF {
		public void k(int queueSize) {
			throw new NotImplementedException("issue 12: pager queue size");
		}
		public void S(int value) {
			throw new NotImplementedException("issue 12: pager setting S");
		}
		public void A(int value) {
			throw new NotImplementedException("issue 12: pager setting A");
		}
		public void B(zq handler) {
			throw new NotImplementedException("issue 12: pager handler");
		}
		public bool B() {
			throw new NotImplementedException("issue 12: pager done flag");
		}
		public bool X(int timeoutMillis) {
			throw new NotImplementedException("issue 12: pager next row");
		}
		public MetadataRow D() {
			throw new NotImplementedException("issue 12: pager current row");
		}
	}
}
