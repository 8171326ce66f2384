using System.Diagnostics;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;

namespace Commons.Utils
{
    /// <summary>
    /// Files, processes, HTTP and machine information.
    /// </summary>
    public static partial class Helper
    {
#if NET
        static Helper()
        {
            // Code pages such as 866 and 1251 (printer charsets) need the provider on .NET; the
            // .NET Framework has them built in.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
#endif

        #region Errors and HTTP

        /// <summary>
        /// Unwraps AggregateException, TargetInvocationException, TypeInitializationException,
        /// HttpRequestException and WebException down to the cause. A TaskCanceledException (an
        /// HttpClient timeout) is kept as it is, so callers can still recognise it.
        /// </summary>
        public static Exception WalkError(this Exception exception)
        {
            while (exception != null && exception.InnerException != null &&
                   (exception is AggregateException || exception is TargetInvocationException ||
                    exception is TypeInitializationException || exception is HttpRequestException ||
                    exception is WebException))
            {
                exception = exception.InnerException;
            }
            return exception;
        }

        /// <summary>
        /// With acceptAnyCertificate set, server certificates are not checked (local peers often
        /// use self-signed ones).
        /// </summary>
        public static HttpClient CreateHttpClient(bool acceptAnyCertificate)
        {
            var handler = new HttpClientHandler();
            if (acceptAnyCertificate)
            {
                handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => true;
            }
            return new HttpClient(handler, true);
        }

        #endregion

        #region Files

        private static void EnsureParentFolder(string path)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// Writes UTF-8 text without a BOM; the folder is created if needed.
        /// </summary>
        public static void WriteToFile(string path, string data)
        {
            WriteToFile(path, new UTF8Encoding(false).GetBytes(data));
        }

        public static void WriteToFile(string path, byte[] data)
        {
            EnsureParentFolder(path);
            File.WriteAllBytes(path, data);
        }

        public static void WriteToFileWithCheck(string path, string data)
        {
            WriteToFileWithCheck(path, new UTF8Encoding(false).GetBytes(data));
        }

        /// <summary>
        /// Writes path + "_tmp", reads it back and compares, then replaces path with it. A crash in
        /// between leaves the "_tmp" file, which the queues load as well.
        /// </summary>
        public static void WriteToFileWithCheck(string path, byte[] data)
        {
            string tmp = path + "_tmp";
            WriteToFile(tmp, data);
            byte[] written = File.ReadAllBytes(tmp);
            if (!written.SequenceEqual(data))
            {
                throw new IOException("Файл " + tmp + " записан с ошибкой");
            }
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(tmp, path);
        }

        /// <summary>
        /// The path itself when no such file exists, otherwise the first free "name_N.ext".
        /// </summary>
        public static string GetUniqueFilename(string path)
        {
            if (!File.Exists(path))
                return path;
            string folder = Path.GetDirectoryName(path) ?? string.Empty;
            string name = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);
            for (int i = 1; ; i++)
            {
                string candidate = Path.Combine(folder, name + "_" + i + extension);
                if (!File.Exists(candidate))
                    return candidate;
            }
        }

