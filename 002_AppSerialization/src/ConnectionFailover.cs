/*
 * Recovers from a connection failure by switching to the next reachable candidate. When an
 * exception is recognised as a connection failure, the current connection is moved to the pool's
 * idle list and released through the selector, then the candidates are tried in list order. The
 * first candidate whose Connect returns is added to the pool's active list and becomes
 * currentConnection. The fields candidates, currentConnection and selector are not assigned here,
 * so they need values before TryFailover runs.
 */
using System;

namespace App.Serialization {
  abstract class ConnectionFailover {
    protected internal WrappedList<ConnectionCandidate> candidates;
    protected internal Connection currentConnection;
    protected internal ConnectionSelector selector;
    private ConnectionPool pool;

    protected ConnectionFailover(ConnectionPool pool) {
      this.pool = pool;
    }

    protected internal abstract Connection OpenConnection(string server, string database);

    /// <summary>
    /// Returns false and changes nothing when the error is not a connection failure. Otherwise it
    /// returns true after a successful reconnect, or lets Reconnect's exception propagate. The old
    /// connection is marked idle and released first, because Reconnect overwrites
    /// currentConnection.
    /// </summary>
    public bool TryFailover(Exception error) {
        if(IsConnectionFailure(error)) {
            pool.MarkIdle(currentConnection);
            selector.Release(currentConnection);
            this.Reconnect();
            return true;
        }
        return false;
      }
    /// <summary>
    /// Tries each candidate in order; the first that connects becomes the current, active connection.
    /// When none can be reached the failover ends with a cluster channel failure.
    /// </summary>
    private void Reconnect() {
      Exception lastError = null;
      for(int i = 0; i < candidates.GetItemCount(); i++) {
        Connection connection = null;
        ConnectionCandidate candidate = candidates.GetItemAt(i);
        // The loop body runs once per candidate: success returns, and any failure breaks out to
        // the next candidate, so no candidate is retried.
        while(true) {
          try {
            connection = candidate.Connect(currentConnection);
          }
          catch(ClusterChannelException channelError) {
            // A channel failure from one candidate aborts the whole failover instead of moving on
            // to the next candidate.
            throw channelError;
          }
          catch(Exception error) {
            if(connection != null) {
              pool.MarkIdle(connection);
            }
            selector.Release(currentConnection);
            lastError = error;
            break;
          }
          pool.GetActive().Add(connection);
          currentConnection = connection;
          return;
        }
      }
      // If the candidate list is empty, lastError is still null here.
      throw new ClusterChannelException(lastError);
    }

    private static bool IsConnectionFailure(Exception error) {
      // Walks the whole inner-exception chain, testing the message of each transport error in it.
      for(Exception ex = error; ex != null; ex = ex.InnerException) {
        // Any CategorizedException anywhere in the chain counts as a connection failure, whatever
        // its message.
        if(ex is CategorizedException) {
          return true;
        }
        if(ex is TransportException) {
          // Lower-casing makes the match case-insensitive; both phrases below are written in lower
          // case.
          string text = ex.Message.ToLower();
          if(text.Contains("actively refused")) {
            return true;
          }
          if(text.Contains("action impossible while not connected.")) {
            return true;
          }
        }
      }
      return false;
    }
  }
}
