/*
 * ConnectionPool keeps two lists, active and idle, and MarkIdle moves a connection from one to the
 * other without adding duplicates. ConnectionSelector defines how a connection is picked from a
 * pool and released. Its static Default is a single RoundRobinSelector, so every caller using
 * Default shares one rotation position.
 */
using System;

namespace App.Serialization {
  internal class SharedLockHolder {
    private static object syncRoot = new object();
  }
  sealed class ConnectionPool {
    public WrappedList<Connection> GetActive() {
      return this.active;
    }

    /// <summary>
    /// A connection is added to idle even if it was never active.
    /// </summary>
    public void MarkIdle(Connection connection) {
      if(this.active.Contains(connection)) {
        this.active.Remove(connection);
      }
      if(!this.idle.Contains(connection)) {
        this.idle.Add(connection);
      }
    }
    private WrappedList<Connection> active = new WrappedList<Connection>();
    private WrappedList<Connection> idle = new WrappedList<Connection>();
  }

  abstract class ConnectionSelector {
    protected ConnectionSelector() {}

    internal abstract bool CanUse(string name);
    internal abstract void Release(Connection connection);

    internal abstract Connection Select(ConnectionPool pool);
    public static ConnectionSelector Default = new RoundRobinSelector();
  }

  sealed class RoundRobinSelector : ConnectionSelector {
    private Connection current;
    private int position = 0;

    public RoundRobinSelector() {
    }

    /// <summary>
    /// This selector accepts no name, and its Release keeps no state.
    /// </summary>
    internal override bool CanUse(string name) {
      return false;
    }

    internal override void Release(Connection connection) { }

    internal override Connection Select(ConnectionPool pool) {
      WrappedList<Connection> active = pool.GetActive();
      // An empty or missing active list throws a ClusterChannelException with no inner cause.
      if(active == null || active.GetItemCount() == 0) {
        throw new ClusterChannelException(null);
      }
      // The index wraps with the list size. For example, with position 5 and 3 active connections,
      // index 2 is chosen and position becomes 6.
      this.current = active.GetItemAt(this.position++ % active.GetItemCount());
      return this.current;
    }
  }
}
