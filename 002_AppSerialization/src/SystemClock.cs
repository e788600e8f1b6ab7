namespace App.Serialization {
	/// <summary>
	/// The system's clock: GetInstance() gives the shared instance, GetUtcTicks() the current UTC time in ticks.
	/// </summary>
	internal sealed class SystemClock {
		private static SystemClock instance = new SystemClock();
		public static SystemClock GetInstance() {
			return instance;
		}
		public long GetUtcTicks() {
			return System.DateTime.UtcNow.Ticks;
		}
	}
}
