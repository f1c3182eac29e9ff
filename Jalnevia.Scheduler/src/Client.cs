/*
 * Sends job-trigger requests to the scheduler service by one of two routes. The MSMQ route sends a
 * binary-formatted string dictionary that holds the job name under "name" plus any extra
 * parameters. The HTTP route makes a GET request with action=trigger and counts it as a success
 * only when the response text is exactly "ok". The two-argument queue overload forwards to the
 * three-argument one with no parameters.
 */
using System;
using System.Collections.Generic;
using System.Messaging;
using System.Net;
using System.Text;

namespace Jalnevia.Scheduler
{
    /// <summary>
    /// 调度服务客户端
    /// </summary>
    public class Client
    {
        /// <summary>
        /// 触发任务执行（通过MSMQ）
        /// </summary>
        /// <param name="queuePath"></param>
        /// <param name="name"></param>
        public static void TriggerByQueue(string queuePath, string name)
        {
            // Passing null skips the parameter merge, so the message body holds only the "name"
            // entry.
            TriggerByQueue(queuePath, name, null);
        }

        /// <summary>
        /// 触发任务执行（通过MSMQ）
        /// </summary>
        /// <param name="queuePath"></param>
        /// <param name="name"></param>
        /// <param name="parameters">所包含的键不能为“name”</param>
        public static void TriggerByQueue(string queuePath, string name,Dictionary<string,string> parameters)
        {
            if (string.IsNullOrEmpty(queuePath)) throw new ArgumentNullException("queuePath");
            if(string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");
            // The capacity of 5 is only an initial size, and the dictionary grows for more
            // parameters.
            Dictionary<string, string> body = new Dictionary<string, string>(5);
            body.Add("name", name);
            if (parameters != null && parameters.Count > 0)
            {
                // "name" is reserved for the job name. A caller key "name" is rejected before any
                // copying, because Add would otherwise throw partway through the loop.
                if (parameters.ContainsKey("name")) throw new ArgumentOutOfRangeException("parameters", @"parameters not allowed contain ""name""");
                foreach (KeyValuePair<string, string> k in parameters)
                {
                    body.Add(k.Key, k.Value);
                }
            }
            using (MessageQueue queue = new MessageQueue(queuePath))
            {
                // MsmqTrigger reads the body with BinaryMessageFormatter and casts it to
                // Dictionary<string,string>, so the formatter and the body type must match on both
                // sides.
                queue.Formatter = new BinaryMessageFormatter();
                queue.Send(body);
            }
            
        }

        /// <summary>
        /// 触发任务执行（通过HTTP）
        /// </summary>
        /// <param name="host"></param>
        /// <param name="name"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static bool Trigger(string host, string name, out string message)
        {
            using (WebClient wc = new WebClient())
            {
                try
                {
                    // Only the name is encoded, as UTF-8. The host is used as given, so it must
                    // end where a query string can begin, because "?action=..." is appended
                    // directly.
                    message = wc.DownloadString(host + "?action=trigger&name=" + UriHelper.UrlEncode(name, Encoding.UTF8));
                }
                catch (Exception ex)
                {
                    // Network and HTTP errors do not propagate: they return false, with the
                    // exception text in message.
                    message = ex.Message;
                    return false;
                }
                // The server's HttpAction replies "ok" when it accepts a trigger. Any other body
                // returns false but is still handed back in message.
                return message == "ok";
            }
        }
    }
}
