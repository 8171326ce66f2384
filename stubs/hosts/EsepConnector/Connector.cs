/*
 * Serves a JSON-over-HTTP cash register API from a users file of logins, registers and tax rate
 * codes, and keeps per-register shift state in state.json under the data folder. Handle parses the
 * body and runs Dispatch under one lock, so calls never overlap. Dispatch lets auth and verify-pin
 * through without a token; every other call needs an unexpired bearer token whose user owns the
 * register named in the Registration-Number header, and all of those except the tax rate list also
 * need that register's PIN verified since startup. Shift, receipt and cash calls check the shift,
 * change the counters, take the next fiscal document number and save state before they build the
 * document returned as a PDF. A ConnectorException becomes the HTTP status code/100 with
 * {errorCode, message}, for example 40922 gives 409, and any other exception gives 500.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EsepConnector
{
    /// <summary>An error reply: {errorCode, message}, with the HTTP status of the code's first three digits.</summary>
    public class ConnectorException : Exception
    {
        public int Code { get; }

        public ConnectorException(int code, string message) : base(message)
        {
            Code = code;
        }
    }

    public class User
    {
        public string Login { get; set; }
        public string Password { get; set; }
        public string CashierName { get; set; }
        public string RegistrationNumber { get; set; }
    }

    /// <summary>One allowed combination of calculation item attribute, VAT and sales tax, in percent.</summary>
    public class TaxCombination
    {
        public int CalculationItemAttributeCode { get; set; }
        public decimal Vat { get; set; }
        public decimal St { get; set; }
    }

    public class CashRegister
    {
        public string RegistrationNumber { get; set; }
        public string FiscalMemoryNumber { get; set; }
        public DateTime FmExpirationDate { get; set; }
        public string Pin { get; set; }
        public string FullName { get; set; }
        public string Tin { get; set; }
        public string LocationOriginalAddress { get; set; }
        public int[] TaxSystemCodes { get; set; }
        public int[] CalcItemAttrCodes { get; set; }
        public int EntrepreneurshipObjectCode { get; set; }
        public int BusinessActivityCode { get; set; }
        public int TaxAuthorityDepartmentCode { get; set; }
        public TaxCombination[] TaxRates { get; set; }
    }

    /// <summary>The tax authority's rate codes (as in its reference list) and their percentages.</summary>
    public class RateCodes
    {
        public Dictionary<int, decimal> Vat { get; set; }
        public Dictionary<int, decimal> St { get; set; }
    }

    public class UsersFile
    {
        public User[] Users { get; set; }
        public CashRegister[] CashRegisters { get; set; }
        public RateCodes RateCodes { get; set; }
    }

    public class OperationCounter
    {
        public int Count { get; set; }
        public decimal Cash { get; set; }
        public decimal Cashless { get; set; }
    }

    /// <summary>What a cash register's fiscal module remembers between runs.</summary>
    public class RegisterState
    {
        public long LastDocumentNumber { get; set; }
        public uint ShiftNumber { get; set; }
        public bool ShiftOpened { get; set; }
        public DateTime ShiftOpenedAt { get; set; }
        public uint ReceiptNumber { get; set; }
        public decimal Cash { get; set; }
        public decimal Deposited { get; set; }
        public decimal Withdrawn { get; set; }
        public Dictionary<string, OperationCounter> Operations { get; set; } = new Dictionary<string, OperationCounter>();
    }

    public class Connector
    {
        private const string DATE_FORMAT = "yyyy-MM-dd'T'HH:mm:ss";
        private const string PRINT_DATE_FORMAT = "dd.MM.yyyy HH:mm";
        private static readonly TimeSpan TOKEN_LIFETIME = TimeSpan.FromHours(8);
        private static readonly TimeSpan SHIFT_LIFETIME = TimeSpan.FromHours(24);

        // Operation type of a receipt, its heading on receipts and reports, and which way its cash goes.
        private static readonly (string type, string heading, int cashSign)[] OPERATIONS =
        {
            ("INCOME", "ПРОДАЖА", 1),
            ("INCOME_RETURN", "ВОЗВРАТ ПРОДАЖИ", -1),
            ("EXPENDITURE", "ПОКУПКА", -1),
            ("EXPENDITURE_RETURN", "ВОЗВРАТ ПОКУПКИ", 1),
        };

        private static readonly HashSet<string> CALLS = new HashSet<string>
        {
            "POST auth", "POST verify-pin", "GET state-shift", "POST open-shift", "POST close-shift", "GET x-report",
            "POST cash-register/receipt", "GET cash-register/available-tax-rates", "GET cash-transaction",
            "POST cash-transaction/deposit", "POST cash-transaction/withdraw",
        };

        private readonly object sync = new object();
        private readonly UsersFile users;
        private readonly string stateFile;
        private readonly Dictionary<string, RegisterState> states;
        private readonly Dictionary<string, (User user, DateTime expires)> sessions = new Dictionary<string, (User, DateTime)>();
        private readonly HashSet<string> verifiedRegisters = new HashSet<string>();

        public Connector(string usersFile, string dataFolder)
        {
            users = JsonConvert.DeserializeObject<UsersFile>(File.ReadAllText(usersFile));
            Directory.CreateDirectory(dataFolder);
            stateFile = Path.Combine(dataFolder, "state.json");
            states = File.Exists(stateFile)
                ? JsonConvert.DeserializeObject<Dictionary<string, RegisterState>>(File.ReadAllText(stateFile))
                : new Dictionary<string, RegisterState>();
        }

        public void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            int status = 200;
            string contentType;
            byte[] body;
            string call = request.HttpMethod + " " + request.Url.AbsolutePath.Trim('/');
            try
            {
                JObject data = null;
                if (request.HasEntityBody)
                {
                    using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
                    string text = reader.ReadToEnd();
                    try
                    {
                        data = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
                    }
                    catch (JsonException ex)
                    {
                        throw new ConnectorException(40001, "Неверный JSON: " + ex.Message);
                    }
                }
                object answer;
                lock (sync)
                {
                    answer = Dispatch(call, request, data);
                }
                if (answer is byte[] pdf)
                {
                    contentType = "application/pdf";
                    body = pdf;
                }
                else
                {
                    contentType = "application/json";
                    body = Encoding.UTF8.GetBytes(((JToken)answer).ToString(Formatting.None));
                }
            }
            catch (ConnectorException ex)
            {
                status = ex.Code / 100;
                contentType = "application/json";
                body = Encoding.UTF8.GetBytes(new JObject { ["errorCode"] = ex.Code, ["message"] = ex.Message }.ToString(Formatting.None));
            }
            catch (Exception ex)
            {
                status = 500;
                contentType = "application/json";
                body = Encoding.UTF8.GetBytes(new JObject { ["error"] = ex.Message }.ToString(Formatting.None));
            }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {call} -> {status} {contentType}");
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client has gone.
            }
        }

        private object Dispatch(string call, HttpListenerRequest request, JObject data)
        {
            if (!CALLS.Contains(call))
            {
                throw new ConnectorException(40400, "Неизвестный запрос " + call);
            }
            switch (call)
            {
                case "POST auth":
                    return Auth(data);
                case "POST verify-pin":
                    return VerifyPin(data);
            }

            User user = Authorize(request);
            CashRegister register = Register(user.RegistrationNumber);
            if (call == "GET cash-register/available-tax-rates")
            {
                return AvailableTaxRates(register);
            }
            if (!verifiedRegisters.Contains(register.RegistrationNumber))
            {
                throw new ConnectorException(40417, "PIN-код фискального модуля не подтверждён");
            }
            RegisterState state = State(register);
            DateTime now = DateTime.Now;
            switch (call)
            {
                case "GET state-shift":
                    return StateShift(state, now);
                case "POST open-shift":
                    return OpenShift(user, register, state, now);
                case "POST close-shift":
                    return CloseShift(user, register, state, now);
                case "GET x-report":
                    return XReport(user, register, state, now);
                case "POST cash-register/receipt":
                    return Receipt(user, register, state, data, now);
                case "GET cash-transaction":
                    return new JObject
                    {
                        ["totalAmount"] = state.Cash,
                        ["depositAmount"] = state.Deposited,
                        ["withdrawAmount"] = state.Withdrawn,
                    };
                case "POST cash-transaction/deposit":
                    return CashTransaction(user, register, state, data, now, true);
                default:
                    return CashTransaction(user, register, state, data, now, false);
            }
        }

        private JObject Auth(JObject data)
        {
            string login = Text(data, "login");
            string password = Text(data, "password");
            User user = users.Users.FirstOrDefault(u => u.Login == login && u.Password == password);
            if (user == null)
            {
                throw new ConnectorException(40301, "Неверный логин или пароль");
            }
            CashRegister register = Register(user.RegistrationNumber);
            DateTime now = DateTime.Now;
            foreach (var expired in sessions.Where(s => s.Value.expires <= now).Select(s => s.Key).ToList())
            {
                sessions.Remove(expired);
            }
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            sessions[token] = (user, now + TOKEN_LIFETIME);
            return new JObject
            {
                ["accessToken"] = token,
                ["fullName"] = register.FullName,
                ["cashierName"] = user.CashierName,
                ["tin"] = register.Tin,
                ["registrationNumber"] = register.RegistrationNumber,
                ["fiscalMemoryNumber"] = register.FiscalMemoryNumber,
                ["taxSystemCodes"] = new JArray(register.TaxSystemCodes),
                ["calcItemAttrCodes"] = new JArray(register.CalcItemAttrCodes),
                ["locationOriginalAddress"] = register.LocationOriginalAddress,
                ["entrepreneurshipObjectCode"] = register.EntrepreneurshipObjectCode,
                ["businessActivityCode"] = register.BusinessActivityCode,
                ["taxAuthorityDepartmentCode"] = register.TaxAuthorityDepartmentCode,
            };
        }

        /// <summary>Unlocks the cash register's fiscal module until the connector stops; needs no token.</summary>
        private JObject VerifyPin(JObject data)
        {
            string registrationNumber = Text(data, "registrationNumber");
            string pin = Text(data, "pin");
            CashRegister register = users.CashRegisters.FirstOrDefault(r => r.RegistrationNumber == registrationNumber);
            if (register == null)
            {
                throw new ConnectorException(40001, $"Касса {registrationNumber} не подключена к коннектору");
            }
            if (register.Pin != pin)
            {
                throw new ConnectorException(40302, "Неверный PIN-код");
            }
            verifiedRegisters.Add(register.RegistrationNumber);
            return new JObject
            {
                ["fiscalModuleNumber"] = register.FiscalMemoryNumber,
                ["fmExpirationDate"] = register.FmExpirationDate.ToString(DATE_FORMAT, CultureInfo.InvariantCulture),
            };
        }

        /// <summary>The token of the Authorization header, and its cash register named in Registration-Number.</summary>
        private User Authorize(HttpListenerRequest request)
        {
            string token = request.Headers["Authorization"]?.Trim();
            if (token != null && token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                token = token.Substring(7).Trim();
            }
            if (string.IsNullOrEmpty(token) || !sessions.TryGetValue(token, out var session) || session.expires <= DateTime.Now)
            {
                throw new ConnectorException(40100, "Требуется авторизация");
            }
            string registrationNumber = request.Headers["Registration-Number"];
            if (registrationNumber != session.user.RegistrationNumber)
            {
                throw new ConnectorException(40303, $"Касса {registrationNumber} не принадлежит пользователю {session.user.Login}");
            }
            return session.user;
        }

        private JArray AvailableTaxRates(CashRegister register)
        {
            return new JArray(register.TaxRates.Select(t => new JObject
            {
                ["vatRate"] = "VAT_" + t.Vat.ToString(CultureInfo.InvariantCulture),
                ["stRate"] = "ST_" + t.St.ToString(CultureInfo.InvariantCulture),
                ["calculationItemAttributeCode"] = t.CalculationItemAttributeCode,
            }));
        }

        private JObject StateShift(RegisterState state, DateTime now)
        {
            if (IsExpired(state, now))
            {
                throw new ConnectorException(40920, "Смена открыта более 24 часов, её нужно закрыть");
            }
            var result = new JObject
            {
                ["shiftOpened"] = state.ShiftOpened,
                ["shiftNumber"] = state.ShiftNumber,
            };
            if (state.ShiftOpened)
            {
                result["openShiftDateTime"] = state.ShiftOpenedAt.ToString(DATE_FORMAT, CultureInfo.InvariantCulture);
            }
            return result;
        }

        private byte[] OpenShift(User user, CashRegister register, RegisterState state, DateTime now)
        {
            if (state.ShiftOpened)
            {
                throw new ConnectorException(40921, $"Смена {state.ShiftNumber} уже открыта");
            }
            state.ShiftNumber++;
            state.ShiftOpened = true;
            state.ShiftOpenedAt = now;
            state.ReceiptNumber = 0;
            state.Deposited = 0;
            state.Withdrawn = 0;
            state.Operations.Clear();
            long fd = ++state.LastDocumentNumber;
            Save();
            var doc = Header("ОТКРЫТИЕ СМЕНЫ", user, register, now)
                .Pair("Номер смены", Number(state.ShiftNumber));
            return Fiscal(doc, register, fd, "OPEN_SHIFT", now, 0).ToPdf();
        }

        private byte[] CloseShift(User user, CashRegister register, RegisterState state, DateTime now)
        {
            RequireOpened(state);
            long fd = ++state.LastDocumentNumber;
            state.ShiftOpened = false;
            Save();
            var doc = Header("ЗАКРЫТИЕ СМЕНЫ", user, register, now)
                .Pair("Номер смены", Number(state.ShiftNumber))
                .Pair("Смена открыта", state.ShiftOpenedAt.ToString(PRINT_DATE_FORMAT, CultureInfo.InvariantCulture));
            Counters(doc, state);
            return Fiscal(doc, register, fd, "CLOSE_SHIFT", now, state.Cash).ToPdf();
        }

        /// <summary>The counters of the current shift, or of the last one while none is open; not a fiscal document.</summary>
        private byte[] XReport(User user, CashRegister register, RegisterState state, DateTime now)
        {
            var doc = Header("X-ОТЧЁТ", user, register, now)
                .Pair("Номер смены", Number(state.ShiftNumber))
                .Pair("Состояние смены", state.ShiftOpened ? "открыта" : "закрыта");
            Counters(doc, state);
            return doc.Pair("ФМ", register.FiscalMemoryNumber).ToPdf();
        }

        private byte[] Receipt(User user, CashRegister register, RegisterState state, JObject data, DateTime now)
        {
            RequireOpened(state);
            RequireNotExpired(state, now);
            string type = Text(data, "operationType");
            var operation = OPERATIONS.FirstOrDefault(o => o.type == type);
            if (operation.type == null)
            {
                throw new ConnectorException(40001, $"Неизвестный тип операции «{type}»");
            }
            int taxSystem = (int)Amount(data, "taxSystem");
            if (!register.TaxSystemCodes.Contains(taxSystem))
            {
                throw new ConnectorException(40001, $"Налоговый режим {taxSystem} не зарегистрирован для кассы");
            }
            var positions = (data["positions"] as JArray)?.OfType<JObject>().ToList();
            if (positions == null || positions.Count == 0)
            {
                throw new ConnectorException(40001, "В чеке нет позиций");
            }
            decimal totalSum = Amount(data, "totalSum");
            decimal cashSum = Amount(data, "totalCashSum");
            decimal cashlessSum = Amount(data, "totalCashlessSum");
            if (cashSum + cashlessSum != totalSum)
            {
                throw new ConnectorException(40001, $"Сумма оплат {Money(cashSum + cashlessSum)} не равна сумме чека {Money(totalSum)}");
            }

            var lines = new List<(string name, decimal quantity, decimal price, decimal cost, decimal vat, decimal st)>();
            foreach (JObject position in positions)
            {
                int calcType = (int)Amount(position, "calcItemAttributeCode");
                int vatCode = (int)Amount(position, "vat");
                int stCode = (int)Amount(position, "st");
                if (!users.RateCodes.Vat.TryGetValue(vatCode, out decimal vat))
                {
                    throw new ConnectorException(40001, $"Неизвестная ставка НДС с кодом {vatCode}");
                }
                if (!users.RateCodes.St.TryGetValue(stCode, out decimal st))
                {
                    throw new ConnectorException(40001, $"Неизвестная ставка НСП с кодом {stCode}");
                }
                if (!register.TaxRates.Any(t => t.CalculationItemAttributeCode == calcType && t.Vat == vat && t.St == st))
                {
                    throw new ConnectorException(40001, $"Недопустимое сочетание: признак предмета расчёта {calcType}, НДС {vat}%, НСП {st}%");
                }
                lines.Add((Text(position, "name"), Amount(position, "quantity"), Amount(position, "price"), Amount(position, "cost"), vat, st));
            }
            decimal positionsSum = lines.Sum(l => l.cost);
            if (positionsSum != totalSum)
            {
                throw new ConnectorException(40001, $"Сумма позиций {Money(positionsSum)} не равна сумме чека {Money(totalSum)}");
            }
            decimal cash = state.Cash + operation.cashSign * cashSum;
            if (cash < 0)
            {
                throw new ConnectorException(40002, $"Недостаточно наличных в кассе: {Money(state.Cash)}");
            }

            state.ReceiptNumber++;
            state.Cash = cash;
            if (!state.Operations.TryGetValue(operation.type, out var counter))
            {
                state.Operations[operation.type] = counter = new OperationCounter();
            }
            counter.Count++;
            counter.Cash += cashSum;
            counter.Cashless += cashlessSum;
            long fd = ++state.LastDocumentNumber;
            Save();

            var doc = Header("КАССОВЫЙ ЧЕК", user, register, now)
                .Pair("Чек", Number(state.ReceiptNumber))
                .Center(operation.heading)
                .Pair("Налоговый режим", taxSystem.ToString(CultureInfo.InvariantCulture));
            if (data["originFdNumber"] != null && data["originFdNumber"].Type != JTokenType.Null)
            {
                doc.Pair("ФД исходного чека", data["originFdNumber"].ToString());
            }
            foreach (var line in lines)
            {
                doc.Text(line.name)
                    .Pair($"{line.quantity.ToString("0.####", CultureInfo.InvariantCulture)} x {Money(line.price)}", Money(line.cost));
                // VAT and sales tax are both inside the price.
                if (line.vat > 0)
                {
                    doc.Pair($"в т.ч. НДС {line.vat.ToString(CultureInfo.InvariantCulture)}%", Money(line.cost * line.vat / (100 + line.vat + line.st)));
                }
                if (line.st > 0)
                {
                    doc.Pair($"в т.ч. НСП {line.st.ToString(CultureInfo.InvariantCulture)}%", Money(line.cost * line.st / (100 + line.vat + line.st)));
                }
            }
            doc.Pair("ИТОГО", Money(totalSum))
                .Pair("Наличными", Money(cashSum))
                .Pair("Безналичными", Money(cashlessSum))
                .Pair("Номер смены", Number(state.ShiftNumber));
            return Fiscal(doc, register, fd, operation.type, now, totalSum).ToPdf();
        }

        /// <summary>
        /// A deposit or a withdrawal. An expired shift still takes withdrawals, which the engine sends
        /// before it closes the shift.
        /// </summary>
        private byte[] CashTransaction(User user, CashRegister register, RegisterState state, JObject data, DateTime now, bool deposit)
        {
            RequireOpened(state);
            if (deposit)
            {
                RequireNotExpired(state, now);
            }
            decimal amount = Amount(data, "amount");
            if (amount <= 0)
            {
                throw new ConnectorException(40001, "Сумма должна быть больше нуля");
            }
            if (!deposit && amount > state.Cash)
            {
                throw new ConnectorException(40002, $"Недостаточно наличных в кассе: {Money(state.Cash)}");
            }
            if (deposit)
            {
                state.Deposited += amount;
                state.Cash += amount;
            }
            else
            {
                state.Withdrawn += amount;
                state.Cash -= amount;
            }
            long fd = ++state.LastDocumentNumber;
            Save();
            var doc = Header(deposit ? "ВНЕСЕНИЕ" : "ИЗЪЯТИЕ", user, register, now)
                .Pair("Сумма", Money(amount))
                .Pair("Итого в кассе", Money(state.Cash))
                .Pair("Номер смены", Number(state.ShiftNumber));
            return Fiscal(doc, register, fd, deposit ? "DEPOSIT" : "WITHDRAW", now, amount).ToPdf();
        }

        /// <summary>
        /// Four header rows, then the address from the fifth row on, then КАССИР: the engine takes the
        /// opening slip's address from the fifth text line up to the line КАССИР.
        /// </summary>
        private static Document Header(string title, User user, CashRegister register, DateTime now)
        {
            return new Document()
                .Center(title)
                .Center(register.FullName)
                .Center("ИНН " + register.Tin)
                .Center("РН ККМ " + register.RegistrationNumber)
                .Text(register.LocationOriginalAddress)
                .Pair("КАССИР", user.CashierName)
                .Pair("Дата и время", now.ToString(PRINT_DATE_FORMAT, CultureInfo.InvariantCulture));
        }

        private static void Counters(Document doc, RegisterState state)
        {
            doc.Center("СМЕНА");
            foreach (var operation in OPERATIONS)
            {
                state.Operations.TryGetValue(operation.type, out var counter);
                doc.Center(operation.heading)
                    .Pair("Чеки", Number(counter?.Count ?? 0))
                    .Pair("Наличными", Money(counter?.Cash ?? 0))
                    .Pair("Безналичными", Money(counter?.Cashless ?? 0));
            }
            doc.Pair("Внесения", Money(state.Deposited))
                .Pair("Изъятия", Money(state.Withdrawn))
                .Pair("Итого в кассе", Money(state.Cash));
        }

        /// <summary>
        /// The fiscal footer. The sign (ФПД) is the first four bytes of an HMAC-SHA256 over the document's
        /// register, number, kind, time and sum, keyed with the fiscal module's number, printed as a decimal.
        /// </summary>
        private static Document Fiscal(Document doc, CashRegister register, long fd, string kind, DateTime now, decimal sum)
        {
            string signed = string.Join("|", register.RegistrationNumber, fd.ToString(CultureInfo.InvariantCulture), kind,
                now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture), Money(sum));
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(register.FiscalMemoryNumber));
            uint sign = BinaryPrimitives.ReadUInt32BigEndian(hmac.ComputeHash(Encoding.UTF8.GetBytes(signed)));
            return doc.Pair("ФМ", register.FiscalMemoryNumber)
                .Pair("ФД", fd.ToString(CultureInfo.InvariantCulture))
                .Pair("ФПД", sign.ToString(CultureInfo.InvariantCulture));
        }

        private CashRegister Register(string registrationNumber)
        {
            return users.CashRegisters.FirstOrDefault(r => r.RegistrationNumber == registrationNumber)
                ?? throw new ConnectorException(40001, $"Касса {registrationNumber} не подключена к коннектору");
        }

        private RegisterState State(CashRegister register)
        {
            if (!states.TryGetValue(register.RegistrationNumber, out var state))
            {
                states[register.RegistrationNumber] = state = new RegisterState();
            }
            return state;
        }

        private void Save()
        {
            File.WriteAllText(stateFile, JsonConvert.SerializeObject(states, Formatting.Indented));
        }

        private static bool IsExpired(RegisterState state, DateTime now)
        {
            return state.ShiftOpened && now - state.ShiftOpenedAt >= SHIFT_LIFETIME;
        }

        private static void RequireOpened(RegisterState state)
        {
            if (!state.ShiftOpened)
            {
                throw new ConnectorException(40922, "Смена не открыта");
            }
        }

        private static void RequireNotExpired(RegisterState state, DateTime now)
        {
            if (IsExpired(state, now))
            {
                throw new ConnectorException(40920, "Смена открыта более 24 часов, её нужно закрыть");
            }
        }

        private static string Text(JObject data, string key)
        {
            JToken token = data?[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                throw new ConnectorException(40001, $"Не указано поле {key}");
            }
            return token.ToString();
        }

        private static decimal Amount(JObject data, string key)
        {
            Text(data, key);
            try
            {
                return Math.Round((decimal)data[key], 4);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidCastException || ex is OverflowException)
            {
                throw new ConnectorException(40001, $"Поле {key} не число");
            }
        }

        private static string Money(decimal amount)
        {
            return Math.Round(amount, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static string Number(long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
