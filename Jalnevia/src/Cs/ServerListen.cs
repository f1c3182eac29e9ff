/*
 * Serves ISessionChannel calls over TCP for Client.HashCommand: the constructor creates one
 * instance of the entry assembly's implementation and starts listening, and Serve answers a
 * connection's frames one after another. A request frame is [method name, argument array], and the
 * reply is [true, result] or [false, exception].
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using Jalnevia.Channels;

namespace Jalnevia.Cs {
    /// <summary>
    /// Listens on the Port appSetting and serves the program's ISessionChannel class: each frame
    /// names a method and its arguments, and the reply carries the result or the error.
    /// </summary>
    public class ServerListen : IDisposable {
        private readonly LogManager logManager;
        private readonly TcpListener listener;
        private readonly object channel;

        public ServerListen(LogManager logManager) {
            this.logManager = logManager;
            // Takes the first concrete ISessionChannel class in the entry assembly, and every
            // connection calls this one instance.
            Type type = Assembly.GetEntryAssembly().GetTypes().First(t => !t.IsAbstract && typeof(ISessionChannel).IsAssignableFrom(t));
            channel = Activator.CreateInstance(type);
            int port = ConfigHelper.GetSettingAsInt("Port", 0);
            listener = TcpServer.Listen(port, Serve);
            logManager.Message.WriteTimeLine("{0} listens on port {1}", type.FullName, port);
        }

        private void Serve(TcpClient client) {
            using (var tcp = client) {
                try {
                    NetworkStream stream = tcp.GetStream();
                    object[] request;
                    // ReadFrame gives null when the client closes between frames, which ends the
                    // loop, so one connection can carry many calls.
                    while ((request = (object[])DataSerializable.ReadFrame(stream)) != null) {
                        object[] reply;
                        try {
                            MethodInfo method = typeof(ISessionChannel).GetMethod((string)request[0]);
                            if (method == null) {
                                throw new MissingMethodException(typeof(ISessionChannel).Name, (string)request[0]);
                            }
                            reply = new object[] { true, method.Invoke(channel, (object[])request[1]) };
                        }
                        catch (Exception ex) {
                            // Invoke wraps the method's own exception, so unwrapping it sends back
                            // the original exception for HashCommand to rethrow.
                            Exception error = ex is TargetInvocationException ? ex.InnerException : ex;
                            reply = new object[] { false, error };
                        }
                        DataSerializable.WriteFrame(stream, reply);
                    }
                }
                catch (Exception ex) {
                    // A frame that cannot be read or written ends this connection after it is
                    // logged.
                    logManager.Exception(ex);
                }
            }
        }

        public void Dispose() {
            listener.Stop();
        }
    }
}
