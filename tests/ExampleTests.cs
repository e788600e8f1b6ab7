/*
 * Runs the example program against the test server and checks its exit codes, its console output
 * and the documents it left behind. Console.Out is swapped for a StringWriter and restored in
 * finally, so a failing assertion does not leave later output going into the capture.
 */
using System;
using System.IO;
using Xunit;

namespace DataAccess.Tests {
	public class ExampleTests {
		[Fact]
		public void ExamplePrintsTheDocumentsItInsertedAndTheLibrarysErrorForABadString() {
			using (ServerFixture f = new ServerFixture()) {
				TextWriter console = Console.Out;
				StringWriter output = new StringWriter();
				Console.SetOut(output);
				try {
					Assert.Equal(0, Example.Program.Main(new[] { "Server=127.0.0.1;Port=" + f.Server.Port + ";Database=demo" }));
					// With Server left out, Main returns 1 and prints the library's message
					// instead of throwing.
					Assert.Equal(1, Example.Program.Main(new[] { "Port=" + f.Server.Port + ";Database=demo" }));
				}
				finally {
					Console.SetOut(console);
				}
				string text = output.ToString();
				Assert.Contains("name=Ann age=34 city=Oslo", text);
				Assert.Contains("name=Bo age=27 city=Rome", text);
				Assert.Contains("address.city (type 16)", text);
				Assert.Contains("error: The connection property Server is required.", text);
				// The failed second run adds nothing: the collection holds just the two people
				// printed by the first.
				Assert.Equal(2, f.Server.Documents("demo", "people").Count);
			}
		}
	}
}
