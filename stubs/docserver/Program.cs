// Stand-in document-database server (not a real database): see DocumentServer.cs.
using System;
using System.Threading;

namespace DocServer {
	public static class Program {
		/// <summary>Usage: DocServer PORT [ADDRESS]; listens until killed.</summary>
		public static int Main(string[] args) {
			if (args.Length < 1) {
				Console.Error.WriteLine("usage: DocServer PORT [ADDRESS]");
				return 2;
			}
			var server = new DocumentServer(args.Length > 1 ? args[1] : "127.0.0.1", int.Parse(args[0]));
			server.Start();
			Console.WriteLine("document server listening on " + server.Address + ":" + server.Port);
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}
}
