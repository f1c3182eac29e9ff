/*
 * Hosts the session service. Start validates the Expires and Port settings, builds HASH_POOL_SIZE
 * CacheManager shards sharing one timeout, and starts a background thread that sweeps expired
 * sessions every minute. SessionServer chooses a shard by id hash modulo the pool size, so
 * CacheManagers must be set before any session call. HttpProcess serves an HTML admin page that
 * can search or remove the sessions of one id, and otherwise lists recent sessions from all shards
 * with totals and remaining seconds.
 */
using Jalnevia;
using Jalnevia.Cs;
using Jalnevia.Service;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;

namespace Jalnevia.SessionServer
{
    public class Program : IService, IHttpService
    {
        /// <summary>
        /// Used as the modulus for shard selection, so it must be positive; an integer remainder by
        /// zero throws DivideByZeroException.
        /// </summary>
        public static int HASH_POOL_SIZE = ConfigHelper.GetSettingAsInt("HashPoolSize", 10);

        /// <summary>
        /// Static so that SessionServer instances, created freely, reach the same shards.
        /// </summary>
        internal static CacheManager[] CacheManagers;

        ServerListen csListen;
        Thread cleanThread;
        string hostname, servername;
        uint cfgExpires;

        static void Main(string[] args)
        {
            ServiceHelper.Entry(args);
        }

        #region IService 成员

        public void Start(ServiceContext serviceContext)
        {
            hostname = Dns.GetHostName();
            servername = serviceContext.ServiceName;

            // Seconds; each CacheManager converts this to milliseconds.
            uint expires = (uint)ConfigHelper.GetSettingAsInt("Expires", 0);
            if (expires < 1)
            {
                serviceContext.LogManager.Error.WriteTimeLine("appSetting Expres invalid");
                throw new System.Configuration.ConfigurationErrorsException("appSetting Expres invalid");
            }
            cfgExpires = expires;

            // The array is filled completely before it is published through CacheManagers.
            var managers = new CacheManager[HASH_POOL_SIZE];
            for (int i = 0; i < HASH_POOL_SIZE; i++) managers[i] = new CacheManager(expires);
            CacheManagers = managers;

            int port = ConfigHelper.GetSettingAsInt("Port", 0);
            if (port < 1)
            {
                serviceContext.LogManager.Error.WriteTimeLine("appSetting Port invalid");
                throw new System.Configuration.ConfigurationErrorsException("appSetting Port invalid");
            }

            csListen = new ServerListen(serviceContext.LogManager);

            // As a background thread it does not keep the process alive on shutdown.
            cleanThread = new Thread(CleanHandler);
            cleanThread.IsBackground = true;
            cleanThread.Start(serviceContext.LogManager);

        }

        void CleanHandler(object userState)
        {
            var writer = ((LogManager)userState).Message;

            while (true)
            {
                // Sleeps first, so the first sweep runs one minute after start.
                Thread.Sleep(60000);

                int cleanTotal = 0;
                for (int i = 0; i < HASH_POOL_SIZE; i++)
                {
                    // CleanExpired takes the shard lock per removal, so session calls can
                    // interleave with a sweep.
                    cleanTotal += CacheManagers[i].CleanExpired();
                }

                writer.WriteTimeLine("Clean: " + cleanTotal);
            }
        }

        public void Stop(ServiceContext serviceContext)
        {
            // Any exception from Abort is swallowed so the listener is still disposed.
            try { cleanThread.Abort(); }
            catch { }
            csListen.Dispose();
        }
        #endregion

        #region IHttpService 成员

