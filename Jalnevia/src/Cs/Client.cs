using System;
using System.Net.Sockets;

namespace Jalnevia.Cs {
    /// <summary>
    /// Sends commands to the servers listed in the appSetting named configName
    /// ("host:port;host:port"). HashCommand picks one server from the hash key, so one key always
    /// reaches the same server while the list stays the same.
    /// </summary>
    public class Client {
        private readonly string serviceName;
        private readonly string configName;
        private readonly string[] servers;

        public Client(string serviceName, string configName) {
            this.serviceName = serviceName;
            this.configName = configName;
            servers = ConfigHelper.GetSetting(configName, "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public T HashCommand<T>(string command, string hashKey, params object[] args) {
            if (servers.Length == 0) {
                throw new ConfigException(serviceName + ": appSetting " + configName + " lists no server");
            }
            string server = servers[(int)(GetHash(hashKey) % (uint)servers.Length)].Trim();
            int colon = server.LastIndexOf(':');
            object[] reply;
            using (var tcp = new TcpClient(server.Substring(0, colon), int.Parse(server.Substring(colon + 1)))) {
                NetworkStream stream = tcp.GetStream();
                DataSerializable.WriteFrame(stream, new object[] { command, args });
                reply = (object[])DataSerializable.ReadFrame(stream);
            }
            if (reply == null) {
                throw new InvalidOperationException(serviceName + " " + server + " closed the connection");
            }
            if (!(bool)reply[0]) {
                throw (Exception)reply[1];
            }
            return (T)reply[1];
        }

        /// <summary>
        /// The same on every machine and runtime, unlike string.GetHashCode.
        /// </summary>
        private static uint GetHash(string key) {
            uint hash = 2166136261;
            foreach (char c in key ?? "") {
                hash = (hash ^ c) * 16777619;
            }
            return hash;
        }
    }
}
