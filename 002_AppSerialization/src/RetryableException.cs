using System;

namespace App.Serialization {
	/// <summary>
	/// An error after which the call may be tried again; GetRetryDelay() is the delay in milliseconds to wait
	/// first (zero or less: keep the caller's delay).
	/// </summary>
	internal class RetryableException : Exception {
		private int delay;
		public RetryableException(string message, int delay) : base(message) {
			this.delay = delay;
		}
		public int GetRetryDelay() {
			return delay;
		}
	}

	/// <summary>
	/// Retry policy: OnGiveUp(error) is told of a failure that will not be retried, ShouldRetry(error) decides
	/// whether a retryable failure is tried again. This policy retries every retryable failure.
	/// </summary>
	internal class RetryPolicy {
		public virtual void OnGiveUp(Exception error) {
		}
		public virtual bool ShouldRetry(RetryableException error) {
			return true;
		}
	}
}
