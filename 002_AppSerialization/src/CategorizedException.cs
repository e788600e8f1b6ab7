/*
 * Exception that carries a category next to its message and also keeps a text combining the two.
 */
using System;

namespace App.Serialization {
	internal class CategorizedException : System.Exception {
		private string category;
		private string fullMessage;
		public CategorizedException(string category, string message) : base(message) {
			this.category = category;
			// A null category becomes empty text, so "Cluster" with "No more channels." combines
			// to "Cluster -- No more channels.".
			fullMessage = (category == null?"":category) + " -- " + message;
		}
		public CategorizedException(string category, string message, System.Exception inner) : base(message, inner) {
			this.category = category;
			fullMessage = (category == null?"":category) + " -- " + message;
		}
	}
}
