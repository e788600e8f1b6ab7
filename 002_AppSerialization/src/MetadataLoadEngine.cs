using System;
using System.Collections.Generic;
using System.Threading;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// The load engine: owns the session, resolves definitions by name and runs a definition or a
	/// loader, pushing rows to the request's listeners or handing them out through a RowPager.
	/// </summary>
	internal sealed class MetadataLoadEngine {
		private readonly ConnectionAdapter session;
		public MetadataLoadEngine(ConnectionAdapter session) {
			this.session = session;
		}
		public ConnectionAdapter GetSession() {
			return session;
		}
		/// <summary>
		/// The definition of that name, or null when there is none: a metadata loader named by its
		/// class name (PrimaryKeyMetadataLoader), else a sys_* table.
		/// </summary>
		public LoadDefinition FindDefinition(string name) {
			IMetadataLoader loader = new PrimaryKeyMetadataLoader();
			if (DataConvert.EqualsIgnoreCase(loader.GetType().Name, name)) {
				return new LoadDefinition(name, null, loader);
			}
			try {
				return new LoadDefinition(name, new MetadataTableFactory().CreateTable(null, null, name), null);
			}
			catch (DataException) {
				return null;
			}
		}
		/// <summary>
		/// Runs the definition and publishes its rows to the request's listeners: a loader fills the
		/// request itself, a sys_* table gives the rows of SELECT * on it.
		/// </summary>
		public void RunDefinition(LoadContext request, LoadDefinition definition, PropertyBag options) {
			if (definition.Loader != null) {
				RunLoader(request, definition.Loader, options);
				return;
			}
			SqlSelectStatement select = new SqlSelectStatement(session.GetParserContext());
			select.SetTable(new SqlTable(definition.Name));
			select.GetColumns().Add(new SqlWildcardColumn());
			WrappedList<MetadataRow> rows = definition.Table.GetRows(new MetadataQueryDataAccess(session), select, null);
			for (int i = 0; i < rows.GetItemCount(); i++) {
				((LoadRequest)request).GetListeners().Publish(rows.GetItemAt(i));
			}
		}
		public void RunLoader(LoadContext request, IMetadataLoader loader, PropertyBag options) {
			loader.LoadPrimaryKeys(request);
		}
		/// <summary>
		/// Pull mode: the rows the push mode would publish are queued in the pager, by a producer
		/// thread started on the first read.
		/// </summary>
		public RowPager PullDefinition(LoadContext request, LoadDefinition definition, PropertyBag options, ILoadHandler handler) {
			return Pull(request, delegate { RunDefinition(request, definition, options); });
		}
		public RowPager PullLoader(LoadContext request, IMetadataLoader loader, PropertyBag options, ILoadHandler handler) {
			return Pull(request, delegate { RunLoader(request, loader, options); });
		}
		private static RowPager Pull(LoadContext request, Action producer) {
			RowPager pager = new RowPager(producer);
			((LoadRequest)request).GetListeners().AddListener(new RowListener(pager));
			return pager;
		}
	}

	/// <summary>
	/// A definition resolved by MetadataLoadEngine.FindDefinition, passed back to MetadataLoadEngine to run: a loader or a sys_* table.
	/// </summary>
	internal sealed class LoadDefinition {
		internal readonly string Name;
		internal readonly MetadataTable Table;
		internal readonly IMetadataLoader Loader;
		internal LoadDefinition(string name, MetadataTable table, IMetadataLoader loader) {
			Name = name;
			Table = table;
			Loader = loader;
		}
	}

	/// <summary>
	/// The handler given to a pull-mode load.
	/// </summary>
	internal interface ILoadHandler {
	}

	/// <summary>
	/// A handler that a RowPager is handed through SetHandler; nothing implements it.
	/// </summary>
	internal interface IPagerHandler {
	}

	/// <summary>
	/// A load task (PageProviderBase).
	/// </summary>
	internal interface ILoadTask {
	}

	/// <summary>
	/// The pull-mode pager: a bounded queue of rows filled by a producer thread, read with
	/// MoveNext(timeout) and GetCurrent(), done when IsDone() is true. A failure of the producer is raised by MoveNext once the
	/// rows queued before it are read.
	/// </summary>
	internal sealed class RowPager {
		private readonly Queue<MetadataRow> queue = new Queue<MetadataRow>();
		private readonly Action producer;
		private Thread thread;
		private int capacity = 1000;
		private int first = 1;
		private int limit = -1;
		private int published;
		private bool finished;
		private Exception failure;
		private MetadataRow current;
		public RowPager(Action producer) {
			this.producer = producer;
		}
		/// <summary>
		/// The most rows queued at once; the producer waits while the queue is full.
		/// </summary>
		public void SetQueueSize(int queueSize) {
			capacity = queueSize;
		}
		/// <summary>
		/// The number (from 1) of the first published row handed out.
		/// </summary>
		public void SetFirstRow(int value) {
			first = value;
		}
		/// <summary>
		/// The most rows handed out; -1 for all.
		/// </summary>
		public void SetMaxRows(int value) {
			limit = value;
		}
		/// <summary>
		/// The handler is not used: the rows are read through MoveNext and GetCurrent.
		/// </summary>
		public void SetHandler(IPagerHandler handler) {
		}
		/// <summary>
		/// True when the producer has finished and every queued row was read.
		/// </summary>
		public bool IsDone() {
			lock (queue) {
				return finished && queue.Count == 0;
			}
		}
		/// <summary>
		/// Moves to the next row, waiting up to timeoutMillis (-1: without limit); false when there
		/// is none.
		/// </summary>
		public bool MoveNext(int timeoutMillis) {
			lock (queue) {
				if (thread == null) {
					thread = new Thread(Produce);
					thread.IsBackground = true;
					thread.Start();
				}
				while (queue.Count == 0 && !finished) {
					if (!Monitor.Wait(queue, timeoutMillis)) {
						return false;
					}
				}
				if (queue.Count == 0) {
					if (failure != null) {
						throw failure;
					}
					return false;
				}
				current = queue.Dequeue();
				Monitor.PulseAll(queue);
				return true;
			}
		}
		public MetadataRow GetCurrent() {
			return current;
		}
		/// <summary>
		/// Queues a published row (the producer's side), waiting while the queue is full.
		/// </summary>
		internal void Put(MetadataRow row) {
			lock (queue) {
				published++;
				if (published < first || (limit >= 0 && published >= first + limit)) {
					return;
				}
				while (queue.Count >= capacity) {
					Monitor.Wait(queue);
				}
				queue.Enqueue(row);
				Monitor.PulseAll(queue);
			}
		}
		private void Produce() {
			try {
				producer();
			}
			catch (Exception error) {
				failure = error;
			}
			finally {
				lock (queue) {
					finished = true;
					Monitor.PulseAll(queue);
				}
			}
		}
	}
}
