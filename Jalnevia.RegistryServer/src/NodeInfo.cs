/*
 * Turns a JSON registration payload plus the sender's endpoint into a NodeInfo holding the node's
 * group, host, port, a reverse-resolved host name and its remaining properties. Parse is the only
 * way to build one, since the constructor is private. It rejects payloads without a group or port,
 * and payloads with an empty group, an empty host, or a port that is zero or not an integer. When
 * no host is given, the sender's address is used.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Jalnevia.RegistryServer
{
    public enum RegisterResult
    {
        Ok = 1,
        Exists = 2,
    }
    public enum NodeState
    {
        Initialize,
        Online,
        Offline
    }

    public class NodeInfo
    {
        public readonly Dictionary<string, object> Table;
        public readonly string Group;
        public readonly string Host;
        public readonly string HostName;
        public readonly int Port;
        public readonly string Id;
        public NodeState State;
        /// <summary>
        /// Nothing here sets UpTime, so it stays at DateTime.MinValue until other code changes it.
        /// </summary>
        public DateTime UpTime = DateTime.MinValue;

        NodeInfo(Dictionary<string, object> table, string group, string host, string hostname, int port)
        {
            this.Table = table;
            this.Group = group;
            this.Host = host;
            this.Port = port;
            this.HostName = hostname;
            // Every parsed node starts in Initialize.
            this.State = NodeState.Initialize;

            this.Id = host + ":" + port;
        }

        public static NodeInfo Parse(string data, IPEndPoint remoteEndPoint)
        {
            if (string.IsNullOrEmpty(data))
            {
                throw new ArgumentNullException("data");
            }
            Dictionary<string, object> dic = JsonHelper.Deserialize<Dictionary<string, object>>(data);

            object groupObj;
            if (!dic.TryGetValue("group", out groupObj))
            {
                throw new ArgumentOutOfRangeException("data", "data not contains group property");
            }

            object hostObj;
            object portObj;
            if (!dic.TryGetValue("port", out portObj))
            {
                throw new ArgumentOutOfRangeException("data", "data not contains port property");
            }

            string host;
            if (!dic.TryGetValue("host", out hostObj))
            {
                host = remoteEndPoint.Address.ToString();
                // The fallback host is written into the table, so Table shows it as if the sender
                // had supplied it.
                dic.Add("host", host);
            }
            else
            {
                host = Convert.ToString(hostObj);
                if(string.IsNullOrEmpty(host))
                {
                    throw new ArgumentOutOfRangeException("data", "host illegal");
                }
            }

            string group = Convert.ToString(dic["group"]);
            if(string.IsNullOrEmpty(group))
            {
                throw new ArgumentOutOfRangeException("data", "group is empty");
            }

            int port = 0;
            // "8080" passes; "0" or "abc" throw.
            if (!int.TryParse(Convert.ToString(portObj), out port) || port == 0)
            {
                throw new ArgumentOutOfRangeException("data", "port illegal");
            }

            // Group is kept in its own field and removed from Table; host, port and any other
            // properties stay in Table.
            dic.Remove("group");
            string hostName = "";
            try
            {
                // HostName stays empty if the lookup throws or if the name matches host, ignoring
                // case.
                IPHostEntry remoteHost = Dns.GetHostEntry(remoteEndPoint.Address);
                if (remoteHost != null
                    && !remoteHost.HostName.Equals(host, StringComparison.OrdinalIgnoreCase)
                    )
                {
                    hostName = remoteHost.HostName;
                }
            }
            catch{ }
            return new NodeInfo(dic, group, host, hostName, port);
        }
    }
}
