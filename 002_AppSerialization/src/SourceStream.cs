using System.IO;

namespace App.Serialization {
	/// <summary>
	/// A source of bytes: cY(buffer) fills the buffer and gives the count read, or -1 at the end.
	/// </summary>
	internal interface IStreamSource {
		int cY(byte[] buf);
	}

	/// <summary>
	/// A file read in chunks; cY() closes it.
	/// </summary>
	internal sealed class SourceStream : IStreamSource {
		private FileStream stream;

		public SourceStream(string path) {
			this.stream = new FileStream(path, FileMode.Open, FileAccess.Read);
		}

		public int cY(byte[] buf) {
			int read = stream.Read(buf, 0, buf.Length);
			return read > 0 ? read : -1;
		}

		public void cY() {
			stream.Dispose();
		}
	}
}
