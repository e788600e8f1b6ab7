namespace App.Serialization {
	/// <summary>
	/// The system's clock: B() gives the shared instance, n() the current UTC time in ticks.
	/// </summary>
	internal sealed class SystemClock {
		private static SystemClock instance = new SystemClock();
		public static SystemClock B() {
			return instance;
		}
		public long n() {
			return System.DateTime.UtcNow.Ticks;
		}
	}
}
