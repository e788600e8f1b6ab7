namespace Dornetor
{
	/// <summary>
	/// Where a data load connects: the server and its port. An SSH tunnel points both at its local forward.
	/// </summary>
	public class DataLoadInfo
	{
		public string Server { get; set; }
		public ushort Port { get; set; }
	}
}
