using System.Text;

namespace Jalnevia {
    public static class UriHelper {
        /// <summary>
        /// Percent-encodes every byte of the value in that encoding but letters, digits and "-_.~".
        /// </summary>
        public static string UrlEncode(string value, Encoding encoding) {
            var encoded = new StringBuilder();
            foreach (byte b in encoding.GetBytes(value)) {
                char c = (char)b;
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || "-_.~".IndexOf(c) >= 0) {
                    encoded.Append(c);
                }
                else {
                    encoded.Append('%').Append(b.ToString("X2"));
                }
            }
            return encoded.ToString();
        }
    }
}
