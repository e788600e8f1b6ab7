using System;

namespace App.Serialization {
	/// <summary>
	/// An error after which the call may be tried again; k() is the delay in milliseconds to wait
	/// first (zero or less: keep the caller's delay).
	/// </summary>
	internal class Lw : Exception {
		private int delay;
		public Lw(string message, int delay) : base(message) {
			this.delay = delay;
		}
		public int k() {
			return delay;
		}
	}

	/// <summary>
	/// Retry policy: l(error) is told of a failure that will not be retried, M(error) decides
	/// whether a retryable failure is tried again. This policy retries every retryable failure.
	/// </summary>
	internal class es {
		public virtual void l(Exception error) {
		}
		public virtual bool M(Lw error) {
			return true;
		}
	}
}
