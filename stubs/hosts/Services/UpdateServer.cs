// Part of the Services stand-in (see Program.cs). Stands in for the update server of the service's
// updates (005_FiscalCore/src/Utils/Update: UpdateManager, UpdateInfoDTO(component, version, downloadUrl));
// the first commit names no update URL, so the service asks the one in the global preference "updateServer".
//
// Serves the packages of a folder laid out as <folder>/<component>/<version>.zip (a package is the zip that
// the updater 002 ExecuteUpdate unpacks and copies; versions are dotted numbers, compared part by part):
//
//   GET /<component>/version.json  -> {status:0, component, version, downloadUrl} of the highest version
//                                     (404 {status:1, errorMessage} when the component has no package)
//   GET /<component>/<version>.zip -> the package (application/zip)
using System.Net;
using Newtonsoft.Json.Linq;

namespace Services
{
    public class UpdateServer
    {
        private readonly string folder;

        public UpdateServer(string folder)
        {
            this.folder = folder;
        }

        public Reply Handle(HttpListenerRequest request, byte[] body)
        {
            if (request.HttpMethod != "GET")
                throw new ServiceException(405, "Только GET");
            string[] segments = request.Url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            if (segments.Length != 2 || segments.Any(s => s == "." || s == ".." || s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
                throw new ServiceException(404, "Неизвестный запрос " + request.Url.AbsolutePath);
            string component = segments[0];
            string componentFolder = Path.Combine(folder, component);

            if (segments[1] == "version.json")
            {
                string version = Directory.Exists(componentFolder)
                    ? Directory.GetFiles(componentFolder, "*.zip").Select(Path.GetFileNameWithoutExtension)
                        .OrderByDescending(v => v, Comparer<string>.Create(CompareVersions)).FirstOrDefault()
                    : null;
                if (version == null)
                    throw new ServiceException(404, "Нет обновлений для " + component);
                return Reply.Json(200, new JObject
                {
                    ["status"] = 0,
                    ["component"] = component,
                    ["version"] = version,
                    ["downloadUrl"] = $"http://{request.Url.Authority}/{Uri.EscapeDataString(component)}/{Uri.EscapeDataString(version)}.zip"
                });
            }

            string file = Path.Combine(componentFolder, segments[1]);
            if (!segments[1].EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || !File.Exists(file))
                throw new ServiceException(404, "Нет пакета " + component + "/" + segments[1]);
            return new Reply { Status = 200, Body = File.ReadAllBytes(file), ContentType = "application/zip" };
        }

        /// <summary>Dotted versions part by part as numbers; a missing or non-numeric part counts as 0.</summary>
        private static int CompareVersions(string a, string b)
        {
            string[] pa = a.Split('.'), pb = b.Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                long.TryParse(i < pa.Length ? pa[i] : "0", out long x);
                long.TryParse(i < pb.Length ? pb[i] : "0", out long y);
                if (x != y)
                    return x.CompareTo(y);
            }
            return 0;
        }
    }
}
