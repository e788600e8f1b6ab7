/*
 * Applies QoS tagging to a connected loopback socket pair with SocketQosHelper and checks the
 * handle, the flow id and the socket's IP type-of-service value. It then closes the handle and
 * checks that the tagging is gone.
 */
using System;
using System.Net;
using System.Net.Sockets;
using App.Serialization;
using Xunit;

namespace DataAccess.Tests {
	public class QosTests {
		[Fact]
		public void SocketPairIsTaggedAndTheHandleClosed() {
			// Port 0 lets the system choose a free port, read back through LocalEndpoint.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
				socket.Connect(listener.LocalEndpoint);
				using (Socket peer = listener.AcceptSocket()) {
					IntPtr handle = IntPtr.Zero;
					int flowId = 0;
					// Type and flags zero: nothing is asked of the QoS library.
					SocketQosHelper.ApplyQos(socket, peer, ref handle, 0, ref flowId, 0);
					Assert.Equal(IntPtr.Zero, handle);
					Assert.Equal(0, flowId);
					// Traffic type 4 (voice) with the non-adaptive flag.
					SocketQosHelper.ApplyQos(socket, peer, ref handle, 4, ref flowId, 2);
					Assert.NotEqual(IntPtr.Zero, handle);
					Assert.NotEqual(0, flowId);
					// The expected value is 0x38 shifted left by two bits, 224, placing it in the
					// upper six bits of the type-of-service byte.
					Assert.Equal(0x38 << 2, (int)socket.GetSocketOption(SocketOptionLevel.IP, SocketOptionName.TypeOfService));
					SocketQosHelper.CloseQosHandle(ref handle);
					Assert.Equal(IntPtr.Zero, handle);
					// Closing the QoS handle also clears the type-of-service value on the socket.
					Assert.Equal(0, (int)socket.GetSocketOption(SocketOptionLevel.IP, SocketOptionName.TypeOfService));
				}
			}
			listener.Stop();
		}
	}
}
