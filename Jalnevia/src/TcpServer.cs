using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Jalnevia {
    internal static class TcpServer {
        /// <summary>
        /// Listens on the port and serves each connection on a background thread of its own until
        /// the listener is stopped.
        /// </summary>
        internal static TcpListener Listen(int port, Action<TcpClient> serve) {
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            new Thread(() => {
                try {
                    while (true) {
                        TcpClient tcp = listener.AcceptTcpClient();
                        new Thread(() => serve(tcp)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) {
                    // The listener was stopped.
                }
                catch (ObjectDisposedException) {
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>
        /// Reads exactly count bytes; null when the stream ends first.
        /// </summary>
        internal static byte[] ReadBytes(Stream stream, int count) {
            byte[] buffer = new byte[count];
            for (int read = 0, n; read < count; read += n) {
                n = stream.Read(buffer, read, count - read);
                if (n == 0) {
                    return null;
                }
            }
            return buffer;
        }
    }
}
