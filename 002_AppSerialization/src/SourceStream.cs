using System.IO;

namespace App.Serialization {
	/// <summary>
	/// A source of bytes: Read(buffer) fills the buffer and gives the count read, or -1 at the end.
	/// </summary>
	internal interface IStreamSource {
		int Read(byte[] buf);
	}

	/// <summary>
	/// A file read in chunks; Read() closes it.
	/// </summary>
	internal sealed class SourceStream : IStreamSource {
		private FileStream stream;

		public SourceStream(string path) {
			this.stream = new FileStream(path, FileMode.Open, FileAccess.Read);
		}

		public int Read(byte[] buf) {
			int read = stream.Read(buf, 0, buf.Length);
			return read > 0 ? read : -1;
		}

		public void Close() {
			stream.Dispose();
		}
	}
}
