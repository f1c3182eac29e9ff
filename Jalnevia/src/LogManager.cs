using System;
using System.IO;
using System.Text;

namespace Jalnevia {
    /// <summary>
    /// Writes the log named in the constructor to Logs\{name}.log under the program's folder, and
    /// to the console as well while ToConsole is set. The file is opened for each write, so other
    /// processes may write the same log.
    /// </summary>
    public class LogManager : IDisposable {
        private readonly string path;

        public LogManager(string name) {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            Directory.CreateDirectory(folder);
            path = Path.Combine(folder, name + ".log");
            Message = new LogWriter(this, "Message");
            Warning = new LogWriter(this, "Warning");
            Error = new LogWriter(this, "Error");
        }

        public bool ToConsole { get; set; }
        public LogWriter Message { get; private set; }
        public LogWriter Warning { get; private set; }
        public LogWriter Error { get; private set; }

        public void Exception(Exception ex) {
            Error.WriteTimeLine(ex.ToString());
        }

        internal void Write(string text) {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            lock (this) {
                using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) {
                    stream.Write(bytes, 0, bytes.Length);
                }
                if (ToConsole) {
                    Console.Write(text);
                }
            }
        }

        public void Dispose() {
            // Nothing stays open between writes.
        }
    }

    public class LogWriter {
        private readonly LogManager logManager;
        private readonly string level;

        internal LogWriter(LogManager logManager, string level) {
            this.logManager = logManager;
            this.level = level;
        }

        public void WriteTimeLine(string format, params object[] args) {
            string text = args == null || args.Length == 0 ? format : string.Format(format, args);
            logManager.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + text + Environment.NewLine);
        }

        public void WriteLine() {
            logManager.Write(Environment.NewLine);
        }
    }
}
