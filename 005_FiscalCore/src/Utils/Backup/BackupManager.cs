/*
 * Uploads a snapshot of selected files from the core's data folder to a backup server, and writes
 * such a snapshot back onto disk. CreateBackup walks the folder through WalkFolder into a nested
 * JSON tree of folder and file entries, with file bytes in Base64. It gzips the tree, posts it
 * with Basic authentication and stores the returned uuid, so the next upload sends it along.
 * RestoreBackup copies the current data folder aside, downloads the tree and replays it through
 * WalkArray, which checks target paths with EnsureInsideBackupPath before writing. An isBackingUp
 * flag guarded by backupLock keeps two backups from running at once, and an optional
 * AutoResetEvent lets a caller wait for file collection without waiting for the upload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Commons.Utils;
using FiscalCore.Core;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Utils.Backup
{
    public class BackupManager
    {
        /// <summary>
        /// Default server base URL, used when the backupServer preference is unset; "upload/" and
        /// "download/" are appended to it.
        /// </summary>
        private const string BACKUP_SERVER = "https://backup.example/backup/";
        /// <summary>
        /// Fixed user name, paired with a password to build the Basic Authorization header for both
        /// upload and download.
        /// </summary>
        private const string BACKUP_USERNAME = "backup@backup.example";
        /// <summary>
        /// Read from global preferences on every access, so a changed password takes effect on the
        /// next upload. RestoreBackup does not use it; it takes its password as an argument.
        /// </summary>
        private static string BackupPassword => PreferenceStorage.GlobalPreference.GetString("backupPassword", null);
        private static string BackupServer => PreferenceStorage.GlobalPreference.GetString("backupServer", BACKUP_SERVER);

        /// <summary>
        /// Folder names, compared in lower case, whose own files are not uploaded. Their subfolders
        /// are still walked and emitted as folder entries, because WalkFolder recurses before this
        /// check.
        /// </summary>
        private readonly HashSet<string> ignoredFolders = new HashSet<string>
        {
            "receiptqueue",
            "internalreceiptqueue",
            "webcache",
            "payments",
            "transactions",
            "reports",
            "external_payments"
        };

        /// <summary>
        /// File names, compared in lower case, that are skipped both when files are collected for
        /// upload and when files are written during restore.
        /// </summary>
        private readonly HashSet<string> ignoredFiles = new HashSet<string>
        {
            "queue.fm",
            "db.sqlite",
            "shift.state"
        };


        /// <summary>
        /// Regular expressions matched against a folder's path relative to the data folder; a
        /// folder's files are uploaded only when one of them matches. They use a backslash as the
        /// separator: for example, 'settings\X' matches the first pattern and 'A\42' matches the
        /// second.
        /// </summary>
        private readonly HashSet<string> includeFolders = new HashSet<string>
        {
            @"^settings",
            @"^[^\\]+\\[0-9]+",
            @"^[^\\]+\\storage"
        };

        private readonly string backupPath;
        private readonly ILogger logger;
        private readonly object backupLock = new object();
        /// <summary>
        /// Set once from the allowTestBackups key of the backupSection configuration. It stays
        /// false when the key is missing or is not a boolean, because TryParse then yields false.
        /// </summary>
        private bool allowTestBackups;
        /// <summary>
        /// True while CreateBackup is collecting or uploading. It is checked and set under
        /// backupLock, and cleared in CreateBackup's finally block.
        /// </summary>
        private bool isBackingUp;

        public BackupManager(IFiscalService fiscalService)
        {
            logger = fiscalService.Logger;
            backupPath = FiscalCore.Core.FiscalCore.DATA_FOLDER;
            bool.TryParse(fiscalService.Config.GetSection("backupSection")?.GetChildren()?.FirstOrDefault(t => t.Key == "allowTestBackups")?.Value, out allowTestBackups);
        }

        /// <summary>
        /// Runs CreateBackup on a thread-pool task, with errors logged rather than thrown. The
        /// caller is blocked only until the files have been collected or the backup was rejected,
        /// not until the upload finishes.
        /// </summary>
        public void CreateBackupBackground(BaseFiscalModuleWrapper fiscalModule)
        {
            // Automatic backups count as enabled when the preference has never been set.
            if (!PreferenceStorage.GlobalPreference.GetBool("useAutomaticBackups", true))
                return;

            using (var dataFinishedEvent = new AutoResetEvent(false))
            {
                Task.Run(() =>
                {
                    try
                    {
                        CreateBackup(fiscalModule, false, out _, dataFinishedEvent);
                    }
                    catch (Exception t)
                    {
                        logger.Log("BACKUP", t);
                        // The event is also signalled here, so a failure before CreateBackup's own
                        // signals cannot leave the caller waiting forever.
                        dataFinishedEvent.Set();
                    }
                });

                // The event is disposed when this using block ends, while the task may still call
                // Set. CreateBackup's later Set calls sit in empty catches, so a Set on the
                // disposed event is swallowed.
                dataFinishedEvent.WaitOne();
            }
        }

        /// <summary>
        /// Returns true once the server has accepted the upload, with uuid holding the id it
        /// returned. With throwError false, rejections and upload failures are logged and return
        /// false; with throwError true, they surface as FiscalCoreException. dataFinishedEvent is
        /// signalled once the file snapshot is taken or the call is rejected.
        /// </summary>
        public bool CreateBackup(BaseFiscalModuleWrapper fiscalModule, bool throwError, out string uuid, AutoResetEvent dataFinishedEvent = null)
        {
            logger.Log("BACKUP", "Creating backup for " + fiscalModule.FiscalMemoryNumber);

            var lLastAnswer = string.Empty;
            uuid = null;

            // The upload payload reads RegistrationData fields, so modules without registration
            // data, and blank modules, are rejected before any file is read.
            if (fiscalModule.RegistrationData == null || fiscalModule is IBlankFiscalModuleWrapper)
            {
                try { dataFinishedEvent?.Set(); } catch { }

                if (throwError)
                    throw new FiscalCoreException(FiscalErrorEnum.ServerError, "Бэкап возможен только для зарегистрированных ККМ");

                return false;
            }

            if (fiscalModule.IsTestNetwork && !allowTestBackups)
            {
                try { dataFinishedEvent?.Set(); } catch { }

                if (throwError)
                    throw new FiscalCoreException(FiscalErrorEnum.ServerError, "Бэкап невозможен для ядер в тестовом режиме");

                return false;
            }

            // Checking and setting the flag under the lock lets only one caller proceed. A second
            // concurrent call is rejected, not queued.
            lock (backupLock)
            {
                if (isBackingUp)
                {
                    dataFinishedEvent?.Set();

                    if (throwError)
                        throw new FiscalCoreException(FiscalErrorEnum.ServerError, "Бэкап уже производится, отмена повторной операции");

                    return false;
                }

                isBackingUp = true;
            }

            try
            {
                var preferences = PreferenceStorage.GlobalPreference;
                var bigData = new JArray();

                var folder = new DirectoryInfo(backupPath);
                // Step 0 starts at the data-folder root; WalkFolder narrows which subfolders it
                // enters at each depth.
                WalkFolder(fiscalModule, folder, bigData, 0);

                // Releases the waiting caller as soon as the snapshot is held in memory, before
                // any network work starts.
                try { dataFinishedEvent?.Set(); } catch { }

                if (bigData.Count == 0)
                {
                    logger.Log("BACKUP_MANAGER", "Skipping backup, no files");
                    return false;
                }

                // The uuid returned by the previous successful upload is sent with this one; it is
                // null before the first backup.
                var lastUuid = preferences.GetString("backupUuid", null);

                using (var request = new HttpRequestMessage(HttpMethod.Post, BackupServer + "upload/"))
                {
                    var jObj = new JObject
                    {
                        ["type"] = Helper.Platform,
                        ["parentLogin"] = fiscalModule.RegistrationData.Username,
                        ["parentName"] = fiscalModule.RegistrationData.CompanyName,
                        ["parentTin"] = fiscalModule.RegistrationData.UserTIN,
                        ["fmNumber"] = fiscalModule.FiscalMemoryNumber,
                        ["registrationNumber"] = fiscalModule.RegistrationData.RegistrationNumber,
                        ["uuid"] = lastUuid,
                        ["core"] = fiscalModule.Mode,
                        ["data"] = bigData
                    };

                    var lNeedRaw = BACKUP_USERNAME + ":" + BackupPassword;
                    var lBase64 = Convert.ToBase64String(Encoding.ASCII.GetBytes(lNeedRaw));
                    request.Headers.Add("Authorization", "Basic " + lBase64);
                    // The body is the compact JSON, compressed by Helper.Compress and labelled
                    // with a gzip Content-Encoding header.
                    request.Content = new ByteArrayContent(Helper.Compress(Encoding.UTF8.GetBytes(jObj.ToString(Formatting.None))));
                    request.Content.Headers.Add("Content-Encoding", "gzip");

                    using (var client = Helper.CreateHttpClient(false))
                    using (var response = client.Send(request))
                    {
                        // The raw answer is kept, so a later failure can report the server's text
                        // instead of the exception message.
                        lLastAnswer = response.Content.ReadAsStringAsync().Result;

                        JObject lJson = null;

                        // A parseable answer with a non-zero status becomes a FiscalCoreException
                        // that carries the server's errorMessage. Any other parse failure is
                        // swallowed, and the HTTP status check below then decides.
                        try
                        {
                            lJson = Helper.parseJson(lLastAnswer);

                            if (Helper.getInt(lJson, "status") != 0)
                                throw new FiscalCoreException(FiscalErrorEnum.ServerError, Helper.getString(lJson, "errorMessage"));
                        }
                        catch (FiscalCoreException)
                        {
                            throw;
                        }
                        catch { }

                        response.EnsureSuccessStatusCode();

                        // The new uuid, and the core's current time as the last backup date, are
                        // stored only after both the status field and the HTTP status have passed.
                        uuid = Helper.getString(lJson, "uuid");
                        preferences.Set("backupUuid", uuid);
                        preferences.Set("lastBackupDate", fiscalModule.FiscalCore.Now);
                        logger.Log("BACKUP", "Created, UUID " + uuid);
                    }
                }

                return true;
            }
            catch (FiscalCoreException t)
            {
                // With throwError true, server-reported and rejection errors propagate unchanged,
                // keeping their own message.
                if (throwError)
                    throw;

                logger.Log("BACKUP_MANAGER", t);
            }
            catch (Exception t)
            {
                // Other failures, such as network errors or a non-success HTTP status, are turned
                // into FiscalCoreException. When the server did answer, its text replaces the
                // exception message.
                if (string.IsNullOrEmpty(lLastAnswer))
                {
                    if (throwError)
                        throw new FiscalCoreException(FiscalErrorEnum.ServerError, t.Message);

                    logger.Log("BACKUP_MANAGER", t);
                }
                else
                {
                    if (throwError)
                        throw new FiscalCoreException(FiscalErrorEnum.ServerError, lLastAnswer);

                    logger.LogError("BACKUP_MANAGER", lLastAnswer);
                }
            }
            finally
            {
                // Runs on every exit path, including the early return for an empty snapshot, so
                // both the caller's wait and the isBackingUp flag are released.
                try { dataFinishedEvent?.Set(); } catch { }

                isBackingUp = false;
            }

            return false;
        }

        /// <summary>
        /// Builds the JSON tree recursively: each folder entry holds a data array of its children,
        /// and each file entry holds Base64 content and the UTC last-write time. The step argument
        /// limits which subfolders are entered. At 0 only 'settings' and the folder named by the
        /// module's Mode are entered. At 1 only the two FiscalCorePreferences_ folders for that
        /// mode are entered: the shared one and the one for this fiscal-memory number. From 2 on,
        /// every subfolder is entered.
        /// </summary>
        private void WalkFolder(BaseFiscalModuleWrapper fiscalModule, DirectoryInfo folder, JArray data, int step)
        {
            // This takes the path relative to the data folder and strips leading separators,
            // assuming FullName begins with backupPath. For example, root '...\data' and folder
            // '...\data\settings\X' give 'settings\X'. The result is what includeFolders is
            // matched against.
            var subName = folder.FullName.Substring(backupPath.Length).TrimStart(new[] { '\\', '/' });

            switch (step)
            {
                case 0:

                    foreach (var sf in new[] { "settings", fiscalModule.Mode })
                    {
                        var fullName = Path.Combine(folder.FullName, sf);

                        if (Directory.Exists(fullName))
                        {
                            var localArray = new JArray();
                            var targetFolder = new DirectoryInfo(fullName);
                            WalkFolder(fiscalModule, targetFolder, localArray, 1);
                            data.Add(new JObject { ["name"] = targetFolder.Name, ["type"] = "folder", ["data"] = localArray });
                        }
                    }

                    break;

                case 1:

                    foreach (var sf in new[] { "FiscalCorePreferences_" + fiscalModule.Mode, "FiscalCorePreferences_" + fiscalModule.Mode + "_" + fiscalModule.FiscalMemoryNumber })
                    {
                        var fullName = Path.Combine(folder.FullName, sf);

                        if (Directory.Exists(fullName))
                        {
                            var localArray = new JArray();
                            var targetFolder = new DirectoryInfo(fullName);
                            WalkFolder(fiscalModule, targetFolder, localArray, 2);
                            data.Add(new JObject { ["name"] = targetFolder.Name, ["type"] = "folder", ["data"] = localArray });
                        }
                    }

                    break;

                default:
                    // Below the first two levels the walk is unrestricted; step 3 is passed down
                    // and behaves like step 2.
                    foreach (var subFol in folder.GetDirectories())
                    {
                        var localArray = new JArray();
                        WalkFolder(fiscalModule, subFol, localArray, 3);
                        data.Add(new JObject { ["name"] = subFol.Name, ["type"] = "folder", ["data"] = localArray });
                    }
                    break;
            }

            // Files are added after the subfolder entries, and only for a folder whose relative
            // path matches an include pattern and whose own name is not ignored. At the root the
            // relative path is empty, and none of the patterns match an empty path.
            if (includeFolders.Any(r => Regex.IsMatch(subName, r)))
            {
                if (!ignoredFolders.Contains(folder.Name.ToLower()))
                {
                    foreach (var fileName in folder.GetFiles())
                    {
                        if (!ignoredFiles.Contains(fileName.Name.ToLower()))
                        {
                            byte[] bytesToRead;

                            // The file is opened read-only with FileShare.Read. If another handle
                            // already has the file open for writing, the open throws, and the
                            // exception ends the whole backup in CreateBackup's catch.
                            using (var fileStream = new FileStream(fileName.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                bytesToRead = new byte[fileStream.Length];
                                fileStream.Read(bytesToRead);
                            }

                            data.Add(new JObject
                            {
                                ["name"] = fileName.Name,
                                ["type"] = "file",
                                ["data"] = Helper.bytesToBase64(bytesToRead),
                                ["date"] = Helper.dateToString(File.GetLastWriteTimeUtc(fileName.FullName)),
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites files in the data folder with the server's copy; files absent from the backup
        /// are left in place. The finally block ends the update registration when this call began it.
        /// </summary>
        public void RestoreBackup(FiscalCore.Core.FiscalCore fiscalCore, string password, string parentTin, string fmNumber, string regNumber)
        {
            // Holds the server's raw answer so the catch block can log it in place of the
            // exception.
            var lLastAnswer = string.Empty;
            var registered = false;

            try
            {
                // Passing this registers the restore with the fiscal service; a false result means
                // another update or restore is in progress. In that case registered stays false,
                // so the finally block does not end the other registration.
                if (!fiscalCore.FiscalService.RegisterUpdateBegin(true, this))
                    throw new FiscalCoreException(FiscalErrorEnum.ServerError, "Ядро занято обновлением или восстановлением, ожидайте");

                registered = true;

                // The current data folder is first copied to a timestamped '_data_' sibling
                // folder, so the pre-restore state remains on disk. Nothing is copied when the
                // data folder does not exist yet.
                var copyPath = Path.Combine(backupPath, "..", $"_data_{DateTime.Now:yyyyMMddHHmmss}");

                if (Directory.Exists(backupPath))
                    Helper.CopyFolder(backupPath, copyPath, true, null);

                // Uses the password supplied by the caller, not the stored backupPassword
                // preference.
                var lNeedRaw = BACKUP_USERNAME + ":" + password;
                var lBase64 = Convert.ToBase64String(Encoding.ASCII.GetBytes(lNeedRaw));

                using (var request = new HttpRequestMessage(HttpMethod.Post, BackupServer + "download/"))
                {
                    var jObj = new JObject
                    {
                        ["parentTin"] = parentTin,
                        ["fmNumber"] = fmNumber,
                        ["registrationNumber"] = regNumber
                    };

                    request.Headers.Add("Authorization", "Basic " + lBase64);
                    request.Content = new StringContent(jObj.ToString(Formatting.None), Encoding.UTF8, "application/json");

                    using (var client = Helper.CreateHttpClient(false))
                    using (var response = client.Send(request))
                    {
                        // Only the first Content-Encoding value is checked. A gzip body is
                        // decompressed through Helper.Decompress before it is decoded as UTF-8.
                        if ("gzip".Equals(response.Content.Headers.ContentEncoding.FirstOrDefault(), StringComparison.InvariantCultureIgnoreCase))
                        {
                            lLastAnswer = Encoding.UTF8.GetString(Helper.Decompress(response.Content.ReadAsByteArrayAsync().Result));
                        }
                        else
                        {
                            lLastAnswer = response.Content.ReadAsStringAsync().Result;
                        }

                        JObject lJson = null;

                        try
                        {
                            lJson = Helper.parseJson(lLastAnswer);

                            if (Helper.getInt(lJson, "status") != 0)
                                throw new FiscalCoreException(FiscalErrorEnum.ServerError, Helper.getString(lJson, "errorMessage"));
                        }
                        catch (FiscalCoreException)
                        {
                            throw;
                        }
                        catch { }

                        // Reached only when the status field was zero or the answer was not
                        // parseable JSON; a non-success HTTP status then throws here.
                        response.EnsureSuccessStatusCode();

                        var rawArr = Helper.getArray(lJson, "data");

                        // Level 0 marks the data-folder root for WalkArray's top-level name rule.
                        WalkArray(backupPath, rawArr, 0);
                    }
                }
            }
            catch (Exception t)
            {
                // Every failure, including the busy rejection above, ends as a FiscalCoreException
                // carrying the original message. The server's text is logged when an answer was
                // received.
                if (string.IsNullOrEmpty(lLastAnswer))
                {
                    logger?.Log("BACKUP_MANAGER", t);
                }
                else
                {
                    logger?.LogError("BACKUP_MANAGER", lLastAnswer);
                }

                throw new FiscalCoreException(FiscalErrorEnum.ServerError, t.Message);
            }
            finally
            {
                if (registered)
                    fiscalCore.FiscalService.RegisterUpdateEnd();
            }
        }

        /// <summary>
        /// Replays the downloaded tree onto disk, creating folders as needed and overwriting
        /// existing files. Entries whose type is neither folder nor file are ignored.
        /// </summary>
        private void WalkArray(string path, JArray data, int level)
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            foreach (var jobj in data.OfType<JObject>())
            {
                switch (Helper.getString(jobj, "type").ToLower())
                {
                    case "folder":
                        var folName = Helper.getString(jobj, "name");
                        var subPath = Path.Combine(path, folName);

                        // At the top level, a folder entry with the same name as the target folder
                        // (case-insensitive) is written into the target instead of being nested.
                        // For example, a path ending in '\data' with an entry 'Data' writes into
                        // that folder, not into '\data\Data'.
                        if (level == 0)
                        {
                            if (path.TrimEnd('/', '\\').EndsWith(folName, StringComparison.InvariantCultureIgnoreCase))
                                subPath = path;
                        }

                        // ReferenceEquals is true only when subPath was replaced by path just
                        // above, and path is the root, so it needs no check. Every other combined
                        // path must resolve inside the data folder, which rejects names such as
                        // '..'.
                        if (!ReferenceEquals(subPath, path))
                            EnsureInsideBackupPath(subPath, folName);

                        WalkArray(subPath, Helper.getArray(jobj, "data"), 1);
                        break;

                    case "file":
                        var name = Helper.getString(jobj, "name");

                        // Files with ignored names are not restored, so local files with those
                        // names keep their current contents.
                        if (!ignoredFiles.Contains(name.ToLower()))
                        {
                            var filePath = Path.Combine(path, name);
                            EnsureInsideBackupPath(filePath, name);
                            Helper.WriteToFile(filePath, Helper.base64ToBytes(Helper.getString(jobj, "data")));
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Throws when target, once resolved to an absolute path, lies outside the data folder. The
        /// root gets a trailing separator so that a sibling sharing its prefix fails. For example,
        /// root 'C:\d\data\' rejects both 'C:\d\data2\f' and 'C:\d\data\..\x', which resolves to
        /// 'C:\d\x'.
        /// </summary>
        private void EnsureInsideBackupPath(string target, string name)
        {
            // An empty data-folder setting is treated as the current directory.
            var root = Path.GetFullPath(string.IsNullOrEmpty(backupPath) ? "." : backupPath);

            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;

            var fullTarget = Path.GetFullPath(target);

            if (!fullTarget.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new FiscalCoreException(FiscalErrorEnum.ServerError, "Недопустимое имя в данных бэкапа: " + name);
        }
    }
}
