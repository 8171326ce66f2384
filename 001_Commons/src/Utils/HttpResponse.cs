/*
 * Carries a response's status, content type and body, plus a separate LogData copy meant for
 * logging. The text constructors log the body as is. The JObject constructor serializes the body
 * compactly and masks bulky fields in the logged copy only.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Commons.Utils {
    public class HttpResponse {
        public HttpResponse(int statusCode, string data) {
            StatusCode = statusCode;
            ContentType = "text/plain;charset=utf-8";
            LogData = Data = data;
        }

        public HttpResponse(int statusCode, string data, string contentType) {
            StatusCode = statusCode;
            ContentType = contentType;
            LogData = Data = data;
        }

        public HttpResponse(int statusCode, JObject json) {
            StatusCode = statusCode;
            ContentType = "application/json;charset=utf-8";

            Data = json.ToString(Formatting.None);

            // The mask is applied to a deep clone, so Data and the caller's JObject keep the real
            // values. Only top-level properties named bitmaps, receipt or pdf, in any letter case,
            // become "---" in LogData.
            var clone = (JObject)json.DeepClone();
            foreach (var property in clone.Properties()) {
                if (property.Name.ToLower() == "bitmaps" ||
                    property.Name.ToLower() == "receipt" ||
                    property.Name.ToLower() == "pdf") {
                    clone[property.Name] = "---";
                }
            }

            LogData = clone.ToString(Formatting.None).ToSingleLine();
        }

        public int StatusCode { get; set; }

        public string ContentType { get; set; }

        public string Data { get; set; }

        public string LogData { get; set; }

        public bool CompressData { get; set; }
    }
}