        public HttpStatusCode HttpProcess(HttpServerContext httpContext)
        {
            if (httpContext.Path.Equals("/favicon.ico"))
                return HttpStatusCode.NotFound;

            // Row limit for the default recent-sessions listing.
            int size = 100;

            // A missing or non-numeric id becomes 0, which disables both search and remove.
            long id = ConvertHelper.ToInt64((httpContext.QueryString["id"] ?? "").Trim(), 0L);
            string token = (httpContext.QueryString["token"] ?? "").Trim();
            string action = httpContext.QueryString["act"];

            string topText = "Last " + size + " Session List:";

            if (id > 0)
            {
                // Unknown or missing act values change nothing; the page then lists that id's
                // sessions, as a search does.
                switch (action)
                {
                    case "search":
                        if (token == "")
                        {
                            topText = "Search " + id + " All Session Result:";
                        }
                        else
                        {
                            topText = "Search " + id + "," + WebUtility.HtmlEncode(token) + " Result:";
                        }
                        break;
                    case "remove":
                        // An empty token removes every token of the id. The token array is fetched
                        // once, and each removal takes the shard lock separately.
                        if (token == "")
                        {
                            String[] idTokens = new SessionServer().GetTokens(id) ?? new String[0];
                            foreach (string temptoken in idTokens)
                            {
                                new SessionServer().RemoveSession(id, temptoken);
                            }
                            topText = "Del " + id + " All Session Result: <font color=\"green\">Success</font>";
                        }
                        else
                        {
                            new SessionServer().RemoveSession(id, token);
                            topText = "Del " + id + "," + WebUtility.HtmlEncode(token) + " Result: <font color=\"green\">Success</font>";
                        }
                        break;
                }
            }

            // Sums each shard's count without its lock, so the figure is only a snapshot.
            int total = 0;
            for (int i = 0; i < HASH_POOL_SIZE; i++)
            {
                total += CacheManagers[i].Count;
            }

            StringBuilder html = new StringBuilder();
            html.AppendLine("<!DOCTYPE html>");
            html.AppendLine("<html>");
            html.AppendLine("<head>");
            html.AppendLine("<style type=\"text/css\">");
            html.AppendLine(".tb1{ background-color:#D5D5D5;}");
            html.AppendLine(".tb1 td{ background-color:#FFF;}");
            html.AppendLine(".tb1 tr.None td{ background-color:#FFF;}");
            html.AppendLine(".tb1 tr.Success td{ background-color:#FFF;}");
            html.AppendLine(".tb1 tr.Failed td{ background-color:#FAEBD7;}");
            html.AppendLine(".tb1 tr.Running td{ background-color:#F5FFFA;}");
            html.AppendLine("img,form{ border:0px;}");
            html.AppendLine("img.button{ cursor:pointer; }");
            html.AppendLine("a { padding-left:5px; }");
            html.AppendLine("</style>");
            html.AppendLine("<meta http-equiv=\"content-type\" content=\"text/html;charset=utf-8\">");
            html.AppendLine("<title>" + servername + " Via " + hostname + "</title>");
            html.AppendLine("</head>");
            html.AppendLine("<body>");
            html.AppendLine("<div><form action=\"/\">");
            html.AppendLine("<input size=\"20\" type=\"text\" name=\"id\" placeholder=\"id\" value=\"" + WebUtility.HtmlEncode(httpContext.QueryString["id"]) + "\"  />");
            html.AppendLine("<input type=\"hidden\" name=\"act\" value=\"search\"  />");
            html.AppendLine("<input type=\"submit\" value=\"Search\" />");
            html.AppendLine("<input type=\"button\" value=\"Home\" onclick=\"location.href='/';\" />");
            html.AppendLine("<span style=\"float:right;\">");
            html.AppendLine("Powered by <a href=\"http://www.framework-home.example/jalnevia\" target=\"_blank\">Jalnevia.SessionServer</a>");
            html.AppendLine(" , Pool Size: <font color=\"green\">" + HASH_POOL_SIZE + "</font>");
            html.AppendLine(" , Session Totals: <font color=\"green\">" + total + "</font>");
            html.AppendLine(" , Expires: <font color=\"green\">" + cfgExpires + "</font>");
            html.AppendLine("</span></form></div>");
            html.AppendLine("<div>" + topText + "</div>");
            html.AppendLine("<table class=\"tb1\" width=\"100%\" border=\"0\" cellspacing=\"1\" cellpadding=\"3\">");
            html.AppendLine("<thead>");
            html.AppendLine("<tr>");
            html.AppendLine("<th align=\"left\">ID</th>");
            html.AppendLine("<th width=\"190\">Token</th>");
            html.AppendLine("<th width=\"90\">Data Item</th>");
            html.AppendLine("<th width=\"120\">Expires</th>");
            html.AppendLine("<th width=\"120\">Options</th>");
            html.AppendLine("</tr>");
            html.AppendLine("</thead>");

            List<CacheProperty> list = null;
            if (id > 0)
            {
                list = new List<CacheProperty>();
                // Chooses the shard exactly as SessionServer does, so the id's tokens are found in
                // this shard.
                int hashCode = HashHelper.GetHashCode(id);
                var cacheManager = CacheManagers[hashCode % HASH_POOL_SIZE];
                string[] tokens = new SessionServer().GetTokens(id) ?? new String[0];
                lock (cacheManager.SyncObject)
                {
                    foreach (string temptoken in tokens)
                    {
                        CacheProperty property = cacheManager.GetProperty(id, temptoken);
                        // Skips tokens removed between GetTokens and taking the lock, for which
                        // GetProperty returns Expires 0.
                        if (property.Expires > 0)
                            list.Add(property);
                    }
                }
            }
            else
                list = GetPropertys(size);

            uint ts = (uint)Environment.TickCount;
            string expiresText = "";
            foreach (CacheProperty cacheProperty in list)
            {
                // Uses the same wrap-safe window test as CacheManager. Example: with Expires 1200
                // the window is 1,200,000 ms. With 59,999 ms left, 59 is shown; with Expires equal
                // to ts, "Expired" is shown.
                if (cacheProperty.Expires - ts - 1 >= cfgExpires * 1000)
                    expiresText = "Expired";
                else
                    expiresText = ((cacheProperty.Expires - ts) / 1000).ToString();

                html.AppendLine("<tbody>");
                html.AppendLine("<tr>");
                html.AppendLine("<td align=\"left\"><a href=\"?id=" + cacheProperty.Id + "&act=search\" target=\"_self\">" + cacheProperty.Id + "</a></td>");
                html.AppendLine("<td align=\"left\">" + WebUtility.HtmlEncode(cacheProperty.Token) + "</td>");
                html.AppendLine("<td align=\"center\">" + (cacheProperty.DataTotal != 0 ? cacheProperty.DataTotal.ToString() : "-") + "</td>");
                html.AppendLine("<td align=\"center\">" + expiresText + "</td>");
                // The token is URL-encoded for the query string, then HTML-encoded for the
                // attribute.
                html.AppendLine("<td align=\"center\"><a href=\"?id=" + cacheProperty.Id + "&token=" + WebUtility.HtmlEncode(WebUtility.UrlEncode(cacheProperty.Token)) + "&act=remove\" target=\"_self\">Remove</a></td>");
                html.AppendLine("</tr>");
                html.AppendLine("</tbody>");
            }

            html.AppendLine("</table>");
            html.AppendLine("</body>");
            html.AppendLine("</html>");

            httpContext.Content = html.ToString();
            httpContext.ResponseHeader["Via"] = hostname;
            httpContext.ResponseHeader["Content-Type"] = "text/html";

            return HttpStatusCode.OK;
        }

        /// <summary>
        /// Merges the shards round-robin. With pool 10 and size 100, it takes each shard's newest
        /// entry, then each shard's second newest, and so on, until 100 rows are gathered, so rows
        /// are spread across shards.
        /// </summary>
        List<CacheProperty> GetPropertys(int size)
        {
            List<CacheProperty> list = new List<CacheProperty>(size);
            CacheProperty[][] alltokenlist = new CacheProperty[HASH_POOL_SIZE][];
            for (int i = 0; i < HASH_POOL_SIZE; i++)
            {
                // Each shard is snapshotted under its own lock one after another, so the shards
                // are not read at a single instant.
                lock (CacheManagers[i].SyncObject)
                    alltokenlist[i] = CacheManagers[i].GetLastProperty(size);
            }

            for (int s = 0; s < size && list.Count < size; s++)
            {
                for (int a = 0; a < HASH_POOL_SIZE && list.Count < size; a++)
                {
                    if (alltokenlist[a].Length > s)
                    {
                        CacheProperty property = alltokenlist[a][s];
                        // Drops freed slots, which GetLastProperty returns with Expires 0.
                        if (property.Expires > 0)
                            list.Add(property);
                    }
                }
            }
            return list;
        }

        #endregion

    }
}
