// Part of the Services stand-in (see Program.cs). Stands in for the backup server of
// 005_FiscalCore/src/Utils/Backup/BackupManager.cs (BACKUP_SERVER; the service points at this one through
// the global preference "backupServer", e.g. "http://127.0.0.1:<port>/backup/").
//
//   POST <any prefix>/upload/    Authorization: Basic <login:password>, Content-Encoding: gzip,
//                                body {type,parentLogin,parentName,parentTin,fmNumber,registrationNumber,
//                                uuid,core,data:[{name,type:"folder"|"file",data,date}]}
//                                -> {status:0, uuid}
//   POST <any prefix>/download/  Authorization: Basic <login:password>, body {parentTin,fmNumber,registrationNumber}
//                                -> gzip {status:0, uuid, date, fmNumber, registrationNumber, data:[...]}
//
// Each backup is kept as <folder>/<uuid>.json. An upload that names the uuid of a backup of the same
// taxpayer and fiscal memory replaces it; any other upload makes a new one. A download takes the newest
// backup of that taxpayer and fiscal memory (and registration number, when given), and only with the same
// credentials it was uploaded with (BackupManager restores with the backup login and the password typed in).
// Errors are {status:1, errorMessage} (the service shows errorMessage).
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services
{
    public class Backup
    {
        private readonly object storeLock = new object();
        private readonly string folder;

        public Backup(string folder)
        {
            this.folder = folder;
            Directory.CreateDirectory(folder);
        }

        public Reply Handle(HttpListenerRequest request, byte[] body)
        {
            string path = request.Url.AbsolutePath.TrimEnd('/');
            if (request.HttpMethod == "POST" && path.EndsWith("/upload", StringComparison.Ordinal))
                return Upload(request, body);
            if (request.HttpMethod == "POST" && path.EndsWith("/download", StringComparison.Ordinal))
                return Download(request, body);
            throw new ServiceException(404, "Неизвестный запрос " + request.HttpMethod + " " + request.Url.AbsolutePath);
        }

        private Reply Upload(HttpListenerRequest request, byte[] body)
        {
            string login = HttpHost.BasicUser(request, out string credential);
            if ("gzip".Equals(request.Headers["Content-Encoding"], StringComparison.OrdinalIgnoreCase))
                body = Gunzip(body);
            JObject json = HttpHost.ParseObject(body);
            string parentTin = Required(json, "parentTin");
            string fmNumber = Required(json, "fmNumber");
            if (!(json["data"] is JArray))
                throw new ServiceException(400, "Нет данных бэкапа (data)");

            lock (storeLock)
            {
                // The uuid the service sent is kept only when it names a backup of this fiscal memory.
                string uuid = (string)json["uuid"];
                JObject previous = uuid != null && Guid.TryParse(uuid, out _) ? Load(Path.Combine(folder, uuid + ".json")) : null;
                if (previous == null || (string)previous["parentTin"] != parentTin || (string)previous["fmNumber"] != fmNumber)
                    uuid = Guid.NewGuid().ToString();

                json["uuid"] = uuid;
                json["login"] = login;
                json["credential"] = Hash(credential);
                json["received"] = DateTime.UtcNow;
                File.WriteAllText(Path.Combine(folder, uuid + ".json"), json.ToString(Formatting.Indented));
                Console.WriteLine($"backup {uuid}: TIN {parentTin}, FM {fmNumber}, {((JArray)json["data"]).Count} top folders");
                return Reply.Json(200, new JObject { ["status"] = 0, ["uuid"] = uuid });
            }
        }

        private Reply Download(HttpListenerRequest request, byte[] body)
        {
            HttpHost.BasicUser(request, out string credential);
            if ("gzip".Equals(request.Headers["Content-Encoding"], StringComparison.OrdinalIgnoreCase))
                body = Gunzip(body);
            JObject json = HttpHost.ParseObject(body);
            string parentTin = Required(json, "parentTin");
            string fmNumber = Required(json, "fmNumber");
            string registrationNumber = (string)json["registrationNumber"];

            JObject found;
            lock (storeLock)
            {
                found = Directory.GetFiles(folder, "*.json")
                    .Select(Load)
                    .Where(b => b != null && (string)b["parentTin"] == parentTin && (string)b["fmNumber"] == fmNumber
                                && (string.IsNullOrEmpty(registrationNumber) || (string)b["registrationNumber"] == registrationNumber))
                    .OrderByDescending(b => (DateTime)b["received"])
                    .FirstOrDefault();
            }
            if (found == null)
                throw new ServiceException(404, "Бэкап не найден");
            if ((string)found["credential"] != Hash(credential))
                throw new ServiceException(403, "Неверный пароль бэкапа");

            var reply = new JObject
            {
                ["status"] = 0,
                ["uuid"] = found["uuid"],
                ["date"] = found["received"],
                ["fmNumber"] = found["fmNumber"],
                ["registrationNumber"] = found["registrationNumber"],
                ["data"] = found["data"]
            };
            byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
            return new Reply { Status = 200, Body = Gzip(bytes), ContentEncoding = "gzip" };
        }

        private static string Required(JObject json, string key)
        {
            string value = (string)json[key];
            if (string.IsNullOrEmpty(value))
                throw new ServiceException(400, "Не указан " + key);
            return value;
        }

        private static JObject Load(string file)
        {
            return File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : null;
        }

        private static string Hash(string credential)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(credential)));
        }

        private static byte[] Gunzip(byte[] data)
        {
            try
            {
                using var input = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
                using var output = new MemoryStream();
                input.CopyTo(output);
                return output.ToArray();
            }
            catch (InvalidDataException e)
            {
                throw new ServiceException(400, "Тело не в формате gzip: " + e.Message);
            }
        }

        private static byte[] Gzip(byte[] data)
        {
            using var output = new MemoryStream();
            using (var gzip = new GZipStream(output, CompressionMode.Compress))
                gzip.Write(data, 0, data.Length);
            return output.ToArray();
        }
    }
}
