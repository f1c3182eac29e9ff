using System;
using System.Linq;

namespace Jalnevia.Common.Messages {
    public class MessageQueue {
        /// <summary>
        /// The queue names of a setting that lists them split by ';' or ','; none for null.
        /// </summary>
        public static string[] SplitMessageQueueNames(string names) {
            return (names ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(n => n.Trim()).Where(n => n.Length > 0).ToArray();
        }
    }
}
