// STAND-IN: this file replaces the outside socket-QoS library that SocketQosHelper imports, which
// cannot be had here. It has only the two calls SocketQosHelper makes; their work is issue 7.
using System;
using System.Net;
using System.Net.Sockets;

namespace nsoftware.Sys.Internal.Public {
	internal static class NSSystem {
		public static void UpdateQOS(Socket socket, Socket peerSocket, EndPoint destination, ref IntPtr qosHandle, short trafficType, ref int flowId, int qosFlags) {
			throw new NotImplementedException("issue 7: socket QoS tagging (handle, flow id, type of service)");
		}
		public static void QOSCloseHandle(IntPtr qosHandle) {
			throw new NotImplementedException("issue 7: closing a socket QoS handle");
		}
	}
}
