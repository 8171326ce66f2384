/*
 * Holds settings as one JSON object in a settings.json file. JObject and JArray values are stored
 * separately as "<key>.json" files in the same folder. Create(id) caches one instance per
 * lower-cased file path, and GlobalPreference lazily opens the file at the settings root. Create()
 * returns an instance with no file: scalar writes stay in memory, and JSON values are buffered
 * until SetId assigns a file, then saved. Every scalar Set rewrites the whole settings file, and
 * every typed getter returns its default value if the lookup throws.
 */
using Commons.Fiscal;
using Commons.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;

namespace FiscalCore.Utils
{
    public class PreferenceStorage
    {
        /// <summary>
        /// prefLock guards the storages cache, Create and TerminateGlobal. settingsLock guards only
        /// the lazy creation of the global instance.
        /// </summary>
        private static readonly object prefLock = new object();
        /// <summary>
        /// Keyed by the lower-cased settings file path, so ids that differ only in letter case map
        /// to one instance.
        /// </summary>
        private static readonly IDictionary<string, PreferenceStorage> storages = new Dictionary<string, PreferenceStorage>();
        private static readonly object settingsLock = new object();

        private static readonly string baseFolder = FiscalCore.Core.FiscalCore.DATA_FOLDER + "/settings/";

        private static PreferenceStorage globalPreference;

        public static PreferenceStorage GlobalPreference
        {
            get
            {
                lock (settingsLock)
                {
                    // Created on first access with an empty id and never placed in the storages
                    // cache.
                    if (globalPreference == null)
                        globalPreference = new PreferenceStorage(baseFolder + "settings.json", string.Empty);
                    return globalPreference;
                }
            }
        }

        /// <summary>
        /// No file or folder is set here, so Save does nothing and JSON values go to extraSettings.
        /// </summary>
        private PreferenceStorage()
        {
            settings = new JObject();
        }

        /// <summary>
        /// JObject/JArray values set while no file is known, replayed to disk by SetId.
        /// </summary>
        private readonly IDictionary<string, JToken> extraSettings = new Dictionary<string, JToken>();
        private readonly JObject settings;
        private string file;
        private string folder;

