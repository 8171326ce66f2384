/*
 * Starts, for one xUnit collection, a helper dotnet process and then the fiscal service as a
 * second one, both under a fresh temp folder, writing the service's settings.json before the
 * launch so it gets the helper's backup and update addresses. Tests reach the service through
 * Call, which posts JSON to the fiscal RPC and insists on HTTP 200, while Ok and Refused also
 * check the reply's status field. Readiness means getCoreInfo answers with status 0 and the log
 * holds the start message, and Restarting reuses that by counting start messages before and after
 * a command. Dispose kills both process trees and removes the temp folder, and the constructor
 * calls it itself on any failure.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ConfigTests
{
    /// <summary>
    /// Binds ConfigService to the "config" collection, so every test class in it shares one running
    /// service and xUnit disposes it once after them all.
    /// </summary>
    [CollectionDefinition("config")]
    public class ConfigCollection : ICollectionFixture<ConfigService>
    {
    }

    /// <summary>
    /// The built fiscal service as a process, run from a copy of its build output in a temp folder
    /// (its base folder: data/, log/, receipts/ are made there) with the Blank engine on 4449, and the
    /// Services stand-in as the backup server (global "backupServer"), the update server
    /// ("updateServer") and an SNTP server on port 123 whose clock runs two hours ahead. Each test
    /// registers a Blank module of its own.
    /// </summary>
    public sealed class ConfigService : IDisposable
    {
        /// <summary>
        /// Passed to the helper in seconds as --ntp-offset: 2 × 3600 = 7200.
        /// </summary>
        public const int NtpOffsetHours = 2;
        /// <summary>
        /// Looked for in the service's log file by the constructor's wait and by Restarting; a
        /// restart is recognised only when one more copy of this line appears.
        /// </summary>
        private const string Started = "Фискальный сервис запущен";

        /// <summary>
        /// Shared by every fixture instance; the 60-second timeout bounds each RPC, including the
        /// polls inside Ready.
        /// </summary>
        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        /// <summary>
        /// A unique folder per fixture instance, deleted by Dispose.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "config-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Filled from the service's stdout and stderr on reader threads, so every access locks on
        /// it.
        /// </summary>
        private readonly StringBuilder output = new StringBuilder();
        private Process service;
        private Process services;

        public ConfigService()
        {
            // The order matters: the helper's ports must answer and settings.json must exist
            // before the service is launched.
            try
            {
                BackupPort = FreePort();
                // Only needed here, to write updateServer; BackupPort is kept as a property for
                // the tests.
                int updatesPort = FreePort();
                // Packages are laid out under Updates/FiscalService, and the folder exists before
                // the helper is pointed at it with --updates-folder.
                Directory.CreateDirectory(Path.Combine(Updates, "FiscalService"));
                // Started with no working directory and no sink, so its output is read and
                // dropped.
                services = Start("dotnet", null, null, Path.Combine(Root, "stubs", "hosts", "Services", "bin", "Debug", "net10.0", "Services.dll"),
                    "--data", Path.Combine(temp, "services"), "--backup", BackupPort.ToString(), "--ntp", "123", "--ntp-offset", (NtpOffsetHours * 3600).ToString(),
                    "--updates", updatesPort.ToString(), "--updates-folder", Updates);
                // WaitUntil throws a TimeoutException if a port does not listen within 60 seconds,
                // and the catch below then stops whatever was started.
                WaitListening(BackupPort);
                WaitListening(updatesPort);

                // The service runs from its own copy in Base, so files it makes next to itself
                // stay inside temp.
                CopyFolder(Path.Combine(Root, "006_FiscalCore", "bin", "Debug", "net10.0"), Base);
                // Without the hard restart's script an installed update restarts the engines in place,
                // so the process the fixture holds stays the service.
                File.Delete(Path.Combine(Base, "restart.sh"));
                Directory.CreateDirectory(Path.Combine(Base, "data", "settings"));
                File.WriteAllText(Path.Combine(Base, "data", "settings", "settings.json"), new JObject
                {
                    ["enableBlankCore"] = true,
                    ["backupServer"] = $"http://127.0.0.1:{BackupPort}/backup/",
                    ["updateServer"] = $"http://127.0.0.1:{updatesPort}",
                }.ToString());

                // Base is the working directory, and console output goes into the output buffer
                // that Output reads.
                service = Start("dotnet", Base, output, Path.Combine(Base, "FiscalService.dll"));
                // The engines listen before the start is logged as done.
                WaitUntil(() => Ready() && Log.Contains(Started), "the service on 4449");
            }
            catch
            {
                // A fixture whose constructor throws is never disposed, so the processes already
                // started are stopped here before rethrowing.
                Dispose();
                throw;
            }
        }

        public string Base => Path.Combine(temp, "service");
        /// <summary>The update server's packages: &lt;component&gt;/&lt;version&gt;.zip.</summary>
        public string Updates => Path.Combine(temp, "updates");
        public int BackupPort { get; }

        /// <summary>What the service wrote to its console (the receipt queues report their settings there).</summary>
        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public string Log
        {
            get
            {
                // FileShare.ReadWrite lets the file be read while the running service keeps
                // writing it; a missing file throws, so the constructor's wait reads it only after
                // Ready has succeeded.
                using var stream = new FileStream(Path.Combine(Base, "log", "FiscalService.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        /// <summary>
        /// The port parameter lets a test reach an engine other than 4449; any status but 200 fails
        /// the test through Assert.Equal.
        /// </summary>
        public JObject Call(string command, JObject body = null, int port = 4449)
        {
            using var content = new StringContent((body ?? new JObject()).ToString(Formatting.None), Encoding.UTF8, "application/json");
            using var response = http.PostAsync($"http://127.0.0.1:{port}/fiscal/{command}", content).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        public JObject Ok(string command, JObject body = null)
        {
            var reply = Call(command, body);
            // The assert message carries the whole reply, so a failing test shows the service's
            // error.
            Assert.True((int)reply["status"] == 0, command + ": " + reply);
            return reply;
        }

        /// <summary>The refusal's message; the call must fail.</summary>
        public string Refused(string command, JObject body = null)
        {
            var reply = Call(command, body);
            Assert.True((int)reply["status"] != 0, command + " was not refused: " + reply);
            // Null when the reply has no errorMessage field.
            return (string)reply["errorMessage"];
        }

        /// <summary>Registers a new Blank module (commons/register without a context) and returns its FM number.</summary>
        public string Register()
        {
            // The new FM number is found by difference between the lists before and after; Single
            // throws if registration added none or more than one.
            var before = Modules();
            Ok("commons/register", new JObject
            {
                ["username"] = "tester", ["password"] = "secret", ["serialNumber"] = "SN-CFG",
                ["place"] = "Касса", ["taxSystems"] = new JArray(0), ["calcTypes"] = new JArray(1, 2, 7),
                ["vatFlag"] = false, ["companyName"] = "ОсОО Тест", ["tin"] = "01234567890123",
                ["businessType"] = 1, ["serviceType"] = 1, ["taxDepartment"] = 1,
                ["streetNumber"] = "1", ["route"] = "Чуй", ["postalCode"] = "720000",
                ["administrativeArea1"] = "", ["administrativeArea2"] = "", ["locality"] = "Бишкек", ["location"] = "42.87,74.59", ["cashierName"] = "Кассир",
            });
            return Modules().Except(before).Single();
        }

        private string[] Modules() =>
            ((JArray)Ok("commons/getAllRegistrations")["registrations"]).Select(r => (string)r["fmNumber"]).ToArray();

        public static JObject Fm(string fmNumber, JObject body = null)
        {
            // Mutates and returns the given body, so a caller's object gains fmNumber; Fm("X")
            // alone yields {"fmNumber":"X"}.
            body ??= new JObject();
            body["fmNumber"] = fmNumber;
            return body;
        }

        /// <summary>Runs a command after which the service restarts itself, and waits until it serves again.</summary>
        public T Restarting<T>(Func<T> command)
        {
            // Counted before the command runs: with one start line logged, the wait ends only
            // after a second appears and getCoreInfo answers again, so a reply from the process
            // still going down is not taken as the restart.
            int before = Count(Log, Started);
            T result = command();
            WaitUntil(() => Count(Log, Started) > before && Ready(), "the service to restart");
            return result;
        }

        private bool Ready()
        {
            try
            {
                // A non-200 reply fails the Assert inside Call and propagates instead of returning
                // false.
                return (int)Call("config/getCoreInfo")["status"] == 0;
            }
            catch (Exception e) when (e is HttpRequestException || e is AggregateException)
            {
                return false;
            }
        }

        public static void WaitUntil(Func<bool> condition, string what)
        {
            // Checked before each 100 ms sleep, so a wait can run a little past 60 seconds plus
            // the time the condition itself takes.
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("waited for " + what);
                Thread.Sleep(100);
            }
        }

        private static int Count(string text, string value)
        {
            int count = 0;
            // The next search starts after the previous match, so matches never overlap: "aa" in
            // "aaa" counts once.
            for (int i = text.IndexOf(value, StringComparison.Ordinal); i >= 0; i = text.IndexOf(value, i + value.Length, StringComparison.Ordinal))
                count++;
            return count;
        }

        private static Process Start(string file, string workingDirectory, StringBuilder sink, params string[] args)
        {
            // Redirection requires UseShellExecute false, and both streams are drained
            // asynchronously so the child does not block on a full pipe.
            var info = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            if (workingDirectory != null)
                info.WorkingDirectory = workingDirectory;
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            var process = Process.Start(info);
            DataReceivedEventHandler append = (s, e) =>
            {
                // With a null sink lines are still read but dropped; null Data marks the end of a
                // stream.
                if (sink != null && e.Data != null)
                    lock (sink) sink.AppendLine(e.Data);
            };
            process.OutputDataReceived += append;
            process.ErrorDataReceived += append;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        private static void WaitListening(int port) => WaitUntil(() => Listening(port), "port " + port);

        private static void Stop(ref Process process)
        {
            if (process == null)
                return;
            try
            {
                if (!process.HasExited)
                {
                    // Kill(true) ends the whole process tree, not only the dotnet host.
                    process.Kill(true);
                    process.WaitForExit(10000);
                }
            }
            catch (InvalidOperationException)
            {
            }
            process.Dispose();
            // Nulled through ref, so a second Dispose returns at once for this process.
            process = null;
        }

        public void Dispose()
        {
            // The service is stopped before the helper it talks to, and both before their folder
            // is deleted.
            Stop(ref service);
            Stop(ref services);
            DeleteFolder(temp);
        }
    }
}
