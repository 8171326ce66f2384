using Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenvoNexTrayApp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace TrayAppTests
{
    /// <summary>
    /// The built fiscal service as a process (Blank engine on 4449), started with `dotnet` from a
    /// copy of its build output whose data/ is made anew for each test, with a Blank module
    /// registered by activation code. FiscalService.dll is the service as shipped: the licence
    /// server is unreachable, so the jobs behind the licence check are refused. Licensed runs use
    /// ServiceHost.dll beside it, the same start that puts the module's licence state valid once
    /// its real check has refused. Stand-ins started through it are stopped with it.
    /// </summary>
    public sealed class Service : IDisposable
    {
        public const int BLANK = 4449;
        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(150) };
        private static readonly string temp = Path.Combine(Path.GetTempPath(), "tray-tests-" + Guid.NewGuid().ToString("N"));
        private static string program;
        private readonly List<Process> processes = new List<Process>();
        private readonly StringBuilder output = new StringBuilder();

        /// <param name="engine">Files of the engine's settings (data/settings/FiscalCorePreferences_BLANK/&lt;name&gt;.json).</param>
        public Service(bool licensed, JObject engine = null)
        {
            try
            {
                if (program == null)
                {
                    program = Path.Combine(temp, "service");
                    CopyFolder(Path.Combine(Root, "tests", "TrayAppTests", "ServiceHost", "bin", "Debug", "net10.0"), program);
                    AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(temp, true);
                }
                foreach (string folder in new[] { "data", "log", "receipts" })
                {
                    if (Directory.Exists(Path.Combine(program, folder)))
                        Directory.Delete(Path.Combine(program, folder), true);
                }
                string settings = Path.Combine(program, "data", "settings");
                Write(Path.Combine(settings, "settings.json"), new JObject { ["enableBlankCore"] = true });
                foreach (var file in engine?.Properties() ?? Enumerable.Empty<JProperty>())
                    Write(Path.Combine(settings, "FiscalCorePreferences_BLANK", file.Name + ".json"), file.Value);

                Start(output, "dotnet", program, licensed ? "ServiceHost.dll" : "FiscalService.dll");
                WaitUntil(Ready, "the service on 4449");
                Ok("commons/register", new JObject { ["activationCode"] = "123456" }, false);
                WaitUntil(() => (FmNumber = (string)((JArray)Ok("commons/getAllRegistrations", null, false)["registrations"])
                    .FirstOrDefault(r => (bool)r["isRegistered"])?["fmNumber"]) != null, "the module's registration");
                if (licensed)
                    WaitUntil(() => (int)Call("bills/getPaymentConfig")["status"] == 0, "the module's licence state");
            }
            catch (Exception e)
            {
                Dispose();
                lock (output) throw new InvalidOperationException(e.Message + "; the service wrote:\n" + output, e);
            }
        }

        public string FmNumber { get; private set; }

        /// <summary>
        /// POST to the Blank engine as the cashier's program sends it: with the module's FM number and
        /// the administrator's PIN, unless module is false.
        /// </summary>
        public JObject Call(string command, JObject body = null, bool module = true)
        {
            body = body ?? new JObject();
            if (module && body["fmNumber"] == null)
                body["fmNumber"] = FmNumber;
            if (module && body["pin"] == null)
                body["pin"] = "1397";
            using (var content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json"))
            using (var response = http.PostAsync($"http://localhost:{BLANK}/fiscal/{command}", content).Result)
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                return JObject.Parse(response.Content.ReadAsStringAsync().Result);
            }
        }

        public JObject Ok(string command, JObject body = null, bool module = true)
        {
            JObject reply = Call(command, body, module);
            Assert.True((int)reply["status"] == 0, command + ": " + reply);
            return reply;
        }

        /// <summary>A call that waits for the tray app's answer, on a thread of its own.</summary>
        public Task<JObject> Begin(string command, JObject body = null) => Task.Run(() => Call(command, body));

        /// <summary>A command after which the service restarts itself; returns once it serves again.</summary>
        public void Restarting(string command, JObject body)
        {
            int before = Started;
            Ok(command, body);
            WaitUntil(() => Started > before && Ready(), "the service to restart");
        }

        private int Started
        {
            get
            {
                string log = Path.Combine(program, "log", "FiscalService.log");
                if (!File.Exists(log))
                    return 0;
                using (var stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    string text = new StreamReader(stream).ReadToEnd();
                    return text.Split(new[] { "Фискальный сервис запущен" }, StringSplitOptions.None).Length - 1;
                }
            }
        }

        private bool Ready()
        {
            try
            {
                return Started > 0 && (int)Call("config/getCoreInfo", null, false)["status"] == 0;
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        /// <summary>A stand-in from its build output (stubs/hosts/&lt;name&gt;), stopped with the service.</summary>
        public void StandIn(string name, int port, params string[] args)
        {
            Start(null, "dotnet", null, new[] { Path.Combine(Root, "stubs", "hosts", name, "bin", "Debug", "net10.0", name + ".dll") }.Concat(args).ToArray());
            WaitUntil(() => Listening(port), name + " on " + port);
        }

        public static void WaitUntil(Func<bool> condition, string what, int seconds = 60)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("waited for " + what);
                Thread.Sleep(100);
            }
        }

        private void Start(StringBuilder sink, string file, string workingDirectory, params string[] args)
        {
            var info = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, WorkingDirectory = workingDirectory ?? string.Empty
            };
            var process = Process.Start(info);
            DataReceivedEventHandler append = (s, e) =>
            {
                if (sink != null && e.Data != null)
                    lock (sink) sink.AppendLine(e.Data);
            };
            process.OutputDataReceived += append;
            process.ErrorDataReceived += append;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            processes.Add(process);
        }

        public void Dispose()
        {
            foreach (var process in processes)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                        process.WaitForExit(10000);
                    }
                }
                catch (InvalidOperationException)
                {
                }
                process.Dispose();
            }
            processes.Clear();
        }
    }

    /// <summary>
    /// The tray app's hidden main window with its poll loop, made on the test process's one WinForms
    /// thread (Application.Run without a form, as Program.Main runs it). Its settings live under a key
    /// of their own. A message box would block that thread in its modal loop, so a timer there
    /// closes every one it sees and keeps its text for ErrorBoxes. Balloons has the text of each
    /// balloon the tray icon showed (under Mono a window that replaces the one before).
    /// </summary>
    public sealed class Tray : IDisposable
    {
        private static Control invoker;
        private static readonly List<string> errorBoxes = new List<string>();
        private static readonly List<string> balloons = new List<string>();
        private readonly MainForm form;

        /// <summary>Started from the first tray, not from a static constructor: the thread reads this class's fields.</summary>
        private static void StartThread()
        {
            RegistryHelper.AppName = "RenvoNexTrayAppTests";
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                var control = new Control();
                _ = control.Handle;
                invoker = control;
                var watch = new System.Windows.Forms.Timer { Interval = 100 };
                watch.Tick += (s, e) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                    {
                        string text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box) as string;
                        lock (errorBoxes) errorBoxes.Add(box.Text + ": " + text);
                        box.Close();
                    }
                };
                watch.Start();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
        }

        /// <param name="enterReturnData">The app's setting (menu "Запрашивать данные возврата").</param>
        public Tray(bool enterReturnData = false)
        {
            if (invoker == null)
                StartThread();
            lock (errorBoxes) errorBoxes.Clear();
            lock (balloons) balloons.Clear();
            RegistryHelper.SaveSetting("enterReturnData", enterReturnData);
            form = Run(() => new MainForm());
            Run(() => Icon.BalloonTipShown += (s, e) =>
            {
                lock (balloons) balloons.Add(Application.OpenForms.Cast<Form>().Last(f => f.GetType().Name == "BalloonWindow").Text);
            });
        }

        private NotifyIcon Icon => (NotifyIcon)typeof(MainForm).GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        public static List<string> ErrorBoxes
        {
            get { lock (errorBoxes) return errorBoxes.ToList(); }
        }

        public static List<string> Balloons
        {
            get { lock (balloons) return balloons.ToList(); }
        }

        public static T Run<T>(Func<T> action) => (T)invoker.Invoke(action);

        public static void Run(Action action) => invoker.Invoke(action);

        /// <summary>The open form of that type (matching where), once the poll loop has shown it.</summary>
        public static T Wait<T>(Func<T, bool> where = null, int seconds = 30) where T : Form
        {
            T found = null;
            Service.WaitUntil(() => (found = Find(where)) != null, typeof(T).Name + " (error boxes: " + string.Join("; ", ErrorBoxes) + ")", seconds);
            return found;
        }

        public static T Find<T>(Func<T, bool> where = null) where T : Form =>
            Run(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (where == null || where(f))));

        public static void WaitClosed(Form form, int seconds = 30) =>
            Service.WaitUntil(() => Run(() => form.IsDisposed || !form.Visible), form.GetType().Name + " to close", seconds);

        /// <summary>Clicks the control with that text as the user does (buttons, and the QR popup's "Назад" label).</summary>
        public static void Click(Form form, string text) => Run(() =>
        {
            Control control = All(form).First(c => c.Text == text && c.Visible);
            if (control is Button button)
                button.PerformClick();
            else
                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
        });

        public static void Type(Form form, string name, string text) => Run(() => { All(form).First(c => c.Name == name).Text = text; });

        public static string TextOf(Form form, string name) => Run(() => All(form).First(c => c.Name == name).Text);

        private static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>The tray icon's tooltip: each service with its state.</summary>
        public string TrayText => Run(() => Icon.Text);

        public void Dispose()
        {
            Run(() =>
            {
                form.Dispose();
                foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                    open.Close();
            });
            // A poll in flight when the form went away may still open a popup.
            Thread.Sleep(1500);
            Run(() =>
            {
                foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                    open.Close();
            });
        }
    }
}