        /// <summary>
        /// A missing file, a read error or a parse error all leave an empty object. Errors are only
        /// printed, and the next Save overwrites the unreadable file.
        /// </summary>
        private PreferenceStorage(string file, string id)
        {
            Id = id;
            this.file = file;
            folder = Path.GetDirectoryName(file);
            try
            {
                if (File.Exists(file))
                    settings = Helper.parseJson(File.ReadAllText(file));
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            if (settings == null)
                settings = new JObject();
        }

        /// <summary>
        /// Only valid on an instance created without a file; otherwise it throws. The path is built
        /// the same way as in Create(id).
        /// </summary>
        public void SetId(string id)
        {
            if (!string.IsNullOrEmpty(this.file))
                throw new FiscalCoreException(FiscalErrorEnum.ERROR_PARAMETER, "Файл настроек уже указан, невозможно указать " + id);

            Id = id;
            string file = baseFolder + "/" + id + "/settings.json";
            string key = file.ToLower();
            // An existing cache entry for this path is replaced by this instance; if none exists,
            // nothing is added to the cache.
            if (storages.ContainsKey(key))
                storages[key] = this;
            this.file = file;
            folder = Path.GetDirectoryName(file);
            // Writes the settings accumulated in memory to the new file, then flushes the buffered
            // JSON values as side files.
            Save();
            foreach (KeyValuePair<string, JToken> pair in extraSettings)
            {
                // Buffered values that are not arrays are cast to JObject.
                if (pair.Value is JArray array)
                    Set(pair.Key, array);
                else Set(pair.Key, (JObject)pair.Value);
            }
        }

        public string Folder => folder;

        public string Id { get; private set; }

        /// <summary>
        /// True if the key is in the main object or a side file "&lt;key&gt;.json" exists in the
        /// folder.
        /// </summary>
        public bool Contains(string key)
        {
            if (settings.ContainsKey(key))
                return true;
            string file = folder + "/" + key + ".json";
            if (File.Exists(file))
                return true;
            return false;
        }

        /// <summary>
        /// Each typed getter reads from the main object only and returns defaultValue when the
        /// Helper lookup throws for any reason.
        /// </summary>
        public bool GetBool(string key, bool defaultValue = false)
        {
            try
            {
                return Helper.getBool(settings, key);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public int GetInt(string key, int defaultValue = 0)
        {
            try
            {
                return Helper.getInt(settings, key);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public long GetLong(string key, long defaultValue = 0)
        {
            try
            {
                return Helper.getLong(settings, key);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public ulong GetULong(string key, ulong defaultValue)
        {
            try
            {
                return Helper.getULong(settings, key);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public decimal GetDecimal(string key, decimal defaultValue)
        {
            try
            {
                return Helper.getDecimal(settings, key);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public string GetString(string key, string defaultValue = null)
        {
            try
            {
                return Helper.getString(settings, key);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public object GetAny(string key, object defaultValue)
        {
            try
            {
                return Helper.getAny(settings, key);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public DateTime GetDate(string id, DateTime defaultValue)
        {
            try
            {
                return Helper.getDateTime(settings, id);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public TimeSpan GetTime(string id, TimeSpan defaultValue)
        {
            try
            {
                return Helper.getTime(settings, id);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Reads only the side file, not keys in the main object. Returns null if the file is
        /// absent or cannot be read or parsed.
        /// </summary>
        public JObject GetJObject(string key)
        {
            try
            {
                string file = folder + "/" + key + ".json";
                if (File.Exists(file))
                    return Helper.parseJson(File.ReadAllText(file));
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            return null;
        }

        public JArray GetJArray(string key)
        {
            try
            {
                string file = folder + "/" + key + ".json";
                if (File.Exists(file))
                    return Helper.parseJsonArray(File.ReadAllText(file));
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            return null;
        }

        /// <summary>
        /// Only RPC.JSONDataStructure values are stored, through their Source. Any other structure
        /// is ignored without error.
        /// </summary>
        public void Set(string key, BaseDataStructure value)
        {
            if (value is RPC.JSONDataStructure str)
                Set(key, str.Source);
        }

        /// <summary>
        /// The in-memory value is updated even if Save then fails. The return value reports only
        /// whether the write succeeded.
        /// </summary>
        public bool Set(string key, bool value)
        {
            settings[key] = value;
            return Save();
        }

        public bool Set(string key, int value)
        {
            settings[key] = value;
            return Save();
        }

        public bool Set(string key, uint value)
        {
            settings[key] = value;
            return Save();
        }

        public bool Set(string key, long value)
        {
            settings[key] = value;
            return Save();
        }

        public bool Set(string key, ulong value)
        {
            settings[key] = value;
            return Save();
        }

        public bool Set(string key, decimal value)
        {
            settings[key] = value;
            return Save();
        }

        public bool Set(string key, string value)
        {
            settings[key] = value;
            return Save();
        }

        /// <summary>
        /// Dates and times are stored as strings produced by Helper, which GetDate and GetTime read
        /// back.
        /// </summary>
        public bool Set(string key, DateTime value)
        {
            settings[key] = Helper.dateToString(value);
            return Save();
        }

        public bool Set(string key, TimeSpan value)
        {
            settings[key] = Helper.timeToString(value);
            return Save();
        }

        /// <summary>
        /// Removes the key from the main object and saves. Otherwise it deletes the side file,
        /// returning true even when neither existed.
        /// </summary>
        public bool Remove(string key)
        {
            if (settings.ContainsKey(key))
            {
                settings.Remove(key);
                return Save();
            }
            else
            {
                try
                {
                    string file = folder + "/" + key + ".json";
                    if (File.Exists(file))
                        File.Delete(file);
                    return true;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    return false;
                }
            }
        }


        /// <summary>
        /// With no file yet, the value is buffered in extraSettings and nothing is written.
        /// </summary>
        public bool Set(string key, JObject value)
        {
            try
            {
                if (string.IsNullOrEmpty(file))
                {
                    extraSettings[key] = value;
                    return true;
                }
                CheckDirectory();
                Helper.WriteToFile(folder + "/" + key + ".json", value.ToString());
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return false;
            }
        }

        public bool Set(string key, JArray value)
        {
            try
            {
                if (string.IsNullOrEmpty(file))
                {
                    extraSettings[key] = value;
                    return true;
                }
                CheckDirectory();
                Helper.WriteToFile(folder + "/" + key + ".json", value.ToString());
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return false;
            }
        }

        /// <summary>
        /// Returns true without writing when no file is set, so in-memory instances report success.
        /// </summary>
        private bool Save()
        {
            try
            {
                if (string.IsNullOrEmpty(file)) return true;
                CheckDirectory();
                Helper.WriteToFile(file, settings.ToString());
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return false;
            }
        }

        private void CheckDirectory()
        {
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
        }


        /// <summary>
        /// Returns the cached instance for the id's path if there is one; otherwise it loads the
        /// file and caches the new instance.
        /// </summary>
        public static PreferenceStorage Create(string id)
        {
            lock (prefLock)
            {
                string file = baseFolder + "/" + id + "/settings.json";
                string key = file.ToLower();
                if (storages.ContainsKey(key))
                    return storages[key];
                PreferenceStorage storage = new PreferenceStorage(file, id);
                storages[key] = storage;
                return storage;
            }
        }

        /// <summary>
        /// Each call returns a new in-memory instance that is not added to the cache.
        /// </summary>
        public static PreferenceStorage Create()
        {
            lock (prefLock)
            {
                return new PreferenceStorage();
            }
        }

        /// <summary>
        /// Drops every cached instance and the global one, so later Create and GlobalPreference
        /// calls reload from disk. References already handed out keep working.
        /// </summary>
        public static void TerminateGlobal()
        {
            lock (prefLock)
            {
                storages.Clear();
                globalPreference = null;
            }
        }
    }
}
