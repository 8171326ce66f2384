// Part of the Services stand-in (see Program.cs). Stands in for the receipt upload servers of
// 005_FiscalCore/src/Core/Bills/ReceiptQueue.cs (preference "receiptUploadServer", by default
// .../BackSLK/hs/Sales/Put/{TIN}/{FmNumber}/{RegNumber}) and InternalReceiptQueue.cs
// ("internalReceiptUploadServer", by default .../v1/receipts). BaseReceiptQueue POSTs each closed receipt
// with Basic auth as JSON: the bill's fields plus date, response {qrCode,tin,registrationNumber,shiftNumber,
// fmNumber,fdNumber,dateTime,transactions?} and receipt (the printed document); it keeps the receipt and
// retries until an answer is 2xx.
//
//   POST <any path>   -> 200 {status:0}; the body is kept as <folder>/<path>/<fdNumber>.json, so a
//                        receipt sent again (a retry after a lost answer) replaces its own copy
//   GET  <same path>  -> [bodies kept for that path, by fdNumber] (for tests)
//
// --receipts-refuse <n> answers the first n uploads with 503 (the server "down"), to test the retry.
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services
{
    public class ReceiptUpload
    {
        private readonly object storeLock = new object();
        private readonly string folder;
        private int refuse;

        public ReceiptUpload(string folder, int refuse)
        {
            this.folder = folder;
            this.refuse = refuse;
            Directory.CreateDirectory(folder);
        }

        public Reply Handle(HttpListenerRequest request, byte[] body)
        {
            string pathFolder = PathFolder(request.Url);
            if (request.HttpMethod == "GET")
            {
                var list = new JArray();
                lock (storeLock)
                {
                    if (Directory.Exists(pathFolder))
                    {
                        foreach (string file in Directory.GetFiles(pathFolder, "*.json").OrderBy(f => long.Parse(Path.GetFileNameWithoutExtension(f))))
                            list.Add(JObject.Parse(File.ReadAllText(file)));
                    }
                }
                return Reply.Json(200, list);
            }
            if (request.HttpMethod != "POST")
                throw new ServiceException(405, "Только POST или GET");

            if (Interlocked.Decrement(ref refuse) >= 0)
                return new Reply { Status = 503, Body = Encoding.UTF8.GetBytes("Сервис временно недоступен"), ContentType = "text/plain; charset=utf-8" };

            HttpHost.BasicUser(request, out _);
            JObject json = HttpHost.ParseObject(body);
            JObject response = json["response"] as JObject;
            if (response?["fdNumber"] == null || response["fmNumber"] == null)
                throw new ServiceException(400, "Нет response.fdNumber или response.fmNumber");
            long fdNumber = (long)response["fdNumber"];

            lock (storeLock)
            {
                Directory.CreateDirectory(pathFolder);
                File.WriteAllText(Path.Combine(pathFolder, fdNumber + ".json"), json.ToString(Formatting.None));
            }
            Console.WriteLine($"receipt FM {response["fmNumber"]} FD {fdNumber} kept in {pathFolder}");
            return Reply.Json(200, new JObject { ["status"] = 0 });
        }

        /// <summary>The folder of one upload URL: its path segments, each made a safe folder name.</summary>
        private string PathFolder(Uri url)
        {
            var segments = url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => string.Concat(Uri.UnescapeDataString(s).Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_')))
                .ToArray();
            return segments.Length == 0 ? Path.Combine(folder, "_") : Path.Combine(folder, Path.Combine(segments));
        }
    }
}
