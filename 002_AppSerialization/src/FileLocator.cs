using System;
using System.IO;

namespace App.Serialization {
	/// <summary>
	/// A path on disk and the questions asked about it: H exists, AA readable, Q absolute, A parent
	/// folder, O name, g path, Am is a folder, AF the files in the folder (full paths, in name order).
	/// </summary>
	internal sealed class FileLocator {
		private string path;

		public FileLocator(string path) {
			this.path = path;
		}

		public bool H() {
			return File.Exists(path) || Directory.Exists(path);
		}

		public bool AA() {
			try {
				using (new FileStream(path, FileMode.Open, FileAccess.Read)) {
				}
				return true;
			} catch (Exception) {
				return false;
			}
		}

		public FileLocator Q() {
			return new FileLocator(Path.GetFullPath(path));
		}

		/// <summary>
		/// The folder part of the path; empty or null when the path has none.
		/// </summary>
		public string A() {
			return Path.GetDirectoryName(path);
		}

		public string O() {
			return Path.GetFileName(path);
		}

		public string g() {
			return path;
		}

		public bool Am() {
			return Directory.Exists(path);
		}

		public string[] AF() {
			string[] files = Directory.GetFiles(path);
			Array.Sort(files, StringComparer.Ordinal);
			return files;
		}
	}
}
