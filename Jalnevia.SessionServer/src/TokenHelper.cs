/*
 * Builds new token arrays instead of changing the given one, so arrays already handed out stay
 * intact.
 */
using System;

namespace Jalnevia.SessionServer
{
    class TokenHelper
    {
        /// <summary>
        /// Drops every entry equal to token and returns null when nothing remains, which Remove
        /// uses to delete the id.
        /// </summary>
        public static string[] Remove(string[] tokens, string token)
        {
            string[] _temp = new string[tokens.Length];
            int j = 0;
            for (int i = 0, len = tokens.Length; i < len; i++)
            {
                if (!string.Equals(tokens[i], token))
                {
                    _temp[j++] = tokens[i];
                }
            }
            if (j == 0) return null;
            string[] _ntokens = new string[j];
            Array.Copy(_temp, 0, _ntokens, 0, j);
            return _ntokens;
        }

        /// <summary>
        /// Returns a copy one element longer with the token last.
        /// </summary>
        public static string[] Append(string[] tokens, string token)
        {
            int len = tokens.Length;
            string[] _ntokens = new string[len + 1];
            Array.Copy(tokens, 0, _ntokens, 0, len);
            _ntokens[len] = token;
            return _ntokens;
        }
    }
}
