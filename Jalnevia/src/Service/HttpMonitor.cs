/*
 * Serves HTTP and WebSocket on one port over raw sockets. TcpServer.Listen hands each connection
 * to Process, which reads the head up to the blank line and parses the request line and headers.
 * It then either upgrades the connection to a WebSocket, or reads a Content-Length body, builds an
 * HttpServerContext with decoded query and form values, calls the handler, and writes one response
 * before the connection closes. Upgraded sockets stay in a locked list while they receive, which
 * lets WebSocketForEach broadcast to them; HttpServerWebSocketContext does the framing in both
 * directions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Jalnevia.Service {
    public delegate void HttpServerWebSocketCallback(HttpServerWebSocketContext context);

    /// <summary>
    /// The service host's HTTP server, on a TcpListener: each request goes to the handler that
    /// Start is given, one request a connection; a WebSocket request (RFC 6455) on the same port
    /// stays open and is announced through WebSocketConnectioned.
    /// </summary>
    public class HttpMonitor : IDisposable {
        private readonly LogManager logManager;
        /// <summary>
        /// Receive loops add and remove entries while WebSocketForEach copies the list, so every
        /// access locks on the list.
        /// </summary>
        private readonly List<HttpServerWebSocketContext> webSockets = new List<HttpServerWebSocketContext>();
        private TcpListener listener;
        private Func<HttpServerContext, HttpStatusCode> handler;

        internal HttpMonitor(LogManager logManager) {
            this.logManager = logManager;
        }

        public event HttpServerWebSocketCallback WebSocketConnectioned;

        internal void Start(int port, Func<HttpServerContext, HttpStatusCode> handler) {
            // The handler is set before Listen, so no accepted connection can reach Process while
            // the handler is still null.
            this.handler = handler;
            listener = TcpServer.Listen(port, Process);
            logManager.Message.WriteTimeLine("HTTP listens on port {0}", port);
        }

        /// <summary>
        /// Calls back once for each open WebSocket; the list may change meanwhile.
        /// </summary>
        public void WebSocketForEach(HttpServerWebSocketCallback callback) {
            HttpServerWebSocketContext[] contexts;
            lock (webSockets) {
                // Callbacks run on the copy outside the lock, so a socket that opens or closes
                // meanwhile does not wait for them.
                contexts = webSockets.ToArray();
            }
            foreach (var context in contexts) {
                callback(context);
            }
        }

        private void Process(TcpClient client) {
            using (var tcp = client) {
                try {
                    Process(tcp.GetStream());
                }
                catch (IOException) {
                    // The other side went away.
                }
                catch (Exception ex) {
                    logManager.Exception(ex);
                }
            }
        }

        private void Process(NetworkStream stream) {
            // Example: the lines "GET /a?b=1 HTTP/1.1" and "Host: x", with the terminating blank
            // line already stripped.
            string[] lines = ReadHead(stream).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length < 2) {
                return;
            }
            // Header names match without regard to case, and a repeated header keeps only its last
            // value because the indexer replaces.
            var headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++) {
                int colon = lines[i].IndexOf(':');
                if (colon > 0) {
                    headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                }
            }
            // The upgrade is checked before any body is read, and the connection then stays inside
            // AcceptWebSocket until it closes.
            if ("websocket".Equals(headers["Upgrade"], StringComparison.OrdinalIgnoreCase)) {
                AcceptWebSocket(stream, headers["Sec-WebSocket-Key"]);
                return;
            }
            string body = "";
            int length;
            // A Content-Length that is missing, does not parse, or is zero or negative means no
            // body, so the form stays empty.
            if (int.TryParse(headers["Content-Length"], out length) && length > 0) {
                // A connection that closes early raises EndOfStreamException, which is an
                // IOException that Process silently drops.
                body = Encoding.UTF8.GetString(TcpServer.ReadBytes(stream, length) ?? throw new EndOfStreamException());
            }
            // Example: "/s%20t?action=run&x=1" gives the path "/s t" and the query action=run,
            // x=1.
            string target = requestLine[1];
            int question = target.IndexOf('?');
            var context = new HttpServerContext(
                WebUtility.UrlDecode(question < 0 ? target : target.Substring(0, question)),
                ParseQuery(question < 0 ? "" : target.Substring(question + 1)),
                ParseQuery(body));
            HttpStatusCode status;
            try {
                status = handler(context);
            }
            catch (Exception ex) {
                // A throwing handler still gets an answer: status 500 with the exception message
                // as the body, after the exception is logged.
                logManager.Exception(ex);
                status = HttpStatusCode.InternalServerError;
                context.Content = ex.Message;
            }
            // Null content sends an empty body; Content-Length counts UTF-8 bytes, not characters,
            // so "é" counts as 2.
            byte[] content = Encoding.UTF8.GetBytes(context.Content ?? "");
            var head = new StringBuilder();
            // The status line gives the number and the enum name, for example "HTTP/1.1 404
            // NotFound", not the standard reason phrase.
            head.Append("HTTP/1.1 ").Append((int)status).Append(' ').Append(status).Append("\r\n");
            if (context.ResponseHeader["Content-Type"] == null) {
                context.ResponseHeader["Content-Type"] = "text/html; charset=utf-8";
            }
            foreach (string key in context.ResponseHeader) {
                head.Append(key).Append(": ").Append(context.ResponseHeader[key]).Append("\r\n");
            }
            // These two headers follow the handler's headers, and the connection closes after this
            // single response.
            head.Append("Content-Length: ").Append(content.Length).Append("\r\nConnection: close\r\n\r\n");
            byte[] headBytes = Encoding.UTF8.GetBytes(head.ToString());
            stream.Write(headBytes, 0, headBytes.Length);
            stream.Write(content, 0, content.Length);
        }

        /// <summary>
        /// Reads one byte at a time so nothing past the blank line is consumed, which leaves the
        /// body or the first WebSocket frame in the stream.
        /// </summary>
        private static string ReadHead(Stream stream) {
            var head = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) >= 0) {
                head.Add((byte)b);
                int n = head.Count;
                if (n >= 4 && head[n - 4] == '\r' && head[n - 3] == '\n' && head[n - 2] == '\r' && head[n - 1] == '\n') {
                    return Encoding.UTF8.GetString(head.ToArray(), 0, n - 4);
                }
            }
            throw new EndOfStreamException();
        }

        /// <summary>
        /// Example: "a=1&amp;&amp;b&amp;a=%20x" gives a with the values "1" and " x", and b with
        /// ""; the empty pair is skipped.
        /// </summary>
        private static NameValueCollection ParseQuery(string query) {
            var values = new NameValueCollection();
            foreach (string pair in query.Split('&')) {
                if (pair.Length == 0) {
                    continue;
                }
                int equals = pair.IndexOf('=');
                values.Add(WebUtility.UrlDecode(equals < 0 ? pair : pair.Substring(0, equals)),
                    equals < 0 ? "" : WebUtility.UrlDecode(pair.Substring(equals + 1)));
            }
            return values;
        }

        private void AcceptWebSocket(NetworkStream stream, string key) {
            string accept;
            using (var sha1 = SHA1.Create()) {
                // The accept value is Base64 of SHA-1 over the client's key joined with the fixed
                // GUID of RFC 6455.
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            }
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            stream.Write(head, 0, head.Length);
            // The context is listed before it is announced, so a broadcast from an event handler
            // already reaches it.
            var context = new HttpServerWebSocketContext(stream);
            lock (webSockets) {
                webSockets.Add(context);
            }
            try {
                var connectioned = WebSocketConnectioned;
                if (connectioned != null) {
                    connectioned(context);
                }
                // Each Receive handles one message; a close frame ends the loop, and a dropped
                // connection throws out to Process.
                while (context.Receive()) {
                }
            }
            finally {
                lock (webSockets) {
                    webSockets.Remove(context);
                }
            }
        }

        public void Dispose() {
            // The listener is null until Start; stopping it leaves connections already accepted
            // open.
            if (listener != null) {
                listener.Stop();
            }
        }
    }

    /// <summary>
    /// One open WebSocket: text frames both ways, pings answered, closed by either side.
    /// </summary>
    public class HttpServerWebSocketContext {
        private readonly Stream stream;
        /// <summary>
        /// Set once a write fails or a close frame arrives, after which sends are silently dropped.
        /// </summary>
        private bool closed;

        internal HttpServerWebSocketContext(Stream stream) {
            this.stream = stream;
        }

        public event EventHandler<HttpServerWebSocketMessageEventArgs> DataReceived;

        public void Send(string text) {
            SendFrame(0x1, Encoding.UTF8.GetBytes(text));
        }

        private void SendFrame(int opcode, byte[] payload) {
            // 0x80 sets FIN, so each message goes out as a single unmasked frame.
            var frame = new List<byte> { (byte)(0x80 | opcode) };
            // Example lengths: 5 is one byte, 5; 300 is 126 followed by 1 and 44 (big-endian);
            // anything over 65535 is 127 followed by eight bytes.
            if (payload.Length < 126) {
                frame.Add((byte)payload.Length);
            }
            else if (payload.Length < 65536) {
                frame.AddRange(new byte[] { 126, (byte)(payload.Length >> 8), (byte)payload.Length });
            }
            else {
                frame.Add(127);
                for (int shift = 56; shift >= 0; shift -= 8) {
                    frame.Add((byte)((long)payload.Length >> shift));
                }
            }
            frame.AddRange(payload);
            // The lock stops frames from concurrent senders, including the pong and close replies
            // from Receive, from interleaving.
            lock (this) {
                if (closed) {
                    return;
                }
                try {
                    stream.Write(frame.ToArray(), 0, frame.Count);
                }
                catch (IOException) {
                    closed = true;
                }
                catch (ObjectDisposedException) {
                    closed = true;
                }
            }
        }

        /// <summary>
        /// Reads one message; false once the socket is closed.
        /// </summary>
        internal bool Receive() {
            var message = new List<byte>();
            while (true) {
                // FIN is in bit 7 of the first byte and the opcode in its low 4 bits; the mask
                // flag is in bit 7 of the second byte and the length in its low 7 bits.
                byte[] head = Read(2);
                int opcode = head[0] & 0x0F;
                long length = head[1] & 0x7F;
                // 126 means a 2-byte length follows and 127 an 8-byte one, both big-endian; for
                // example, 126 then 1 and 44 gives 300.
                if (length >= 126) {
                    byte[] extended = Read(length == 126 ? 2 : 8);
                    length = 0;
                    foreach (byte b in extended) {
                        length = (length << 8) | b;
                    }
                }
                // Client frames carry a 4-byte key, and payload byte i is XORed with key[i % 4].
                byte[] mask = (head[1] & 0x80) != 0 ? Read(4) : null;
                byte[] payload = Read((int)length);
                for (int i = 0; mask != null && i < payload.Length; i++) {
                    payload[i] ^= mask[i % 4];
                }
                // A close frame has its payload echoed back; the socket is then marked closed, and
                // the loop in AcceptWebSocket ends.
                if (opcode == 0x8) {
                    SendFrame(0x8, payload);
                    lock (this) {
                        closed = true;
                    }
                    return false;
                }
                // A ping is answered with a pong that carries the same payload, without breaking
                // the message being assembled.
                if (opcode == 0x9) {
                    SendFrame(0xA, payload);
                    continue;
                }
                if (opcode == 0xA) {
                    continue;
                }
                // Text, binary and continuation payloads are all appended, and the message ends at
                // the first frame with FIN set.
                message.AddRange(payload);
                if ((head[0] & 0x80) != 0) {
                    break;
                }
            }
            var received = DataReceived;
            if (received != null) {
                received(this, new HttpServerWebSocketMessageEventArgs(Encoding.UTF8.GetString(message.ToArray())));
            }
            return true;
        }

        private byte[] Read(int count) {
            // A stream that ends early raises EndOfStreamException, which ends Receive and the
            // connection.
            return TcpServer.ReadBytes(stream, count) ?? throw new EndOfStreamException();
        }
    }

    public class HttpServerWebSocketMessageEventArgs : EventArgs {
        internal HttpServerWebSocketMessageEventArgs(string message) {
            Message = message;
        }

        public string Message { get; private set; }
    }
}
