/*
 * Frames one command to a monitor and sends it on the socket: a two-byte command code, a two-byte
 * payload length, then the payload, in host byte order.
 */
using System;
using System.Net.Sockets;

namespace NorvoRo.Cx
{
    public static class EPAMonHelpers
    {
        /// <summary>Sends one request: [ushort cmd][ushort payload length][payload]</summary>
        public static int WriteMessage(Socket s, ushort cmd, byte[] payload)
        {
            byte[] msg = new byte[4 + payload.Length];
            Array.Copy(BitConverter.GetBytes(cmd), 0, msg, 0, 2);
            Array.Copy(BitConverter.GetBytes((ushort)payload.Length), 0, msg, 2, 2);
            Array.Copy(payload, 0, msg, 4, payload.Length);
            return s.Send(msg);
        }
    }
}
