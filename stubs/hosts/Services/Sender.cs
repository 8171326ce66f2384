// Part of the Services stand-in (see Program.cs). Stands in for the e-mail/SMS sender service of
// 005_FiscalCore/src/Core/SenderServiceWrapper.cs (API_URL; the service points at this one through the
// engine preference "senderServer", e.g. "http://127.0.0.1:<port>"). The service sends a closed receipt
// (sale with an e-mail or phone, or reports/sendDocument) as
//
//   POST <any prefix>/sendDocument   Authorization: Basic <login:password>,
//                                    {email, title, phone, document}: document is base64 PDF bytes when a
//                                    phone is given, else the receipt as HTML
//                                    -> 200 {status:0, id}
//   GET  <any prefix>/sendDocument   -> [{id, received, login, email, phone, title, format, document}] (for tests)
//
// Nothing leaves the machine: each message is kept as <folder>/<id>.json, the "delivery" being that file.
// A message without an e-mail and phone, or whose document is empty or (for a phone) not a base64 PDF,
// is refused with 400.
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services
{
    public class Sender
    {
        private readonly object storeLock = new object();
        private readonly string folder;
        private long lastId;

        public Sender(string folder)
        {
            this.folder = folder;
            Directory.CreateDirectory(folder);
            lastId = Directory.GetFiles(folder, "*.json").Select(f => long.Parse(Path.GetFileNameWithoutExtension(f))).DefaultIfEmpty(0).Max();
        }

        public Reply Handle(HttpListenerRequest request, byte[] body)
        {
            if (!request.Url.AbsolutePath.TrimEnd('/').EndsWith("/sendDocument", StringComparison.Ordinal))
                throw new ServiceException(404, "Неизвестный запрос " + request.Url.AbsolutePath);
            if (request.HttpMethod == "GET")
            {
                lock (storeLock)
                {
                    return Reply.Json(200, new JArray(Directory.GetFiles(folder, "*.json")
                        .OrderBy(f => long.Parse(Path.GetFileNameWithoutExtension(f)))
                        .Select(f => JObject.Parse(File.ReadAllText(f)))));
                }
            }
            if (request.HttpMethod != "POST")
                throw new ServiceException(405, "Только POST или GET");

            string login = HttpHost.BasicUser(request, out _);
            JObject json = HttpHost.ParseObject(body);
            string email = (string)json["email"];
            string phone = (string)json["phone"];
            string document = (string)json["document"];
            if (string.IsNullOrEmpty(email) && string.IsNullOrEmpty(phone))
                throw new ServiceException(400, "Не указан email или телефон");
            if (string.IsNullOrEmpty(document))
                throw new ServiceException(400, "Пустой документ");

            // With a phone the document is a PDF (sent as a link in the SMS), otherwise HTML for the mail.
            string format = "html";
            if (!string.IsNullOrEmpty(phone))
            {
                byte[] pdf;
                try { pdf = Convert.FromBase64String(document); }
                catch (FormatException) { throw new ServiceException(400, "Документ не в base64"); }
                if (pdf.Length < 5 || Encoding.ASCII.GetString(pdf, 0, 5) != "%PDF-")
                    throw new ServiceException(400, "Документ не PDF");
                format = "pdf";
            }

            lock (storeLock)
            {
                long id = ++lastId;
                var message = new JObject
                {
                    ["id"] = id,
                    ["received"] = DateTime.UtcNow,
                    ["login"] = login,
                    ["email"] = email,
                    ["phone"] = phone,
                    ["title"] = json["title"],
                    ["format"] = format,
                    ["document"] = document
                };
                File.WriteAllText(Path.Combine(folder, id + ".json"), message.ToString(Formatting.None));
                Console.WriteLine($"sender #{id}: {format} '{json["title"]}' to {email} {phone}");
                return Reply.Json(200, new JObject { ["status"] = 0, ["id"] = id });
            }
        }
    }
}
