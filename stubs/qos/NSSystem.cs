// STAND-IN: this file replaces the outside socket-QoS library that SocketQosHelper imports, which
// cannot be had here. It has only the two calls SocketQosHelper makes: it keeps a handle and a flow
// id per socket and sets the socket's IP type of service from the traffic type where the system
// allows it.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace nsoftware.Sys.Internal.Public {
	internal static class NSSystem {
		// DSCP per traffic type: best effort, background, excellent effort, audio/video, voice, control.
		private static readonly int[] dscp = { 0x00, 0x08, 0x28, 0x28, 0x38, 0x38 };
		private static readonly object sync = new object();
		private static readonly Dictionary<IntPtr, List<Socket>> sockets = new Dictionary<IntPtr, List<Socket>>();
		private static int lastHandle;
		private static int lastFlowId;

		public static void UpdateQOS(Socket socket, Socket peerSocket, EndPoint destination, ref IntPtr qosHandle, short trafficType, ref int flowId, int qosFlags) {
			lock (sync) {
				List<Socket> flows;
				if (qosHandle == IntPtr.Zero || !sockets.TryGetValue(qosHandle, out flows)) {
					if (qosHandle == IntPtr.Zero) {
						qosHandle = new IntPtr(++lastHandle);
					}
					flows = new List<Socket>();
					sockets[qosHandle] = flows;
				}
				if (!flows.Contains(socket)) {
					flows.Add(socket);
				}
				if (flowId == 0) {
					flowId = ++lastFlowId;
				}
			}
			int code = trafficType >= 0 && trafficType < dscp.Length ? dscp[trafficType] : 0;
			SetTypeOfService(socket, code << 2);
		}

		public static void QOSCloseHandle(IntPtr qosHandle) {
			List<Socket> flows;
			lock (sync) {
				if (!sockets.TryGetValue(qosHandle, out flows)) {
					return;
				}
				sockets.Remove(qosHandle);
			}
			foreach (Socket socket in flows) {
				SetTypeOfService(socket, 0);
			}
		}

		private static void SetTypeOfService(Socket socket, int tos) {
			try {
				socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.TypeOfService, tos);
			}
			catch (SocketException) {
				// The system does not allow it (e.g. an IPv6-only socket): the flow stays untagged.
			}
			catch (ObjectDisposedException) {
			}
		}
	}
}
