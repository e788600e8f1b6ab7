using System;
using System.Collections.Generic;
using System.Threading;
using EvdeFen.Sql;

namespace App.Serialization {
	/// <summary>
	/// The load engine: owns the session, resolves definitions by name and runs a definition or a
	/// loader, pushing rows to the request's listeners or handing them out through a POF pager.
	/// </summary>
	internal sealed class wK {
		private readonly ConnectionAdapter session;
		public wK(ConnectionAdapter session) {
			this.session = session;
		}
		public ConnectionAdapter M() {
			return session;
		}
		/// <summary>
		/// The definition of that name, or null when there is none: a metadata loader named by its
		/// class name (PrimaryKeyMetadataLoader), else a sys_* table.
		/// </summary>
		public we n(string name) {
			IMetadataLoader loader = new PrimaryKeyMetadataLoader();
			if (DataConvert.EqualsIgnoreCase(loader.GetType().Name, name)) {
				return new we(name, null, loader);
			}
			try {
				return new we(name, new MetadataTableFactory().CreateTable(null, null, name), null);
			}
			catch (DataException) {
				return null;
			}
		}
		/// <summary>
		/// Runs the definition and publishes its rows to the request's listeners: a loader fills the
		/// request itself, a sys_* table gives the rows of SELECT * on it.
		/// </summary>
		public void M(LoadContext request, we definition, PropertyBag options) {
			if (definition.Loader != null) {
				y(request, definition.Loader, options);
				return;
			}
			SqlSelectStatement select = new SqlSelectStatement(session.GetParserContext());
			select.SetTable(new SqlTable(definition.Name));
			select.GetColumns().Add(new SqlWildcardColumn());
			WrappedList<MetadataRow> rows = definition.Table.xq(new MetadataQueryDataAccess(session), select, null);
			for (int i = 0; i < rows.GetItemCount(); i++) {
				((PPa)(object)request).P().Publish(rows.GetItemAt(i));
			}
		}
		public void y(LoadContext request, IMetadataLoader loader, PropertyBag options) {
			loader.LoadPrimaryKeys(request);
		}
		/// <summary>
		/// Pull mode: the rows the push mode would publish are queued in the pager, by a producer
		/// thread started on the first read.
		/// </summary>
		public POF M(LoadContext request, we definition, PropertyBag options, zh handler) {
			return Pull(request, delegate { M(request, definition, options); });
		}
		public POF Q(LoadContext request, IMetadataLoader loader, PropertyBag options, zh handler) {
			return Pull(request, delegate { y(request, loader, options); });
		}
		private static POF Pull(LoadContext request, Action producer) {
			POF pager = new POF(producer);
			((PPa)(object)request).P().wj(new PLt(pager));
			return pager;
		}
	}

	/// <summary>
	/// A definition resolved by wK.n, passed back to wK to run: a loader or a sys_* table.
	/// </summary>
	internal sealed class we {
		internal readonly string Name;
		internal readonly MetadataTable Table;
		internal readonly IMetadataLoader Loader;
		internal we(string name, MetadataTable table, IMetadataLoader loader) {
			Name = name;
			Table = table;
			Loader = loader;
		}
	}

	/// <summary>
	/// The handler given to a pull-mode load.
	/// </summary>
	internal interface zh {
	}

	/// <summary>
	/// A handler that a POF pager is handed through B(zq); nothing implements it.
	/// </summary>
	internal interface zq {
	}

	/// <summary>
	/// A load task (PageProviderBase).
	/// </summary>
	internal interface Ku {
	}

	/// <summary>
	/// The pull-mode pager: a bounded queue of rows filled by a producer thread, read with
	/// X(timeout) and D(), done when B() is true. A failure of the producer is raised by X once the
	/// rows queued before it are read.
	/// </summary>
	internal sealed class POF {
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
		public POF(Action producer) {
			this.producer = producer;
		}
		/// <summary>
		/// The most rows queued at once; the producer waits while the queue is full.
		/// </summary>
		public void k(int queueSize) {
			capacity = queueSize;
		}
		/// <summary>
		/// The number (from 1) of the first published row handed out.
		/// </summary>
		public void S(int value) {
			first = value;
		}
		/// <summary>
		/// The most rows handed out; -1 for all.
		/// </summary>
		public void A(int value) {
			limit = value;
		}
		/// <summary>
		/// The handler is not used: the rows are read through X and D.
		/// </summary>
		public void B(zq handler) {
		}
		/// <summary>
		/// True when the producer has finished and every queued row was read.
		/// </summary>
		public bool B() {
			lock (queue) {
				return finished && queue.Count == 0;
			}
		}
		/// <summary>
		/// Moves to the next row, waiting up to timeoutMillis (-1: without limit); false when there
		/// is none.
		/// </summary>
		public bool X(int timeoutMillis) {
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
		public MetadataRow D() {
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
