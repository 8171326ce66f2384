/*
 * Holds one incoming HTTP request. The constructor cuts the URL at its first '?' into Url and
 * Query, derives LocalPath from Url, and keeps method, body and headers as given. Query parameters
 * are parsed only when first read.
 */
using System.Collections.Specialized;
using System.Web;

namespace Commons.Utils {
    public class HttpRequest {
        private NameValueCollection queryParameters;

        public HttpRequest(string requestMethod, string url, string data, NameValueCollection headers) {
            RequestMethod = requestMethod;

            if (url.Contains("?")) {
                Url = url.Substring(0, url.IndexOf('?'));
                Query = url.Substring(url.IndexOf('?') + 1);
            }
            else {
                Url = url;
                Query = string.Empty;
            }

            var rest = Url.Replace("://", string.Empty);
            LocalPath = rest.Substring(rest.IndexOf("/", System.StringComparison.Ordinal)).TrimStart('/');
            Data = data;
            Headers = headers;
        }

        public string RequestMethod { get; }

        public string Url { get; }

        public string LocalPath { get; set; }

        public string Query { get; set; }

        public string Data { get; }

        public NameValueCollection Headers { get; }

        /// <summary>
        /// Parsed once and cached, so assigning Query after the first read leaves this collection
        /// unchanged.
        /// </summary>
        public NameValueCollection QueryParameters => queryParameters ??= HttpUtility.ParseQueryString(Query);

        public string ClientIP { get; set; }
    }
}
