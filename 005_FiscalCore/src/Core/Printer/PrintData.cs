/*
 * Carries the data that travels with printed rows, here a base64 logo string. The string is
 * decoded into a bitmap only on the first Logo read and then cached. JSON round-trips keep only
 * the string, and Dispose frees the cached bitmap if one was made.
 */
using System;
using Commons.Utils.Graphics;
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Core.Printer {
    public class PrintData : IDisposable {
        private readonly string logo;
        private BitmapWrapper logoBitmap;

        public PrintData() { }

        public PrintData(string logo) {
            this.logo = logo;
        }

        public BitmapWrapper Logo {
            get {
                // An empty or missing logo string makes Logo return null.
                if (logoBitmap == null && !string.IsNullOrEmpty(logo)) {
                    logoBitmap = logo.base64ToBitmap();
                }

                return logoBitmap;
            }
        }

        public JObject ToJson() {
            return new JObject {
                ["logo"] = logo
            };
        }

        public static PrintData FromJson(JObject source) {
            return new PrintData(source.getString("logo"));
        }

        public void Dispose() {
            logoBitmap?.Dispose();
        }
    }
}
