using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Jalnevia {
    /// <summary>
    /// A command line of the form "/flag /key:value": each flag maps to null, each key to its
    /// value. ToString writes it back, quoting the values that hold spaces or quotes.
    /// </summary>
    public class Arguments : Dictionary<string, string> {
        public static Arguments Parse(string[] args) {
            var arguments = new Arguments();
            foreach (string arg in args.Where(a => a.StartsWith("/"))) {
                int colon = arg.IndexOf(':');
                arguments[colon < 0 ? arg.Substring(1) : arg.Substring(1, colon - 1)] = colon < 0 ? null : arg.Substring(colon + 1);
            }
            return arguments;
        }

        public void Add(string flag) {
            Add(flag, null);
        }

        public override string ToString() {
            return string.Join(" ", this.Select(a => "/" + a.Key + (a.Value == null ? "" : ":" + Quote(a.Value))));
        }

        /// <summary>
        /// Quotes as the Windows command line and Mono read it back: a backslash doubles only
        /// before a quote.
        /// </summary>
        private static string Quote(string value) {
            if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) {
                return value;
            }
            var quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value) {
                if (c == '\\') {
                    backslashes++;
                    continue;
                }
                quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
                backslashes = 0;
            }
            return quoted.Append('\\', backslashes * 2).Append('"').ToString();
        }
    }
}
