// Stand-in for the cloud fiscal service of the CLOUD engine (the vendor's host is not in the
// repository). Not the product: a small working replacement on this machine. It activates fiscal
// memories, numbers and signs the documents sent to them (HMAC-SHA256 under each memory's key),
// keeps each memory's shift state and counters, closes memories, and keeps everything in
// <data>/cloud-fiscal.json. It has no accounts: the register behind an activation code is made
// from the code itself (a TIN from its hash, a new registration number).
//
//   CloudFiscal [--port 18085] [--data <folder>]
//
// Listens on http://localhost:<port>/; the engine reaches it with the network config
// { ofdAddress: "http://localhost", ofdPort: "<port>" }. Calls (POST, JSON):
//   /api/fm/activate { activationCode?, tin?, serialNumber? } -> { fmNumber, token, expirationDate, registration? }
//   /api/fm/<FM>/state                                        -> { shiftOpened, shiftNumber, fdNumber, closed }
//   /api/fm/<FM>/documents { type, dateTime, data, bill? }    -> { fdNumber, shiftNumber, billNumber, fiscalSign }
//   /api/fm/<FM>/counters                                     -> the counters
//   /api/fm/<FM>/close                                        -> { closed }
// The <FM> calls need "Authorization: Bearer <token>" from the activation. Errors are an HTTP
// status with { message }.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudFiscal
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 18085;
            string dataFolder = Path.GetFullPath("data");
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port": port = int.Parse(value, CultureInfo.InvariantCulture); i++; break;
                    case "--data": dataFolder = Path.GetFullPath(value); i++; break;
                    default:
                        Console.Error.WriteLine("usage: CloudFiscal [--port 18085] [--data <folder>]");
                        return 2;
                }
            }

            var service = new Service(dataFolder);
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            Console.WriteLine($"CloudFiscal listening on http://localhost:{port}/api (data {dataFolder})");

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { break; }
                    ThreadPool.QueueUserWorkItem(_ => service.Handle(context));
                }
            }) { IsBackground = true, Name = "CloudFiscal listener" }.Start();
            stop.Wait();
            listener.Stop();
            return 0;
        }
    }

    public class ServiceException : Exception
    {
        public HttpStatusCode Status { get; }

        public ServiceException(HttpStatusCode status, string message) : base(message)
        {
            Status = status;
        }
    }

    public class Service
    {
        private const string DATE_FORMAT = "yyyy-MM-dd'T'HH:mm:ss";
        private static readonly string[] sumNames = { "total", "cash", "cashless", "prepaid", "postpaid" };

        private readonly object dataLock = new object();
        private readonly string dataFile;
        private readonly JObject data;

        public Service(string dataFolder)
        {
            Directory.CreateDirectory(dataFolder);
            dataFile = Path.Combine(dataFolder, "cloud-fiscal.json");
            data = File.Exists(dataFile) ? JObject.Parse(File.ReadAllText(dataFile)) : new JObject();
            data["lastFm"] ??= 0;
            data["lastRegistration"] ??= 0;
            data["codes"] ??= new JObject();
            data["fms"] ??= new JObject();
        }

        public void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            int status = 200;
            JObject reply;
            try
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                if (request.HttpMethod != "POST")
                    throw new ServiceException(HttpStatusCode.MethodNotAllowed, "Только POST");
                JObject json = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
                lock (dataLock)
                {
                    reply = Route(request.Url.AbsolutePath.Trim('/').Split('/'), request.Headers["Authorization"], json);
                    File.WriteAllText(dataFile, data.ToString(Formatting.Indented));
                }
            }
            catch (ServiceException e)
            {
                status = (int)e.Status;
                reply = new JObject { ["message"] = e.Message };
            }
            catch (JsonException e)
            {
                status = 400;
                reply = new JObject { ["message"] = "Некорректный JSON: " + e.Message };
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                status = 500;
                reply = new JObject { ["message"] = e.Message };
            }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.HttpMethod} {request.Url.AbsolutePath} -> {status}");
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
            }
        }

        private JObject Route(string[] path, string authorization, JObject body)
        {
            if (path.Length == 3 && path[0] == "api" && path[1] == "fm" && path[2] == "activate")
                return Activate(body);
            if (path.Length != 4 || path[0] != "api" || path[1] != "fm")
                throw new ServiceException(HttpStatusCode.NotFound, "Нет такого метода: /" + string.Join("/", path));

            string fmNumber = path[2];
            JObject fm = (JObject)data["fms"][fmNumber] ?? throw new ServiceException(HttpStatusCode.NotFound, "ФМ " + fmNumber + " не найден");
            if (authorization != "Bearer " + fm.Value<string>("token"))
                throw new ServiceException(HttpStatusCode.Unauthorized, "Неверный токен ФМ " + fmNumber);
            JObject counters = (JObject)fm["counters"];
            switch (path[3])
            {
                case "state":
                    return new JObject
                    {
                        ["shiftOpened"] = counters["shiftOpened"],
                        ["shiftNumber"] = counters["shiftNumber"],
                        ["fdNumber"] = counters["fdNumber"],
                        ["closed"] = counters["closed"]
                    };
                case "documents":
                    return AddDocument(fmNumber, fm, body);
                case "counters":
                    return (JObject)counters.DeepClone();
                case "close":
                    if (counters.Value<bool>("shiftOpened"))
                        throw new ServiceException(HttpStatusCode.Conflict, "Смена не закрыта");
                    counters["closed"] = true;
                    return new JObject { ["closed"] = true };
                default:
                    throw new ServiceException(HttpStatusCode.NotFound, "Нет такого метода: " + path[3]);
            }
        }

        /// <summary>
        /// A used code gives its memory again with a new token; otherwise a new memory, and for a
        /// code the register behind it.
        /// </summary>
        private JObject Activate(JObject body)
        {
            string code = body.Value<string>("activationCode");
            string fmNumber = string.IsNullOrEmpty(code) ? null : data["codes"].Value<string>(code);
            JObject fm;
            if (fmNumber != null)
            {
                fm = (JObject)data["fms"][fmNumber];
            }
            else
            {
                if (string.IsNullOrEmpty(code) && string.IsNullOrEmpty(body.Value<string>("tin")))
                    throw new ServiceException(HttpStatusCode.BadRequest, "Нужен код активации или ИНН");
                data["lastFm"] = data.Value<long>("lastFm") + 1;
                fmNumber = "7700" + data.Value<long>("lastFm").ToString("D12", CultureInfo.InvariantCulture);
                DateTime now = DateTime.Now;
                fm = new JObject
                {
                    ["key"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                    ["expirationDate"] = now.AddYears(1).ToString(DATE_FORMAT, CultureInfo.InvariantCulture),
                    ["tin"] = body.Value<string>("tin"),
                    ["counters"] = NewCounters()
                };
                if (!string.IsNullOrEmpty(code))
                {
                    data["lastRegistration"] = data.Value<long>("lastRegistration") + 1;
                    fm["registration"] = new JObject
                    {
                        ["username"] = string.Empty,
                        ["userTIN"] = body.Value<string>("tin") ?? DigitsOf(code, 14),
                        ["registrationNumber"] = "0002" + data.Value<long>("lastRegistration").ToString("D12", CultureInfo.InvariantCulture),
                        ["serialNumber"] = body.Value<string>("serialNumber") ?? "CL" + fmNumber.Substring(8),
                        ["cashierName"] = "Кассир",
                        ["address"] = string.Empty,
                        ["place"] = string.Empty,
                        ["companyName"] = "Налогоплательщик " + code,
                        ["taxSystems"] = new JArray(0),
                        ["vatFlag"] = false,
                        ["businessType"] = 0,
                        ["serviceType"] = 0,
                        ["taxDepartment"] = 0,
                        ["calcTypes"] = new JArray(1),
                        ["date"] = now.ToString(DATE_FORMAT, CultureInfo.InvariantCulture),
                        ["activationCode"] = code
                    };
                    data["codes"][code] = fmNumber;
                }
                data["fms"][fmNumber] = fm;
            }
            fm["token"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            var reply = new JObject
            {
                ["fmNumber"] = fmNumber,
                ["token"] = fm["token"],
                ["expirationDate"] = fm["expirationDate"]
            };
            if (fm["registration"] != null)
                reply["registration"] = fm["registration"].DeepClone();
            return reply;
        }

        /// <summary>
        /// Checks the shift for the document type, gives the next number and books the receipt
        /// sums; the sign covers the document with its memory and number.
        /// </summary>
        private JObject AddDocument(string fmNumber, JObject fm, JObject body)
        {
            JObject counters = (JObject)fm["counters"];
            int type = body.Value<int>("type");
            byte[] document = Convert.FromBase64String(body.Value<string>("data") ?? string.Empty);
            bool shiftOpened = counters.Value<bool>("shiftOpened");
            if (counters.Value<bool>("closed"))
                throw new ServiceException(HttpStatusCode.Conflict, "ФМ " + fmNumber + " закрыт");
            if (type == 2 && shiftOpened)
                throw new ServiceException(HttpStatusCode.Conflict, "Смена уже открыта");
            if ((type == 3 || type == 5) && !shiftOpened)
                throw new ServiceException(HttpStatusCode.Conflict, "Смена не открыта");

            long fdNumber = counters.Value<long>("fdNumber") + 1;
            counters["fdNumber"] = fdNumber;
            JObject shift = (JObject)counters["shift"];
            if (type == 2)
            {
                counters["shiftNumber"] = counters.Value<long>("shiftNumber") + 1;
                counters["shiftOpened"] = true;
                shift = new JObject { ["fds"] = 0, ["bills"] = 0, ["ops"] = new JObject() };
                counters["shift"] = shift;
            }
            if (counters.Value<bool>("shiftOpened"))
                shift["fds"] = shift.Value<long>("fds") + 1;
            if (type == 5)
                counters["shiftOpened"] = false;
            if (body["bill"] is JObject bill)
            {
                string recType = bill.Value<int>("recType").ToString(CultureInfo.InvariantCulture);
                foreach (JObject period in new[] { shift, (JObject)counters["totals"] })
                {
                    period["bills"] = period.Value<long>("bills") + 1;
                    JObject op = (JObject)period["ops"][recType] ?? new JObject();
                    op["count"] = op.Value<long>("count") + 1;
                    foreach (string name in sumNames)
                        op[name] = op.Value<long>(name) + bill.Value<long>(name);
                    period["ops"][recType] = op;
                }
            }

            using var hmac = new HMACSHA256(Convert.FromBase64String(fm.Value<string>("key")));
            byte[] hash = hmac.ComputeHash(document.Concat(Encoding.UTF8.GetBytes(fmNumber + ";" + fdNumber)).ToArray());
            uint sign = (uint)(hash[0] << 24 | hash[1] << 16 | hash[2] << 8 | hash[3]);
            return new JObject
            {
                ["fdNumber"] = fdNumber,
                ["shiftNumber"] = counters["shiftNumber"],
                ["billNumber"] = shift["bills"],
                ["fiscalSign"] = sign
            };
        }

        private static JObject NewCounters()
        {
            return new JObject
            {
                ["fdNumber"] = 0,
                ["shiftNumber"] = 0,
                ["shiftOpened"] = false,
                ["closed"] = false,
                ["shift"] = new JObject { ["fds"] = 0, ["bills"] = 0, ["ops"] = new JObject() },
                ["totals"] = new JObject { ["bills"] = 0, ["ops"] = new JObject() }
            };
        }

        private static string DigitsOf(string text, int count)
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
            return string.Concat(hash.Take(count).Select(b => (char)('0' + b % 10)));
        }
    }
}
