using System;
using System.IO;

namespace App.Serialization {
	/// <summary>
	/// A path on disk and the questions asked about it; ListFiles gives the files in the folder (full paths, in name
	/// order).
	/// </summary>
	internal sealed class FileLocator {
		private string path;

		public FileLocator(string path) {
			this.path = path;
		}

		public bool Exists() {
			return File.Exists(path) || Directory.Exists(path);
		}

		public bool CanRead() {
			try {
				using (new FileStream(path, FileMode.Open, FileAccess.Read)) {
				}
				return true;
			} catch (Exception) {
				return false;
			}
		}

		public FileLocator GetAbsoluteFile() {
			return new FileLocator(Path.GetFullPath(path));
		}

		/// <summary>
		/// The folder part of the path; empty or null when the path has none.
		/// </summary>
		public string GetParent() {
			return Path.GetDirectoryName(path);
		}

		public string GetName() {
			return Path.GetFileName(path);
		}

		public string GetPath() {
			return path;
		}

		public bool IsDirectory() {
			return Directory.Exists(path);
		}

		public string[] ListFiles() {
			string[] files = Directory.GetFiles(path);
			Array.Sort(files, StringComparer.Ordinal);
			return files;
		}
	}
}
