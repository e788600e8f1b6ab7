/*
 * Error with the fixed category "Cluster" and a fixed message, wrapping the failure that caused
 * it.
 */
using System;

namespace App.Serialization {
	internal sealed class ClusterChannelException : CategorizedException {
		public ClusterChannelException(System.Exception inner) : base ("Cluster", "No more channels.", inner) {
		}
	}
}
