using System.Collections.Specialized;

namespace Jalnevia.Service {
    /// <summary>
    /// One HTTP request to the service host and the response that the service fills.
    /// </summary>
    public class HttpServerContext {
        internal HttpServerContext(string path, NameValueCollection queryString, NameValueCollection form) {
            Path = path;
            QueryString = queryString;
            Form = form;
            ResponseHeader = new NameValueCollection();
        }

        public string Path { get; private set; }
        public NameValueCollection QueryString { get; private set; }
        public NameValueCollection Form { get; private set; }
        public NameValueCollection ResponseHeader { get; private set; }
        public string Content { get; set; }
    }
}
