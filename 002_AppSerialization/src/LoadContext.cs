using System.Collections;

namespace App.Serialization {
	/// <summary>
	/// A load request: the inputs a loader reads (GetObject, GetString) and the row it is filling
	/// (SetValue), which NextRow publishes.
	/// </summary>
	internal abstract class LoadContext {
		public abstract object GetObject(string name);
		public abstract string GetString(string name);
		public abstract void SetValue(string name, string value);
		public abstract void NextRow();
	}

	/// <summary>
	/// The LoadContext of the engine: inputs from a table, rows published to the listeners of GetListeners().
	/// </summary>
	internal sealed class LoadRequest : LoadContext {
		private readonly Hashtable inputs;
		private readonly RowListenerList listeners = new RowListenerList();
		private MetadataRow row;
		public LoadRequest(Hashtable inputs) {
			this.inputs = inputs;
		}
		public RowListenerList GetListeners() {
			return listeners;
		}
		public override object GetObject(string name) {
			return inputs[name];
		}
		public override string GetString(string name) {
			object value = inputs[name];
			return value == null ? null : value.ToString();
		}
		public override void SetValue(string name, string value) {
			if (row == null) {
				row = RowFactory.Create();
			}
			row.SetString(name, value);
		}
		/// <summary>
		/// Publishes the values set since the last call as one row; the next SetValue starts a new
		/// row.
		/// </summary>
		public override void NextRow() {
			if (row == null) {
				row = RowFactory.Create();
			}
			listeners.Publish(row);
			row = null;
		}
	}

	/// <summary>
	/// The listeners of a LoadRequest; AddListener adds one.
	/// </summary>
	internal sealed class RowListenerList {
		private readonly WrappedList<RowListener> items = new WrappedList<RowListener>();
		public void AddListener(RowListener listener) {
			items.Add(listener);
		}
		internal void Publish(MetadataRow row) {
			for (int i = 0; i < items.GetItemCount(); i++) {
				items.GetItemAt(i).OnRow(row);
			}
		}
	}

	/// <summary>
	/// Forwards each published row into a RowCollector, or into the queue of a RowPager.
	/// </summary>
	internal sealed class RowListener {
		private readonly RowCollector collector;
		private readonly RowPager pager;
		public RowListener(RowCollector collector) {
			this.collector = collector;
		}
		public RowListener(RowPager pager) {
			this.pager = pager;
		}
		public void OnRow(MetadataRow row) {
			if (collector != null) {
				collector.Add(row);
			} else {
				pager.Put(row);
			}
		}
	}

	/// <summary>
	/// Collects rows; GetRows() returns them.
	/// </summary>
	internal sealed class RowCollector {
		private readonly WrappedList<MetadataRow> rows = new WrappedList<MetadataRow>();
		public void Add(MetadataRow row) {
			rows.Add(row);
		}
		public WrappedList<MetadataRow> GetRows() {
			return rows;
		}
	}

	/// <summary>
	/// A row source run by code rather than by a named definition, such as PrimaryKeyMetadataLoader.
	/// </summary>
	internal interface IMetadataLoader {
		void LoadPrimaryKeys(LoadContext context);
	}
}