        /// <summary>
        /// Deletes the files last written before olderThan. A file that cannot be deleted is
        /// skipped.
        /// </summary>
        public static void CleanupOldFiles(string[] paths, DateTime olderThan)
        {
            foreach (string path in paths)
            {
                try
                {
                    if (File.Exists(path) && File.GetLastWriteTime(path) < olderThan)
                        File.Delete(path);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Copies the folder tree. Without overwrite, files that already exist are left alone.
        /// onCopied gets the target path of each copied file.
        /// </summary>
        public static void CopyFolder(string source, string target, bool overwrite, Action<string> onCopied)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                string targetFile = Path.Combine(target, Path.GetFileName(file));
                if (!overwrite && File.Exists(targetFile))
                    continue;
                File.Copy(file, targetFile, overwrite);
                onCopied?.Invoke(targetFile);
            }
            foreach (string folder in Directory.GetDirectories(source))
            {
                CopyFolder(folder, Path.Combine(target, Path.GetFileName(folder)), overwrite, onCopied);
            }
        }

        #endregion

        #region Processes

        /// <summary>
        /// Gives the built-in Users group full control of the folder tree on Windows (icacls); on
        /// other systems makes the tree readable and writable by its owner (chmod). Returns the
        /// tool's output.
        /// </summary>
        public static string CorrectFolderRights(string folder)
        {
            if (!Directory.Exists(folder))
                return "Папка " + folder + " не найдена";
            if (Platform == "windows")
                return ExecuteAndRedirectOutput("icacls", null, true, folder, "/grant", "*S-1-5-32-545:(OI)(CI)F", "/T", "/C", "/Q");
            return ExecuteAndRedirectOutput("chmod", null, true, "-R", "u+rwX", folder);
        }

        /// <summary>
        /// Runs file with the arguments in workDir (null keeps the current folder). A file given
        /// with a path must exist, otherwise only a message is returned; a bare name is looked up
        /// in PATH and a missing one throws. .bat and .cmd files run through cmd.exe. With wait,
        /// returns the standard output and error once the process ends (plus the exit code when
        /// it is not 0); without wait, returns at once without redirecting.
        /// </summary>
        public static string ExecuteAndRedirectOutput(string file, string workDir, bool wait, params string[] args)
        {
            bool hasPath = file.IndexOf(Path.DirectorySeparatorChar) >= 0 || file.IndexOf(Path.AltDirectorySeparatorChar) >= 0;
            if (hasPath && !File.Exists(file))
                return "Файл " + file + " не найден";

            string arguments = string.Join(" ", (args ?? new string[0]).Select(QuoteArgument));
            var startInfo = new ProcessStartInfo
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = wait,
                RedirectStandardError = wait,
            };
            string extension = Path.GetExtension(file).ToLowerInvariant();
            if (Platform == "windows" && (extension == ".bat" || extension == ".cmd"))
            {
                startInfo.FileName = "cmd.exe";
                startInfo.Arguments = "/c \"" + QuoteArgument(file) + (arguments.Length > 0 ? " " + arguments : string.Empty) + "\"";
            }
            else
            {
                startInfo.FileName = file;
                startInfo.Arguments = arguments;
            }
            if (!string.IsNullOrEmpty(workDir))
                startInfo.WorkingDirectory = workDir;

            using (var process = new Process { StartInfo = startInfo })
            {
                if (!wait)
                {
                    process.Start();
                    return "Запущен " + file + " (pid " + process.Id + ")";
                }

                var output = new StringBuilder();
                object outputLock = new object();
                DataReceivedEventHandler collect = (sender, e) =>
                {
                    if (e.Data != null)
                    {
                        lock (outputLock)
                            output.AppendLine(e.Data);
                    }
                };
                process.OutputDataReceived += collect;
                process.ErrorDataReceived += collect;
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();

                lock (outputLock)
                {
                    if (process.ExitCode != 0)
                        output.AppendLine("Код завершения " + process.ExitCode);
                    return output.ToString().TrimEnd();
                }
            }
        }

        private static string QuoteArgument(string argument)
        {
            if (string.IsNullOrEmpty(argument))
                return "\"\"";
            if (argument.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
                return argument;
            return "\"" + argument.Replace("\"", "\\\"") + "\"";
        }

        #endregion

        #region System

        /// <summary>
        /// "windows", "osx" or "linux".
        /// </summary>
        public static string Platform { get; } = DetectPlatform();

        private static string DetectPlatform()
        {
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Win32NT:
                case PlatformID.Win32Windows:
                case PlatformID.Win32S:
                case PlatformID.WinCE:
                    return "windows";
                case PlatformID.MacOSX:
                    return "osx";
                default:
                    // Mono and .NET report macOS as Unix too.
                    return Directory.Exists("/System/Library/CoreServices") ? "osx" : "linux";
            }
        }

        /// <summary>
        /// Version of the running program (the entry assembly).
        /// </summary>
        public static string GetServiceVersion()
        {
            Assembly assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            return assembly.GetName().Version?.ToString() ?? string.Empty;
        }

        public static string GetCPUInfo()
        {
            if (Platform == "windows")
                return QueryWmi("Win32_Processor", "Name");
            string cpuInfo = ReadSystemFile("/proc/cpuinfo");
            foreach (string line in cpuInfo.Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon <= 0)
                    continue;
                string name = line.Substring(0, colon).Trim();
                if (name == "model name" || name == "Hardware" || name == "Model")
                    return line.Substring(colon + 1).Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// SMBIOS UUID; on Linux the DMI product UUID, or the machine id when that is not readable.
        /// </summary>
        public static string GetSystemUUID()
        {
            if (Platform == "windows")
                return QueryWmi("Win32_ComputerSystemProduct", "UUID");
            string uuid = ReadSystemFile("/sys/class/dmi/id/product_uuid");
            return uuid.Length > 0 ? uuid : ReadSystemFile("/etc/machine-id");
        }

        public static string GetDeviceModel()
        {
            if (Platform == "windows")
                return QueryWmi("Win32_ComputerSystem", "Model");
            return ReadSystemFile("/sys/class/dmi/id/product_name");
        }

        public static string GetDeviceVendor()
        {
            if (Platform == "windows")
                return QueryWmi("Win32_ComputerSystem", "Manufacturer");
            return ReadSystemFile("/sys/class/dmi/id/sys_vendor");
        }

        /// <summary>
        /// The first non-empty value of the property, or "" on any failure.
        /// </summary>
        private static string QueryWmi(string className, string property)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + className))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementBaseObject item in results)
                    {
                        using (item)
                        {
                            string value = item[property]?.ToString()?.Trim();
                            if (!string.IsNullOrEmpty(value))
                                return value;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return string.Empty;
        }

        private static string ReadSystemFile(string path)
        {
            try
            {
                return File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        #endregion
    }
}
