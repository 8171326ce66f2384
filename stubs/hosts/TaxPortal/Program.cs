// Stand-in for the tax authority's portal (lk.salyk.kg/web-control). Not the product: a small
// working replacement for the engines' RestUrl on this machine. It logs users in from users.json,
// serves the reference lists and the catalog of goods of reference.json (read at each request, so
// an edit is served at once), activates fiscal memories, registers, re-registers and closes cash
// registers, and keeps them in <data>/cash-registers.json.
//
//   TaxPortal [--port 18080] [--data <folder>] [--users <users.json>] [--reference <reference.json>]
//
// Listens on http://127.0.0.1:<port>/; paths are taken with or without the "/web-control" prefix,
// so RestUrl may be http://127.0.0.1:<port>/web-control or http://127.0.0.1:<port>.
using System.Globalization;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TaxPortal
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 18080;
            string dataFolder = Path.GetFullPath("data");
            string usersFile = Path.Combine(AppContext.BaseDirectory, "users.json");
            string referenceFile = Path.Combine(AppContext.BaseDirectory, "reference.json");
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port": port = int.Parse(value, CultureInfo.InvariantCulture); i++; break;
                    case "--data": dataFolder = Path.GetFullPath(value); i++; break;
                    case "--users": usersFile = Path.GetFullPath(value); i++; break;
                    case "--reference": referenceFile = Path.GetFullPath(value); i++; break;
                    default:
                        Console.Error.WriteLine("usage: TaxPortal [--port 18080] [--data <folder>] [--users <users.json>] [--reference <reference.json>]");
                        return 2;
                }
            }

            var portal = new Portal(usersFile, referenceFile, dataFolder);
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            Console.WriteLine($"TaxPortal listening on http://127.0.0.1:{port}/web-control (data {dataFolder})");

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
                    ThreadPool.QueueUserWorkItem(_ => portal.Handle(context));
                }
            }) { IsBackground = true, Name = "TaxPortal listener" }.Start();
            stop.Wait();
            listener.Stop();
            return 0;
        }
    }

    /// <summary>An answer other than 2xx: the status and the "message" the engines show.</summary>
    public class PortalException : Exception
    {
        public HttpStatusCode Status { get; }

        public PortalException(HttpStatusCode status, string message) : base(message)
        {
            Status = status;
        }
    }

    public class Portal
    {
        private const string DATE_FORMAT = "yyyy-MM-dd'T'HH:mm:ss";
        // How long a fiscal memory stays valid from its activation (or first registration).
        private const int FM_VALIDITY_MONTHS = 36;

        private readonly object dataLock = new object();
        private readonly JArray users;
        private readonly string referenceFile;
        private readonly string dataFile;
        private readonly Dictionary<string, JObject> tokens = new Dictionary<string, JObject>();
        private readonly JObject data;

        public Portal(string usersFile, string referenceFile, string dataFolder)
        {
            users = JArray.Parse(File.ReadAllText(usersFile));
            this.referenceFile = referenceFile;
            Directory.CreateDirectory(dataFolder);
            dataFile = Path.Combine(dataFolder, "cash-registers.json");
            data = File.Exists(dataFile) ? JObject.Parse(File.ReadAllText(dataFile)) : new JObject();
            if (data["lastNumber"] == null) data["lastNumber"] = 0;
            if (data["cashRegisters"] == null) data["cashRegisters"] = new JArray();
            if (data["fiscalMemories"] == null) data["fiscalMemories"] = new JArray();
        }

        private JObject reference => JObject.Parse(File.ReadAllText(referenceFile));
        private JArray CashRegisters => (JArray)data["cashRegisters"];
        private JArray FiscalMemories => (JArray)data["fiscalMemories"];

        public void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.TrimEnd('/');
            if (path.StartsWith("/web-control", StringComparison.Ordinal))
                path = path.Substring("/web-control".Length);
            int status;
            JToken reply;
            try
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                (status, reply) = Route(request.HttpMethod, path, request, body);
            }
            catch (PortalException e)
            {
                status = (int)e.Status;
                reply = Error(e.Status, e.Message);
            }
            catch (JsonException e)
            {
                status = 400;
                reply = Error(HttpStatusCode.BadRequest, "Некорректный JSON: " + e.Message);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                status = 500;
                reply = Error(HttpStatusCode.InternalServerError, e.Message);
            }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.HttpMethod} {request.Url.PathAndQuery} -> {status}");
            try
            {
                HttpListenerResponse response = context.Response;
                response.StatusCode = status;
                if (reply != null && status != 204)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                    response.ContentType = "application/json; charset=utf-8";
                    response.ContentLength64 = bytes.Length;
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                response.Close();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
            }
        }

        private static JObject Error(HttpStatusCode status, string message)
        {
            return new JObject
            {
                ["status"] = (int)status,
                ["error"] = status.ToString(),
                ["message"] = message
            };
        }

        private (int, JToken) Route(string method, string path, HttpListenerRequest request, string body)
        {
            string[] parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            bool onlyActive = "true".Equals(request.QueryString["onlyActive"], StringComparison.OrdinalIgnoreCase);

            if (parts.Length == 2 && parts[0] == "open")
            {
                RequireMethod(method, "GET");
                return parts[1] switch
                {
                    "tax-systems" => (200, List("taxSystems", onlyActive, (i, o) => o["taxName"] = i["name"])),
                    "tax-rates" => (200, List("taxRates", onlyActive, (i, o) => { o["taxRateType"] = i["type"]; o["taxRateValue"] = i["rate"]; })),
                    "calc-item-attributes" => (200, List("calcItemAttributes", onlyActive, (i, o) => o["attributeName"] = i["name"])),
                    "tax-authority-departments" => (200, List("taxAuthorityDepartments", onlyActive, null)),
                    "entrepreneurship-objects" => (200, List("entrepreneurshipObjects", onlyActive, null)),
                    "business-activities" => (200, List("businessActivities", onlyActive, null)),
                    // The catalog of goods the engines look barcodes up in.
                    "catalog" => (200, List("baseCatalog", onlyActive, null)),
                    _ => throw new PortalException(HttpStatusCode.NotFound, "Справочник не найден: " + parts[1])
                };
            }
            if (path == "/login")
            {
                RequireMethod(method, "POST");
                return (200, Login(ParseBody(body)));
            }
            if (path == "/me")
            {
                RequireMethod(method, "GET");
                JObject user = Authorize(request);
                return (200, new JObject
                {
                    ["login"] = user["login"],
                    ["legalPerson"] = user["legalPerson"]?.DeepClone()
                });
            }
            // PUT /api/lk/fiscalmemory/{fm}/cvv/{cvc}
            if (parts.Length == 6 && parts[0] == "api" && parts[1] == "lk" && parts[2] == "fiscalmemory" && parts[4] == "cvv")
            {
                RequireMethod(method, "PUT");
                return (200, ActivateFiscalMemory(Authorize(request), parts[3], parts[5]));
            }
            if (path == "/service-api/register/cash-register")
            {
                RequireMethod(method, "POST");
                return (200, Register(Authorize(request), ParseBody(body)));
            }
            if (path == "/service-api/update/cash-register")
            {
                RequireMethod(method, "PUT");
                Update(Authorize(request), ParseBody(body));
                return (204, null);
            }
            // PUT /service-api/disable/fn/{fm}/hash/{token}: the card's token vouches for the
            // request, no access token is sent.
            if (parts.Length == 6 && parts[0] == "service-api" && parts[1] == "disable" && parts[2] == "fn" && parts[4] == "hash")
            {
                RequireMethod(method, "PUT");
                Disable(parts[3], parts[5]);
                return (204, null);
            }
            throw new PortalException(HttpStatusCode.NotFound, "Не найдено: " + path);
        }

        private static void RequireMethod(string method, string expected)
        {
            if (method != expected)
                throw new PortalException(HttpStatusCode.MethodNotAllowed, "Метод " + method + " не поддерживается");
        }

        private static JObject ParseBody(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
                throw new PortalException(HttpStatusCode.BadRequest, "Пустой запрос");
            return JObject.Parse(body);
        }

        private static string GetString(JObject o, string key)
        {
            JToken t = o[key];
            return t == null || t.Type == JTokenType.Null ? null : t.ToString().Trim();
        }

        /// <summary>
        /// A reference list as an array; onlyActive drops inactive entries; extend adds the field
        /// names the engines' readers use besides code/name.
        /// </summary>
        private JArray List(string key, bool onlyActive, Action<JObject, JObject> extend)
        {
            var result = new JArray();
            foreach (JObject item in ((JArray)reference[key]).OfType<JObject>())
            {
                if (onlyActive && item.Value<bool?>("active") == false)
                    continue;
                var copy = (JObject)item.DeepClone();
                extend?.Invoke(item, copy);
                result.Add(copy);
            }
            return result;
        }

        private bool HasCode(string key, int code)
        {
            return ((JArray)reference[key]).OfType<JObject>().Any(i => i.Value<int>("code") == code);
        }

        private JObject Login(JObject body)
        {
            string login = GetString(body, "login");
            string password = GetString(body, "password") ?? string.Empty;
            if (string.IsNullOrEmpty(login))
                throw new PortalException(HttpStatusCode.BadRequest, "Не указан логин");
            JObject user = users.OfType<JObject>().FirstOrDefault(u => login.Equals(u.Value<string>("login"), StringComparison.OrdinalIgnoreCase));
            if (user == null || password != user.Value<string>("password"))
                throw new PortalException(HttpStatusCode.Unauthorized, "Неверный логин или пароль");
            string token = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant() + Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
            lock (dataLock)
                tokens[token] = user;
            return new JObject { ["accessToken"] = token };
        }

        private JObject Authorize(HttpListenerRequest request)
        {
            string token = request.Headers["access-token"];
            lock (dataLock)
            {
                if (string.IsNullOrEmpty(token) || !tokens.TryGetValue(token, out JObject user))
                    throw new PortalException(HttpStatusCode.Unauthorized, "Требуется авторизация");
                return user;
            }
        }

        private static string Tin(JObject user) => user["legalPerson"]?.Value<string>("tin");

        private JObject FindFiscalMemory(string fmNumber) =>
            FiscalMemories.OfType<JObject>().FirstOrDefault(f => f.Value<string>("fiscalMemoryNumber") == fmNumber);

        private JObject FindActiveByFm(string fmNumber) =>
            CashRegisters.OfType<JObject>().FirstOrDefault(c => c.Value<string>("fiscalMemoryNumber") == fmNumber && c.Value<string>("status") == "ACTIVE");

        /// <summary>
        /// Binds a fiscal memory to the caller's legal person. The first activation keeps the
        /// card's CVC; a later one must repeat it.
        /// </summary>
        private JObject ActivateFiscalMemory(JObject user, string fmNumber, string cvc)
        {
            if (string.IsNullOrEmpty(cvc) || !cvc.All(char.IsDigit))
                throw new PortalException(HttpStatusCode.BadRequest, "Некорректный CVC-код");
            lock (dataLock)
            {
                JObject fm = FindFiscalMemory(fmNumber);
                if (fm == null)
                {
                    DateTime now = DateTime.Now;
                    fm = new JObject
                    {
                        ["fiscalMemoryNumber"] = fmNumber,
                        ["tin"] = Tin(user),
                        ["cvc"] = cvc,
                        ["activationDate"] = now.ToString(DATE_FORMAT, CultureInfo.InvariantCulture),
                        ["fnExpirationDate"] = now.AddMonths(FM_VALIDITY_MONTHS).ToString(DATE_FORMAT, CultureInfo.InvariantCulture),
                        ["closed"] = false
                    };
                    FiscalMemories.Add(fm);
                    Save();
                }
                else
                {
                    if (fm.Value<string>("tin") != Tin(user))
                        throw new PortalException(HttpStatusCode.Forbidden, "Фискальный модуль " + fmNumber + " принадлежит другому налогоплательщику");
                    if (fm.Value<bool>("closed"))
                        throw new PortalException(HttpStatusCode.Conflict, "Фискальный модуль " + fmNumber + " закрыт");
                    if (fm.Value<string>("cvc") != cvc)
                        throw new PortalException(HttpStatusCode.BadRequest, "Неверный CVC-код фискального модуля");
                }
                return new JObject
                {
                    ["fiscalMemoryNumber"] = fmNumber,
                    ["activationDate"] = fm["activationDate"],
                    ["fnExpirationDate"] = fm["fnExpirationDate"]
                };
            }
        }

        /// <summary>
        /// Checks a registration body and returns the fiscal memory it names, creating its record
        /// when the engine did not activate it first.
        /// </summary>
        private JObject CheckRegistration(JObject user, JObject body, string ownRegNumber)
        {
            string fmNumber = GetString(body, "fiscalMemoryNumber");
            if (string.IsNullOrEmpty(fmNumber))
                throw new PortalException(HttpStatusCode.BadRequest, "Не указан номер фискального модуля");
            if (string.IsNullOrEmpty(GetString(body, "sn")))
                throw new PortalException(HttpStatusCode.BadRequest, "Не указан заводской номер ККМ");
            if (body["calcItemAttributes"] is not JArray calcItems || calcItems.Count == 0)
                throw new PortalException(HttpStatusCode.BadRequest, "Не указаны признаки предмета расчёта");
            if (body["taxSystems"] is not JArray taxSystems || taxSystems.Count == 0)
                throw new PortalException(HttpStatusCode.BadRequest, "Не указаны системы налогообложения");
            foreach (JToken code in calcItems)
                if (!HasCode("calcItemAttributes", code.Value<int>()))
                    throw new PortalException(HttpStatusCode.BadRequest, "Неизвестный признак предмета расчёта: " + code);
            foreach (JToken code in taxSystems)
                if (!HasCode("taxSystems", code.Value<int>()))
                    throw new PortalException(HttpStatusCode.BadRequest, "Неизвестная система налогообложения: " + code);

            JObject fm = FindFiscalMemory(fmNumber);
            if (fm == null)
            {
                DateTime now = DateTime.Now;
                fm = new JObject
                {
                    ["fiscalMemoryNumber"] = fmNumber,
                    ["tin"] = Tin(user),
                    ["activationDate"] = now.ToString(DATE_FORMAT, CultureInfo.InvariantCulture),
                    ["fnExpirationDate"] = now.AddMonths(FM_VALIDITY_MONTHS).ToString(DATE_FORMAT, CultureInfo.InvariantCulture),
                    ["closed"] = false
                };
                FiscalMemories.Add(fm);
            }
            else if (fm.Value<string>("tin") != Tin(user))
                throw new PortalException(HttpStatusCode.Forbidden, "Фискальный модуль " + fmNumber + " принадлежит другому налогоплательщику");
            else if (fm.Value<bool>("closed"))
                throw new PortalException(HttpStatusCode.Conflict, "Фискальный модуль " + fmNumber + " закрыт");

            JObject other = FindActiveByFm(fmNumber);
            if (other != null && other.Value<string>("regNumber") != ownRegNumber)
                throw new PortalException(HttpStatusCode.Conflict, "Фискальный модуль " + fmNumber + " уже зарегистрирован на ККМ " + other.Value<string>("regNumber"));
            return fm;
        }

        /// <summary>The registration fields the portal keeps, copied from the request.</summary>
        private static void CopyRegistration(JObject body, JObject cashRegister)
        {
            foreach (string key in new[] { "fiscalMemoryNumber", "address", "storeName", "taxSystems", "vatPayer", "entrepreneurshipObject",
                "businessActivity", "taxAuthorityDepartment", "calcItemAttributes", "model", "version", "sn", "internalNumber", "hash" })
            {
                if (body[key] != null)
                    cashRegister[key] = body[key].DeepClone();
            }
        }

        /// <summary>
        /// A new cash register for the fiscal memory: the number is the department code, the
        /// year and a running number. The same owner registering an active FM again gets its
        /// number back.
        /// </summary>
        private JObject Register(JObject user, JObject body)
        {
            lock (dataLock)
            {
                string fmNumber = GetString(body, "fiscalMemoryNumber");
                JObject existing = fmNumber == null ? null : FindActiveByFm(fmNumber);
                if (existing != null && existing.Value<string>("tin") != Tin(user))
                    existing = null;
                JObject fm = CheckRegistration(user, body, existing?.Value<string>("regNumber"));
                DateTime now = DateTime.Now;
                JObject cashRegister = existing;
                if (cashRegister == null)
                {
                    int number = data.Value<int>("lastNumber") + 1;
                    data["lastNumber"] = number;
                    int department = body["taxAuthorityDepartment"]?.Type == JTokenType.Integer ? body.Value<int>("taxAuthorityDepartment") : 0;
                    cashRegister = new JObject
                    {
                        ["regNumber"] = string.Format(CultureInfo.InvariantCulture, "{0:D2}{1:yy}{2:D8}", department % 100, now, number),
                        ["tin"] = Tin(user),
                        ["status"] = "ACTIVE",
                        ["registrationDate"] = now.ToString(DATE_FORMAT, CultureInfo.InvariantCulture),
                        ["updates"] = new JArray()
                    };
                    CashRegisters.Add(cashRegister);
                }
                CopyRegistration(body, cashRegister);
                Save();
                return new JObject
                {
                    ["regNumber"] = cashRegister["regNumber"],
                    ["fiscalMemoryNumber"] = fmNumber,
                    ["registrationDate"] = cashRegister["registrationDate"],
                    ["fnExpirationDate"] = fm["fnExpirationDate"]
                };
            }
        }

        /// <summary>
        /// Re-registration of the caller's active cash register: its data (the fiscal memory
        /// included, when it was replaced) takes the request's, and the reasons are logged.
        /// </summary>
        private void Update(JObject user, JObject body)
        {
            lock (dataLock)
            {
                string regNumber = GetString(body, "regNumber");
                if (string.IsNullOrEmpty(regNumber))
                    throw new PortalException(HttpStatusCode.BadRequest, "Не указан регистрационный номер ККМ");
                JObject cashRegister = CashRegisters.OfType<JObject>().FirstOrDefault(c => c.Value<string>("regNumber") == regNumber);
                if (cashRegister == null || cashRegister.Value<string>("tin") != Tin(user))
                    throw new PortalException(HttpStatusCode.NotFound, "ККМ с регистрационным номером " + regNumber + " не найдена");
                if (cashRegister.Value<string>("status") != "ACTIVE")
                    throw new PortalException(HttpStatusCode.Conflict, "ККМ " + regNumber + " снята с учёта");
                CheckRegistration(user, body, regNumber);
                CopyRegistration(body, cashRegister);
                ((JArray)cashRegister["updates"]).Add(new JObject
                {
                    ["date"] = DateTime.Now.ToString(DATE_FORMAT, CultureInfo.InvariantCulture),
                    ["updateReasons"] = body["updateReasons"]?.DeepClone() ?? new JArray()
                });
                Save();
            }
        }

        /// <summary>
        /// Closes the fiscal memory and takes its cash register off the register.
        /// </summary>
        private void Disable(string fmNumber, string hash)
        {
            if (string.IsNullOrEmpty(hash) || !hash.All(Uri.IsHexDigit))
                throw new PortalException(HttpStatusCode.BadRequest, "Некорректный токен фискального модуля");
            lock (dataLock)
            {
                JObject fm = FindFiscalMemory(fmNumber);
                JObject cashRegister = FindActiveByFm(fmNumber);
                if (fm != null && fm.Value<bool>("closed"))
                    throw new PortalException(HttpStatusCode.Conflict, "Фискальный модуль " + fmNumber + " уже закрыт");
                if (fm == null || cashRegister == null)
                    throw new PortalException(HttpStatusCode.NotFound, "Зарегистрированный фискальный модуль " + fmNumber + " не найден");
                string now = DateTime.Now.ToString(DATE_FORMAT, CultureInfo.InvariantCulture);
                fm["closed"] = true;
                fm["closeDate"] = now;
                fm["closeHash"] = hash;
                cashRegister["status"] = "CLOSED";
                cashRegister["closeDate"] = now;
                Save();
            }
        }

        private void Save()
        {
            string temp = dataFile + ".tmp";
            File.WriteAllText(temp, data.ToString(Formatting.Indented));
            File.Move(temp, dataFile, true);
        }
    }
}
