/*
 * Applies socket QoS through NSSystem only when a traffic type or flags are given, and closes a
 * QoS handle once. The handle and flow id are passed by ref so the caller's values carry between
 * calls.
 */
using System;
using System.Net.Sockets;

using nsoftware.Sys.Internal.Public;

namespace App.Serialization
{
    internal sealed class SocketQosHelper
    {
        public static void ApplyQos(Socket socket, Socket peerSocket, ref System.IntPtr qosHandle, short trafficType, ref int flowId, int qosFlags)
        {
            // With both zero, the update is skipped and qosHandle and flowId stay unchanged.
            bool nothingRequested = trafficType == 0 && qosFlags == 0;
            if (!nothingRequested)
            {
                NSSystem.UpdateQOS(socket, peerSocket, null, ref qosHandle, trafficType, ref flowId, qosFlags);
                return;
            }
        }

        public static void CloseQosHandle(ref System.IntPtr qosHandle)
        {
            if (qosHandle != System.IntPtr.Zero)
            {
                NSSystem.QOSCloseHandle(qosHandle);
                // Resetting to Zero makes a repeated call do nothing rather than close the same
                // handle again.
                qosHandle = System.IntPtr.Zero;
                return;
            }
        }
    }
}
