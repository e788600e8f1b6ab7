using System;

namespace App.Serialization {
	/// <summary>
	/// A provider error with a category (the component or kind). It is not a CategorizedException,
	/// which failover counts as a lost connection.
	/// </summary>
	internal class DataException : Exception {
		private string category;
		public DataException(string category, string message) : base(message) {
			this.category = category;
		}
		public DataException(string category, string message, Exception inner) : base(message, inner) {
			this.category = category;
		}
	}

	internal class RecordNotFoundException : DataException {
		public RecordNotFoundException(string message) : base("RecordNotFound", message) {
		}
	}

	internal sealed class CreateTableException : DataException {
		public CreateTableException(string message, Exception inner) : base("CreateTable", message, inner) {
		}
		public static Exception Create(Exception inner, string format, object[] args) {
			return new CreateTableException(MessageFormatter.Format(format, args), inner);
		}
	}

	internal static class ErrorFactory {
		/// <summary>
		/// The code becomes the error's category.
		/// </summary>
		public static Exception Create(int code, string message) {
			return new DataException(DataConvert.IntToString(code), message);
		}
	}
}
