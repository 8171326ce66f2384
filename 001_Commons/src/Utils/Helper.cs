using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Commons.Utils
{
    /// <summary>
    /// Shared helpers, most of them usable as extension methods. JSON getters throw when the key is
    /// missing, so callers guard optional keys with ContainsKey. Money is a BigInteger in minor
    /// units (tyiyn, 1/100 som).
    /// </summary>
    public static partial class Helper
    {
        #region JSON

        private static JToken GetToken(JObject o, string key)
        {
            if (o == null)
                throw new ArgumentNullException(nameof(o));
            if (!o.TryGetValue(key, out JToken token))
                throw new KeyNotFoundException("Поле '" + key + "' отсутствует");
            return token;
        }

        /// <summary>
        /// A JSON null gives null. Numbers and booleans are converted with the invariant culture,
        /// objects and arrays are returned as compact JSON text.
        /// </summary>
        public static string getString(this JObject o, string key)
        {
            JToken token = GetToken(o, key);
            switch (token.Type)
            {
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                case JTokenType.String:
                    return (string)token;
                case JTokenType.Object:
                case JTokenType.Array:
                case JTokenType.Boolean:
                    return token.ToString(Formatting.None);
                case JTokenType.Date:
                    return token.ToString(Formatting.None).Trim('"');
                default:
                    return (string)token;
            }
        }

        /// <summary>
        /// Plain (non-extension) form, so files with "using static Commons.Utils.Helper" can call
        /// getString(o, key) by its simple name; the token must be an object.
        /// </summary>
        public static string getString(JToken o, string key)
        {
            return getString((JObject)o, key);
        }

        public static int getInt(this JObject o, string key)
        {
            return (int)GetToken(o, key);
        }

        public static uint getUInt(this JObject o, string key)
        {
            return (uint)GetToken(o, key);
        }

        public static long getLong(this JObject o, string key)
        {
            return (long)GetToken(o, key);
        }

        public static ulong getULong(this JObject o, string key)
        {
            return (ulong)GetToken(o, key);
        }

        public static byte getByte(this JObject o, string key)
        {
            return (byte)GetToken(o, key);
        }

        public static bool getBool(this JObject o, string key)
        {
            return (bool)GetToken(o, key);
        }

        /// <summary>
        /// Plain form for simple-name calls under "using static"; see getString(JToken, string).
        /// </summary>
        public static bool getBool(JToken o, string key)
        {
            return getBool((JObject)o, key);
        }

        public static decimal getDecimal(this JObject o, string key)
        {
            return (decimal)GetToken(o, key);
        }

        public static double getDouble(this JObject o, string key)
        {
            return (double)GetToken(o, key);
        }

        /// <summary>
        /// Reads a value written by timeToString.
        /// </summary>
        public static TimeSpan getTime(this JObject o, string key)
        {
            return TimeSpan.Parse(getString(o, key), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A number is read as a Unix timestamp, a string with parseDate.
        /// </summary>
        public static DateTime getDateTime(this JObject o, string key)
        {
            JToken token = GetToken(o, key);
            switch (token.Type)
            {
                case JTokenType.Date:
                    return (DateTime)token;
                case JTokenType.Integer:
                    return unixTimestampToDate((long)token);
                default:
                    return parseDate((string)token);
            }
        }

        /// <summary>
        /// The plain value for a JSON value (string, long, decimal, bool, null), the token itself for
        /// an object or array.
        /// </summary>
        public static object getAny(this JObject o, string key)
        {
            return GetToken(o, key).GetRawValue();
        }

        public static object GetRawValue(this JToken token)
        {
            if (token == null)
                return null;
            if (token is JValue value)
                return value.Value;
            return token;
        }

        /// <summary>
        /// A missing key or a JSON null gives null, or throws when throwIfMissing is set.
        /// </summary>
        public static JObject getObject(this JObject o, string key, bool throwIfMissing = false)
        {
            if (o == null)
                throw new ArgumentNullException(nameof(o));
            if (o.TryGetValue(key, out JToken token) && token.Type != JTokenType.Null)
                return (JObject)token;
            if (throwIfMissing)
                throw new KeyNotFoundException("Объект '" + key + "' отсутствует");
            return null;
        }

        /// <summary>
        /// Plain form for simple-name calls under "using static"; see getString(JToken, string).
        /// </summary>
        public static JObject getObject(JToken o, string key, bool throwIfMissing = false)
        {
            return getObject((JObject)o, key, throwIfMissing);
        }

        /// <summary>
        /// A missing key throws; a JSON null gives null.
        /// </summary>
        public static JArray getArray(this JObject o, string key)
        {
            JToken token = GetToken(o, key);
            if (token.Type == JTokenType.Null)
                return null;
            return (JArray)token;
        }

        /// <summary>
        /// Sets or replaces the key. Null is stored as a JSON null; a token that already has a
        /// parent is copied by Json.NET.
        /// </summary>
        public static void put(this JObject o, string key, object value)
        {
            o[key] = value == null ? JValue.CreateNull() : value as JToken ?? JToken.FromObject(value);
        }

        /// <summary>
        /// Plain form for simple-name calls under "using static"; see getString(JToken, string).
        /// </summary>
        public static void put(JToken o, string key, object value)
        {
            put((JObject)o, key, value);
        }

        public static bool isNull(JToken token)
        {
            return token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined;
        }

        private static T LoadJson<T>(string text, Func<JsonReader, T> load)
        {
            // Date-like strings stay strings and numbers with a fraction become decimals, so
            // getString and getDecimal see the text as it was sent.
            using (var reader = new JsonTextReader(new StringReader(text))
            {
                DateParseHandling = DateParseHandling.None,
                FloatParseHandling = FloatParseHandling.Decimal
            })
            {
                T result = load(reader);
                while (reader.Read())
                {
                    if (reader.TokenType != JsonToken.Comment)
                        throw new JsonReaderException("Лишние данные после JSON");
                }
                return result;
            }
        }

        public static JObject parseJson(this string text)
        {
            return LoadJson(text, JObject.Load);
        }

        public static JArray parseJsonArray(string text)
        {
            return LoadJson(text, JArray.Load);
        }

        public static JArray toJArray(int[] values)
        {
            var array = new JArray();
            foreach (int value in values)
                array.Add(value);
            return array;
        }

        public static JArray toJArray(byte[] values)
        {
            var array = new JArray();
            foreach (byte value in values)
                array.Add((int)value);
            return array;
        }

        #endregion

        #region Enums and strings

        /// <summary>
        /// The exact name is tried first, then a case-insensitive match, so enums holding both
        /// "Success" and "SUCCESS" read back the member that was written.
        /// </summary>
        public static T ToEnum<T>(this string value) where T : struct, Enum
        {
            if (value != null && Enum.TryParse(value, false, out T result))
                return result;
            return (T)Enum.Parse(typeof(T), value, true);
        }

        public static string ToSingleLine(this string text)
        {
            if (text == null)
                return null;
            return text.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
        }

        public static string truncate(string text, int maxLength)
        {
            if (text == null || text.Length <= maxLength)
                return text;
            return text.Substring(0, maxLength);
        }

        /// <summary>
        /// Turns escape sequences left in server text (\n, \r, \t, \", \\) into the characters
        /// they stand for.
        /// </summary>
        public static string escapeChars(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char next = text[i + 1];
                    switch (next)
                    {
                        case 'n': sb.Append('\n'); i++; continue;
                        case 'r': sb.Append('\r'); i++; continue;
                        case 't': sb.Append('\t'); i++; continue;
                        case '"': sb.Append('"'); i++; continue;
                        case '\\': sb.Append('\\'); i++; continue;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        public static string escapeHtml(this string text)
        {
            return WebUtility.HtmlEncode(text);
        }

        /// <summary>
        /// Keeps letters, digits and '_' (ASCII only) so the result can be spliced into SQL as an
        /// identifier; anything else becomes '_'.
        /// </summary>
        public static string ToTableName(this string name)
        {
            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
                sb.Append((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' ? c : '_');
            return sb.ToString();
        }

        /// <summary>
        /// Characters not allowed in a file name become '_'.
        /// </summary>
        public static string ToFileName(this string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
                sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            return sb.ToString();
        }

        /// <summary>
        /// Makes an id from a request safe as a single path segment: only letters, digits, '-',
        /// '_' and '.' are kept, and ".." is broken up so the segment cannot leave its folder.
        /// </summary>
        public static string FilterPath(string path)
        {
            if (path == null)
                return null;
            var sb = new StringBuilder(path.Length);
            foreach (char c in path)
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' ? c : '_');
            return sb.ToString().Replace("..", "__");
        }

        public static string EscapeURI(string value)
        {
            return Uri.EscapeDataString(value ?? string.Empty);
        }

        /// <summary>
        /// Lower-case hex SHA-256 of the UTF-8 text.
        /// </summary>
        public static string ToSha256(this string text)
        {
            using (var sha = SHA256.Create())
            {
                return ToLowerHex(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }

        /// <summary>
        /// Lower-case hex HMAC-SHA256 of the UTF-8 text, keyed with the UTF-8 key.
        /// </summary>
        public static string ToSha256(this string text, string key)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                return ToLowerHex(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }

        private static string ToLowerHex(byte[] data)
        {
            var sb = new StringBuilder(data.Length * 2);
            foreach (byte b in data)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        public static string ToBase64String(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        public static string fromBase64String(string base64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }

        private static readonly Regex emailRegex = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        private static readonly Regex phoneRegex = new Regex(@"^\+?[0-9]{9,15}$");

        public static bool IsEmail(string email)
        {
            return !string.IsNullOrWhiteSpace(email) && emailRegex.IsMatch(email.Trim());
        }

        /// <summary>
        /// 9 to 15 digits with an optional leading '+'; spaces, dashes and brackets are ignored,
        /// so "+996 (555) 12-34-56" passes.
        /// </summary>
        public static bool IsPhone(string phone)
        {
            if (string.IsNullOrWhiteSpace(phone))
                return false;
            string digits = Regex.Replace(phone, @"[\s\-\(\)]", string.Empty);
            return phoneRegex.IsMatch(digits);
        }

        /// <summary>
        /// Compares dotted versions part by part as numbers; missing parts count as 0, so "1.2"
        /// equals "1.2.0". A non-numeric part also counts as 0.
        /// </summary>
        public static bool IsVersionGreaterOrEqual(string version, string required)
        {
            string[] a = (version ?? string.Empty).Split('.');
            string[] b = (required ?? string.Empty).Split('.');
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                long x = i < a.Length && long.TryParse(a[i].Trim(), out long pa) ? pa : 0;
                long y = i < b.Length && long.TryParse(b[i].Trim(), out long pb) ? pb : 0;
                if (x != y)
                    return x > y;
            }
            return true;
        }

        /// <summary>
        /// A number is taken as a code page ("866"), anything else as an encoding name ("cp866",
        /// "windows-1251").
        /// </summary>
        public static Encoding GetEncoding(string charset)
        {
            if (int.TryParse(charset, NumberStyles.Integer, CultureInfo.InvariantCulture, out int codePage))
                return Encoding.GetEncoding(codePage);
            return Encoding.GetEncoding(charset);
        }

        /// <summary>
        /// 100 gives "1.0", 105 "1.05", 110 "1.1", 120 "1.2", 200 "2.0".
        /// </summary>
        public static string ToFfdVersion(this int version)
        {
            int major = version / 100;
            int minor = version % 100;
            if (minor == 0)
                return major + ".0";
            if (minor % 10 == 0)
                return major + "." + (minor / 10);
            return major + "." + minor.ToString("00");
        }

        #endregion

        #region Money and numbers

        private const decimal MONEY_SCALE = 100m;

        /// <summary>
        /// Soms to minor units, rounded half away from zero: 12.345 gives 1235.
        /// </summary>
        public static BigInteger createMoney(this decimal amount)
        {
            return new BigInteger(Math.Round(amount * MONEY_SCALE, 0, MidpointRounding.AwayFromZero));
        }

        public static BigInteger createMoney(this string amount)
        {
            return createMoney(parseDecimal(amount));
        }

        /// <summary>
        /// Any number or numeric text in soms; also the plain form for simple-name calls under
        /// "using static", which do not see extension methods.
        /// </summary>
        public static BigInteger createMoney(object amount)
        {
            return createMoney(parseDecimal(amount));
        }

        /// <summary>
        /// Minor units to soms: 1235 gives 12.35.
        /// </summary>
        public static decimal toMoneyDecimal(this BigInteger amount)
        {
            return (decimal)amount / MONEY_SCALE;
        }

        /// <summary>
        /// Minor units held as a decimal (for example a price with fractional tyiyn) to soms.
        /// </summary>
        public static decimal toMoneyDecimal(this decimal amount)
        {
            return amount / MONEY_SCALE;
        }

        /// <summary>
        /// Any number in minor units; also the plain form for simple-name calls under
        /// "using static".
        /// </summary>
        public static decimal toMoneyDecimal(object amount)
        {
            return parseDecimal(amount) / MONEY_SCALE;
        }

        /// <summary>
        /// Minor units as soms with two decimals and a point: 1235 gives "12.35".
        /// </summary>
        public static string toMoneyPrintable(this BigInteger amount)
        {
            return toMoneyDecimal(amount).ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// An amount already in soms, with two decimals and a point.
        /// </summary>
        public static string toMoneyPrintable(this decimal amount)
        {
            return decimalToMoneyString(amount);
        }

        /// <summary>
        /// A field value (normally the BigInteger of a VLN sum) in minor units.
        /// </summary>
        public static string toMoneyPrintable(object amount)
        {
            return toMoneyPrintable(parseBigInteger(amount));
        }

        public static string toMoneyString(BigInteger amount)
        {
            return toMoneyPrintable(amount);
        }

        /// <summary>
        /// Soms with two decimals and a point: 12.5 gives "12.50".
        /// </summary>
        public static string decimalToMoneyString(this decimal amount)
        {
            return Math.Round(amount, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Any number in soms; also the plain form for simple-name calls under "using static".
        /// </summary>
        public static string decimalToMoneyString(object amount)
        {
            return decimalToMoneyString(parseDecimal(amount));
        }

        /// <summary>
        /// Minor units as soms with at least two and at most maxDecimals decimals: 8333.3333 with
        /// 6 gives "83.333333", 10000 gives "100.00".
        /// </summary>
        public static string toPrintableMoneyDecimals(decimal amount, int maxDecimals)
        {
            string format = "0.00" + new string('#', Math.Max(0, maxDecimals - 2));
            return Math.Round(amount / MONEY_SCALE, maxDecimals, MidpointRounding.AwayFromZero).ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Without trailing zeros: 1.500 gives "1.5", 2.000 gives "2".
        /// </summary>
        public static string toDecimalString(decimal value)
        {
            return value.ToString("0.############################", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A price field value in minor units (VLN or FVLN) as soms.
        /// </summary>
        public static decimal toPriceDecimal(object value)
        {
            return parseDecimal(value) / MONEY_SCALE;
        }

        /// <summary>
        /// A price in soms as text to minor units, keeping fractions: "83.333333" gives 8333.3333.
        /// </summary>
        public static decimal createPriceDecimal(string price)
        {
            return parseDecimal(price) * MONEY_SCALE;
        }

        public static decimal createQuantityDecimal(string quantity)
        {
            return parseDecimal(quantity);
        }

        public static decimal setScale(decimal value, int scale)
        {
            return Math.Round(value, scale, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Accepts a comma or a point as separator and ignores spaces: "1 234,5" gives 1234.5.
        /// </summary>
        public static decimal parseDecimal(this string value)
        {
            string text = value.Trim().Replace(" ", string.Empty).Replace("\u00A0", string.Empty).Replace(',', '.');
            return decimal.Parse(text, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture);
        }

        public static decimal parseDecimal(object value)
        {
            switch (value)
            {
                case null:
                    return decimal.Zero;
                case decimal d:
                    return d;
                case BigInteger bi:
                    return (decimal)bi;
                case string s:
                    return parseDecimal(s);
                case JValue jv:
                    return parseDecimal(jv.Value);
                case IConvertible c:
                    return c.ToDecimal(CultureInfo.InvariantCulture);
                default:
                    return parseDecimal(value.ToString());
            }
        }

        public static int parseInt(this string value)
        {
            return int.Parse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Plain form for simple-name calls under "using static"; text or any integral value.
        /// </summary>
        public static int parseInt(object value)
        {
            return value is string s ? parseInt(s) : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        public static uint parseUInt(string value)
        {
            return uint.Parse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        public static ushort parseUShort(string value)
        {
            return ushort.Parse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        public static byte parseByte(string value)
        {
            return byte.Parse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        public static ulong parseULong(this string value)
        {
            return ulong.Parse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null gives zero; a decimal or a decimal text is truncated to its integer part.
        /// </summary>
        public static BigInteger parseBigInteger(this object value)
        {
            switch (value)
            {
                case null:
                    return BigInteger.Zero;
                case BigInteger bi:
                    return bi;
                case decimal d:
                    return new BigInteger(d);
                case string s:
                    if (BigInteger.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out BigInteger parsed))
                        return parsed;
                    return new BigInteger(parseDecimal(s));
                case JValue jv:
                    return parseBigInteger(jv.Value);
                case ulong ul:
                    return new BigInteger(ul);
                case IConvertible c:
                    return new BigInteger(c.ToDecimal(CultureInfo.InvariantCulture));
                default:
                    return parseBigInteger(value.ToString());
            }
        }

        public static Guid parseGuid(string value)
        {
            return Guid.Parse(value);
        }

        public static bool isBitSet(this long value, int bit)
        {
            return ((value >> bit) & 1L) != 0;
        }

        public static bool IsBitSet(this byte value, int bit)
        {
            return ((value >> bit) & 1) != 0;
        }

        /// <summary>
        /// Each value is a bit number: { 0, 2 } gives 0b101.
        /// </summary>
        public static int toBitmask(this int[] bits)
        {
            int mask = 0;
            foreach (int bit in bits)
                mask |= toBitmask(bit);
            return mask;
        }

        public static int toBitmask(byte[] bits)
        {
            int mask = 0;
            foreach (byte bit in bits)
                mask |= toBitmask(bit);
            return mask;
        }

        public static int toBitmask(int bit)
        {
            return 1 << bit;
        }

        #endregion

        #region Dates

        public static readonly DateTime UNIX_START_TIME = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>Printed and stored date-time, also read back by parseDate.</summary>
        private const string DATE_FORMAT = "dd.MM.yyyy HH:mm:ss";
        private const string DATE_FORMAT_SHORT = "dd.MM.yyyy";
        private const string URL_DATE_FORMAT = "yyyy-MM-dd'T'HH:mm:ss";
        private const string QR_DATE_FORMAT = "yyyyMMdd'T'HHmmss";

        private static readonly string[] parseFormats =
        {
            DATE_FORMAT,
            "dd.MM.yyyy HH:mm",
            DATE_FORMAT_SHORT,
            URL_DATE_FORMAT,
            "yyyy-MM-dd'T'HH:mm",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-dd HH:mm",
            "yyyy-MM-dd",
            QR_DATE_FORMAT,
            "yyyyMMdd'T'HHmm",
        };

        /// <summary>
        /// "dd.MM.yyyy HH:mm:ss", e.g. "01.05.2024 13:05:09".
        /// </summary>
        public static string dateToString(this DateTime date)
        {
            return date.ToString(DATE_FORMAT, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "dd.MM.yyyy", e.g. "01.05.2024".
        /// </summary>
        public static string dateToStringShort(this DateTime date)
        {
            return date.ToString(DATE_FORMAT_SHORT, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "yyyy-MM-ddTHH:mm:ss" in local time without an offset, e.g. "2024-05-01T13:05:09".
        /// </summary>
        public static string dateToUrlStringWithSeconds(this DateTime date)
        {
            return date.ToString(URL_DATE_FORMAT, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "yyyyMMddTHHmmss", e.g. "20240501T130509".
        /// </summary>
        public static string dateToQRString(DateTime date)
        {
            return date.ToString(QR_DATE_FORMAT, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "hh:mm:ss"; a span of a day or more keeps its days ("1.02:00:00").
        /// </summary>
        public static string timeToString(TimeSpan time)
        {
            return time.Days == 0 && time >= TimeSpan.Zero
                ? time.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture)
                : time.ToString("c", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the formats written here (dateToString, dateToStringShort,
        /// dateToUrlStringWithSeconds, dateToQRString) and, failing those, any ISO 8601 text.
        /// </summary>
        public static DateTime parseDate(this string value, DateTimeStyles styles = DateTimeStyles.AssumeLocal)
        {
            string text = value.Trim();
            if (DateTime.TryParseExact(text, parseFormats, CultureInfo.InvariantCulture, styles, out DateTime result))
                return result;
            return DateTime.Parse(text, CultureInfo.InvariantCulture, styles);
        }

        /// <summary>
        /// A number is read as a Unix timestamp, a string with parseDate.
        /// </summary>
        public static DateTime parseDate(JObject o, string key)
        {
            return getDateTime(o, key);
        }

        /// <summary>
        /// The licence server's date, in any format parseDate accepts, as local time.
        /// </summary>
        public static DateTime parseURLDate(string value)
        {
            return parseDate(value, DateTimeStyles.AssumeLocal);
        }

        /// <summary>
        /// Seconds since 1970-01-01 UTC. An unspecified kind counts as local time; dates before
        /// the epoch give 0.
        /// </summary>
        public static uint toUnixTimestamp(this DateTime date)
        {
            long seconds = (date.ToUniversalTime().Ticks - UNIX_START_TIME.Ticks) / TimeSpan.TicksPerSecond;
            if (seconds < 0)
                return 0;
            return (uint)seconds;
        }

        /// <summary>
        /// Microseconds since 1970-01-01 UTC.
        /// </summary>
        public static long toUnixTimestampMks(DateTime date)
        {
            return (date.ToUniversalTime().Ticks - UNIX_START_TIME.Ticks) / 10;
        }

        /// <summary>
        /// The timestamp as local time.
        /// </summary>
        public static DateTime unixTimestampToDate(this uint timestamp)
        {
            return UNIX_START_TIME.AddSeconds(timestamp).ToLocalTime();
        }

        public static DateTime unixTimestampToDate(long timestamp)
        {
            return UNIX_START_TIME.AddSeconds(timestamp).ToLocalTime();
        }

        #endregion

        #region Bytes

        /// <summary>Big-endian.</summary>
        public static ushort bytesToUShort(byte[] data, int offset = 0)
        {
            return (ushort)((data[offset] << 8) | data[offset + 1]);
        }

        public static ushort bytesToUShortLE(byte[] data, int offset = 0)
        {
            return (ushort)(data[offset] | (data[offset + 1] << 8));
        }

        /// <summary>Big-endian.</summary>
        public static uint bytesToUInt(byte[] data, int offset = 0)
        {
            return ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) | ((uint)data[offset + 2] << 8) | data[offset + 3];
        }

        /// <summary>Big-endian: 300 gives 01 2C.</summary>
        public static byte[] ushortToBytes(ushort value)
        {
            return new[] { (byte)(value >> 8), (byte)value };
        }

        public static byte[] ushortToBytesLE(ushort value)
        {
            return new[] { (byte)value, (byte)(value >> 8) };
        }

        /// <summary>Big-endian.</summary>
        public static byte[] uintToBytes(uint value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        public static byte[] uintToBytesLE(uint value)
        {
            return new[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24) };
        }

        /// <summary>
        /// VLN: the unsigned value in as few big-endian bytes as it needs (zero is one byte).
        /// </summary>
        public static byte[] bigIntegerToBytes(BigInteger value)
        {
            if (value.Sign < 0)
                throw new ArgumentOutOfRangeException(nameof(value), "Отрицательное значение VLN: " + value);
            byte[] le = value.ToByteArray();
            int length = le.Length;
            // ToByteArray adds a zero sign byte when the top bit is set; it is not part of a VLN.
            while (length > 1 && le[length - 1] == 0)
                length--;
            var result = new byte[length];
            for (int i = 0; i < length; i++)
                result[i] = le[length - 1 - i];
            return result;
        }

        public static BigInteger bytesToBigInteger(byte[] data)
        {
            var le = new byte[data.Length + 1];
            for (int i = 0; i < data.Length; i++)
                le[i] = data[data.Length - 1 - i];
            return new BigInteger(le);
        }

        /// <summary>
        /// FVLN: one byte with the number of decimals, then the unscaled value as a VLN. 1.500
        /// gives 03 05 DC.
        /// </summary>
        public static byte[] bigDecimalToBytes(decimal value)
        {
            int[] bits = decimal.GetBits(value);
            byte scale = (byte)((bits[3] >> 16) & 0xFF);
            BigInteger unscaled = new BigInteger(value * DecimalPow10(scale));
            byte[] digits = bigIntegerToBytes(unscaled);
            var result = new byte[digits.Length + 1];
            result[0] = scale;
            Buffer.BlockCopy(digits, 0, result, 1, digits.Length);
            return result;
        }

        public static decimal bytesToBigDecimal(byte[] data)
        {
            if (data.Length == 0)
                return decimal.Zero;
            byte scale = data[0];
            BigInteger unscaled = bytesToBigInteger(subArray(data, 1, data.Length - 1));
            return (decimal)unscaled / DecimalPow10(scale);
        }

        private static decimal DecimalPow10(int power)
        {
            decimal result = 1m;
            for (int i = 0; i < power; i++)
                result *= 10m;
            return result;
        }

        public static byte[] subArray(this byte[] data, int offset, int length)
        {
            var result = new byte[length];
            Buffer.BlockCopy(data, offset, result, 0, length);
            return result;
        }

        /// <summary>
        /// Upper-case hex without separators, with a leading "0x" when addHexMarker is set:
        /// { 0x90, 0x00 } gives "0x9000".
        /// </summary>
        public static string byteArrayToHexString(byte[] data, bool addHexMarker)
        {
            var sb = new StringBuilder(data.Length * 2 + 2);
            if (addHexMarker)
                sb.Append("0x");
            foreach (byte b in data)
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        public static string byteToHexString(byte value)
        {
            return "0x" + value.ToString("X2");
        }

        /// <summary>
        /// Reads hex with or without a "0x" marker; whitespace is ignored.
        /// </summary>
        public static byte[] decodeHexString(string hex)
        {
            string text = Regex.Replace(hex, @"\s", string.Empty);
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(2);
            if (text.Length % 2 != 0)
                throw new FormatException("Нечётная длина hex-строки");
            var result = new byte[text.Length / 2];
            for (int i = 0; i < result.Length; i++)
                result[i] = byte.Parse(text.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return result;
        }

        public static string bytesToBase64(byte[] data)
        {
            return Convert.ToBase64String(data);
        }

        public static byte[] base64ToBytes(this string base64)
        {
            return Convert.FromBase64String(base64);
        }

        /// <summary>
        /// The printed fiscal sign: the last four bytes as a big-endian unsigned number, so the
        /// 6-byte field value and the whole field with its 4-byte header give the same text.
        /// </summary>
        public static string GetFPDString(byte[] data)
        {
            if (data == null || data.Length < 4)
                return null;
            return bytesToUInt(data, data.Length - 4).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The fiscal sign for the receipt link, the same number as GetFPDString.
        /// </summary>
        public static string GetFPDStringQR(byte[] data)
        {
            return GetFPDString(data);
        }

        /// <summary>
        /// The 6-byte fiscal sign field from its printed number, big-endian, so GetFPDString gives
        /// the number back.
        /// </summary>
        public static byte[] GetFPDBytes(BigInteger fpd)
        {
            byte[] digits = bigIntegerToBytes(fpd);
            var result = new byte[Math.Max(6, digits.Length)];
            Buffer.BlockCopy(digits, 0, result, result.Length - digits.Length, digits.Length);
            return result;
        }

        public static byte[] Compress(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    gzip.Write(data, 0, data.Length);
                }
                return output.ToArray();
            }
        }

        public static byte[] Decompress(byte[] data)
        {
            using (var input = new MemoryStream(data))
            using (var gzip = new GZipStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                gzip.CopyTo(output);
                return output.ToArray();
            }
        }

        #endregion
    }
}
