using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using Commons.Utils;
using FiscalCore.Core;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Utils.Update
{
    /// <summary>
    /// Service updates and the data migrations that go with them. The update server is the global
    /// preference updateServer (no default: without it there is nothing to ask); for a component
    /// it answers GET &lt;server&gt;/&lt;component&gt;/version.json with {status, component, version,
    /// downloadUrl} of its newest package. A package is a zip whose updater/ExecuteUpdate.exe
    /// copies the package's files into the service's folder. With the global preference
    /// automaticUpdates the service checks on its own and installs a newer package; the
    /// configuration app checks (CheckForUpdates) and uploads a package (UnpackUpdate, then
    /// InstallUpdate).
    /// </summary>
    public class UpdateManager : IDisposable
    {
        private const string COMPONENT = "FiscalService";
        private const string LOG_TAG = "Update";
        private static readonly TimeSpan FIRST_CHECK_DELAY = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan CHECK_INTERVAL = TimeSpan.FromHours(4);

        private readonly IFiscalService fiscalService;
        private Timer timer;

        public UpdateManager(IFiscalService fiscalService)
        {
            this.fiscalService = fiscalService;
        }

        /// <summary>
        /// Starts the automatic checks; automaticUpdates is read at each one, so turning it on
        /// needs no restart.
        /// </summary>
        public void Start()
        {
            timer ??= new Timer(_ => CheckAndInstall(), null, FIRST_CHECK_DELAY, CHECK_INTERVAL);
        }

        private void CheckAndInstall()
        {
            if (!PreferenceStorage.GlobalPreference.GetBool("automaticUpdates", false))
                return;
            try
            {
                var update = CheckForUpdates();
                if (update != null)
                    InstallUpdate(DownloadUpdate(update), false);
            }
            catch (Exception e)
            {
                fiscalService.Logger?.Log(LOG_TAG, e);
            }
        }

        /// <summary>
        /// The newest package of the service when its version is above the running one, null when
        /// the service is up to date. Throws FiscalCoreException with the reason when there is no
        /// server to ask or its answer can't be used.
        /// </summary>
        public UpdateInfoDTO CheckForUpdates()
        {
            var server = PreferenceStorage.GlobalPreference.GetString("updateServer", null);
            if (string.IsNullOrEmpty(server))
                throw new FiscalCoreException(FiscalErrorEnum.InvalidOperation, "Сервер обновлений не задан");

            string text;
            bool isSuccess;
            try
            {
                using (var client = Helper.CreateHttpClient(false))
                using (var response = client.Send(new HttpRequestMessage(HttpMethod.Get, server.TrimEnd('/') + "/" + COMPONENT + "/version.json")))
                {
                    isSuccess = response.IsSuccessStatusCode;
                    text = response.Content.ReadAsStringAsync().Result;
                }
            }
            catch (Exception e)
            {
                throw new FiscalCoreException(FiscalErrorEnum.ServerError, "Сервер обновлений недоступен: " + e.Message);
            }

            UpdateInfoDTO info;
            try
            {
                var json = Helper.parseJson(text);
                if (!isSuccess || Helper.getInt(json, "status") != 0)
                    throw new FiscalCoreException(FiscalErrorEnum.ServerError, Helper.getString(json, "errorMessage"));
                info = new UpdateInfoDTO(Helper.getString(json, "component"), Helper.getString(json, "version"), Helper.getString(json, "downloadUrl"));
            }
            catch (FiscalCoreException)
            {
                throw;
            }
            catch (Exception)
            {
                info = null;
            }
            if (info == null || !info.IsValid() || !Version.TryParse(info.Version, out var version))
                throw new FiscalCoreException(FiscalErrorEnum.ServerError, "Неверный ответ сервера обновлений: " + text);

            return version > Version.Parse(Helper.GetServiceVersion()) ? info : null;
        }

        /// <summary>
        /// Fetches the package and unpacks it; returns the unpacked folder.
        /// </summary>
        public string DownloadUpdate(UpdateInfoDTO update)
        {
            byte[] data;
            try
            {
                using (var client = Helper.CreateHttpClient(false))
                using (var response = client.Send(new HttpRequestMessage(HttpMethod.Get, update.DownloadURL)))
                {
                    response.EnsureSuccessStatusCode();
                    data = response.Content.ReadAsByteArrayAsync().Result;
                }
            }
            catch (Exception e)
            {
                throw new FiscalCoreException(FiscalErrorEnum.ServerError, "Не удалось загрузить обновление " + update.Version + ": " + e.Message);
            }
            return UnpackUpdate(update.Component + "_" + update.Version + ".zip", data);
        }

        /// <summary>
        /// Unpacks a package (a zip with updater/ExecuteUpdate.exe) under update/ in the
        /// service's folder, in a folder named after the file; returns that folder.
        /// </summary>
        public string UnpackUpdate(string fileName, byte[] data)
        {
            var name = Path.GetFileNameWithoutExtension(Path.GetFileName(fileName ?? string.Empty));
            var folder = Path.Combine(Core.FiscalCore.BASE_FOLDER, "update", string.IsNullOrEmpty(name) ? "update" : name);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            try
            {
                using (var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read))
                    zip.ExtractToDirectory(folder, true);
            }
            catch (Exception e) when (e is InvalidDataException || e is IOException)
            {
                throw new FiscalCoreException(FiscalErrorEnum.INVALID_PARAMETER, "Файл обновления не является архивом zip: " + e.Message);
            }
            if (!File.Exists(Path.Combine(folder, "updater", "ExecuteUpdate.exe")))
                throw new FiscalCoreException(FiscalErrorEnum.INVALID_PARAMETER, "В пакете обновления нет updater/ExecuteUpdate.exe");
            return folder;
        }

        /// <summary>
        /// Runs the package's updater on the service's folder while new requests are refused (the
        /// update lock waits for the running ones; isRemoteRequest: the caller is itself one), then
        /// restarts the service. Refused while another update or a restore holds the lock.
        /// </summary>
        public void InstallUpdate(string packageFolder, bool isRemoteRequest)
        {
            var updater = Path.Combine(packageFolder, "updater", "ExecuteUpdate.exe");
            if (!fiscalService.RegisterUpdateBegin(isRemoteRequest, new object()))
                throw new FiscalCoreException(FiscalErrorEnum.InvalidOperation, "Сервис уже обновляется, ожидайте");
            try
            {
                fiscalService.Logger?.Log(LOG_TAG, "Установка обновления из " + packageFolder);
                // The updater is a .NET Framework program, run by Mono off Windows.
                var startInfo = Helper.Platform.Equals("windows") ? new ProcessStartInfo(updater) : new ProcessStartInfo("mono") { ArgumentList = { updater } };
                startInfo.ArgumentList.Add(Core.FiscalCore.BASE_FOLDER);
                startInfo.UseShellExecute = false;
                using (var process = Process.Start(startInfo))
                    process.WaitForExit();
            }
            finally
            {
                fiscalService.RegisterUpdateEnd();
            }

            try
            {
                fiscalService.RestartHard();
            }
            catch (Exception e)
            {
                // Without the restart script the engines at least start again on the new files.
                fiscalService.Logger?.Log(LOG_TAG, e);
                fiscalService.Restart();
            }
        }

        /// <summary>
        /// Brings a core's data to the layout of this version before the core reads it. The
        /// present layout needs only the core's data folder.
        /// </summary>
        public static void PerformDataUpdate(Core.FiscalCore fiscalCore)
        {
            Directory.CreateDirectory(fiscalCore.DataFolder);
        }

        public void Dispose()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}
