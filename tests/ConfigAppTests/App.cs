/*
 * Starts a helper service process and a copied fiscal service, writes the service's Blank settings
 * and reference lists into the copy, registers one module, then runs a WinForms thread that hosts
 * the configuration app's main window for the tests. Tests drive forms by reflection through Get,
 * Set, Call and Fire, each marshalled to the UI thread by the hidden invoker control. A 50 ms
 * timer on that thread closes message boxes and queues their texts in boxes, which NextBox and
 * Boxes read. Restarting and Ready poll the service's HTTP API and log file to tell when engines
 * serve again. Dispose ends the UI loop, kills processes still running and deletes the temp
 * folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Commons.Utils;
using FiscalConfigurationApp;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ConfigAppTests
{
    /// <summary>
    /// xUnit builds one App for the test classes that name the "app" collection and disposes it
    /// after they have run, so the processes and forms are shared and those tests run one after
    /// another.
    /// </summary>
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<App>
    {
    }

    /// <summary>
    /// The built fiscal service as a process, run from a copy of its build output in a temp folder:
    /// Blank engine on 4449 with its reference lists and rates stored, its own printer the virtual
    /// one, one module registered; the Services stand-in is its backup and SNTP server. The app's
    /// forms live on one WinForms thread of this process, its main window connected to the service.
    /// Message boxes are answered as they open (Yes, or OK) and their texts kept: a handler's
    /// outcome is the text it showed.
    /// </summary>
    public sealed class App : IDisposable
    {
        public const string Url = "http://127.0.0.1:4449";
        private const string Started = "Фискальный сервис запущен";
        /// <summary>
        /// Lets reflection reach the private and static members of the app's forms, which tests
        /// read and call by name.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Shared by all calls; 60 seconds bounds a single request, while restarts are waited for
        /// by polling instead.
        /// </summary>
        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        /// <summary>
        /// A fresh folder per run, so runs do not share copies or data; Dispose deletes it.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "configapp-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Filled on the UI thread by AnswerBoxes and the ThreadException handler and drained on
        /// the test thread; BlockingCollection makes that hand-off thread safe and lets NextBox
        /// wait for a text.
        /// </summary>
        private readonly BlockingCollection<string> boxes = new BlockingCollection<string>();
        private readonly List<Process> processes = new List<Process>();
        /// <summary>
        /// Created on the UI thread so that its Invoke and BeginInvoke run work there; it stays
        /// null until that thread starts, which Dispose checks.
        /// </summary>
        private Control invoker;

        public App()
        {
            // Any failure part-way disposes what was already started, so earlier processes are
            // killed and the temp folder removed before the exception propagates.
            try
            {
                int backupPort = 18091;
                // The helper keeps its data under temp and listens on the backup port that
                // settings.json below points at.
                Start(Path.Combine(Root, "stubs", "hosts", "Services", "bin", "Debug", "net10.0", "Services.dll"), null,
                    "--data", Path.Combine(temp, "services"), "--backup", backupPort.ToString(), "--ntp", "123");
                // The service runs from a copy, so the settings files written next never touch the
                // build output.
                CopyFolder(Path.Combine(Root, "006_FiscalCore", "bin", "Debug", "net10.0"), Base);
                string settings = Path.Combine(Base, "data", "settings"), blank = Path.Combine(settings, "FiscalCorePreferences_BLANK");
                Write(Path.Combine(settings, "settings.json"), new JObject { ["enableBlankCore"] = true, ["backupServer"] = $"http://127.0.0.1:{backupPort}/backup/" });
                // Each list entry pairs a key with a value and a name made from it, e.g.
                // Item("code", 1) gives {code:1,name:"N1"}.
                JObject Item(string key, int value) => new JObject { [key] = value, ["name"] = "N" + value };
                Write(Path.Combine(blank, "availTaxSystems.json"), new JArray(Item("bitNumber", 0)));
                Write(Path.Combine(blank, "availCalcItems.json"), new JArray(Item("bitNumber", 1), Item("bitNumber", 4)));
                foreach (var list in new[] { "availTaxDepartments", "availBusinessTypes", "availServiceTypes" })
                    Write(Path.Combine(blank, list + ".json"), new JArray(Item("code", 1)));
                // Newtonsoft accepts unquoted property names, so these compact literals parse as
                // JSON arrays.
                Write(Path.Combine(blank, "availVATTaxRates.json"), JArray.Parse("[{id:1,code:0,rate:0}]"));
                Write(Path.Combine(blank, "availSTTaxRates.json"), JArray.Parse("[{id:3,code:0,rate:0},{id:4,code:1,rate:2}]"));
                Write(Path.Combine(blank, "settings.json"), new JObject { ["printerClass"] = "bitmap", ["usePrintQueue"] = false });
                Write(Path.Combine(blank, "printerConfig_bitmap.json"), new JObject());
                Start(Path.Combine(Base, "FiscalService.dll"), Base);
                // Waits for both a successful getCoreInfo reply and the start line in the log, so
                // the count Restarting takes later begins from a logged start.
                WaitUntil(() => Ready() && Log.Contains(Started), "the service on 4449");

                // Register returns the module number that newly appeared in the registrations,
                // which Fm then adds to requests.
                FmNumber = Register("SN-APP");
                // The module prints on the virtual printer at once (no queue), read when the engine starts.
                Restarting(() => Ok("config/setPrinterSettings", Fm(new JObject { ["printerClass"] = "bitmap", ["usePrintQueue"] = false })));

                // Lets the constructor wait until invoker exists before anything calls Ui.
                var ready = new ManualResetEventSlim();
                var ui = new Thread(() =>
                {
                    // Creating the handle here binds invoker to this thread; Application.Run then
                    // pumps its messages until Dispose calls ExitThread.
                    invoker = new Control();
                    invoker.CreateControl();
                    var timer = new System.Windows.Forms.Timer { Interval = 50 };
                    timer.Tick += (s, e) => AnswerBoxes();
                    timer.Start();
                    // A handler's exception would open the runtime's own dialog.
                    Application.ThreadException += (s, e) => boxes.Add("exception: " + e.Exception);
                    ready.Set();
                    Application.Run();
                });
                // WinForms needs a single-threaded apartment; as a background thread it cannot
                // keep the test process alive.
                ui.SetApartmentState(ApartmentState.STA);
                ui.IsBackground = true;
                ui.Start();
                ready.Wait();

                // Both are set before the main window is created below.
                RegistryHelper.AppName = "ConfigAppTests";
                RequestHelper.Init(Url);
                // Passes owned false because Main is still null here; forms shown later through
                // Show are owned by it.
                Main = Show(() => new MainForm("BLANK", "linux", string.Empty), false);
                // The module combo is read on the UI thread every 100 ms until it has items, so
                // the window has its data before any test runs.
                WaitUi(() => Get<ComboBox>(Main, "cmbFmNumber").Items.Count > 0, "the main window's modules");
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public MainForm Main { get; }
        public string FmNumber { get; }
        public string Base => Path.Combine(temp, "service");
        public static string Bin => Path.GetDirectoryName(typeof(App).Assembly.Location);

        public string Log
        {
            get
            {
                // FileShare.ReadWrite lets the file be read while the service holds it open for
                // writing; each read returns the whole file, so callers search or count all of it.
                using (var stream = new FileStream(Path.Combine(Base, "log", "FiscalService.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    return new StreamReader(stream).ReadToEnd();
            }
        }

        public JObject Call(string command, JObject body = null, string url = Url)
        {
            // Posts body, or {} when null, to /fiscal/command and parses the reply; blocking on
            // Result turns a failed connection into an AggregateException, which Ready relies on.
            using (var content = new StringContent((body ?? new JObject()).ToString(), Encoding.UTF8, "application/json"))
                return JObject.Parse(http.PostAsync(url + "/fiscal/" + command, content).Result.Content.ReadAsStringAsync().Result);
        }

        public JObject Ok(string command, JObject body = null)
        {
            var reply = Call(command, body);
            // Fails the test with the command and the whole reply when status is not 0.
            Assert.True((int)reply["status"] == 0, command + ": " + reply);
            return reply;
        }

        public JObject Fm(JObject body = null)
        {
            body = body ?? new JObject();
            body["fmNumber"] = FmNumber;
            return body;
        }

        public string Register(string serialNumber)
        {
            // Compares the registrations before and after; Single throws unless exactly one new
            // module number appears.
            var before = Modules();
            var body = JObject.Parse("{username:'tester',password:'secret',place:'Касса',taxSystems:[0],calcTypes:[1,4],vatFlag:false,companyName:'ОсОО Тест'," +
                "tin:'01234567890123',businessType:1,serviceType:1,taxDepartment:1,streetNumber:'1',route:'Чуй',postalCode:'720000'," +
                "administrativeArea1:'',administrativeArea2:'',locality:'Бишкек',location:'42.87,74.59',cashierName:'Кассир'}");
            body["serialNumber"] = serialNumber;
            Ok("commons/register", body);
            return Modules().Except(before).Single();
        }

        public string[] Modules() => ((JArray)Ok("commons/getAllRegistrations")["registrations"]).Select(r => (string)r["fmNumber"]).ToArray();

        /// <summary>Runs what makes the service restart its engines, and waits until they serve again.</summary>
        public T Restarting<T>(Func<T> action)
        {
            // Counts start lines before acting, since earlier starts stay in the log; e.g. with 2
            // start lines the wait ends at 3 or more once getCoreInfo answers.
            int before = Count(Log, Started);
            T result = action();
            WaitUntil(() => Count(Log, Started) > before && Ready(), "the service to restart");
            return result;
        }

        public void Restarting(Action action) => Restarting<object>(() => { action(); return null; });

        private bool Ready()
        {
            try
            {
                return (int)Call("config/getCoreInfo")["status"] == 0;
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        /// <summary>
        /// Invoke blocks the test thread until func has run on the UI thread and rethrows its
        /// exception here.
        /// </summary>
        public T Ui<T>(Func<T> func) => (T)invoker.Invoke(func);

        public void Ui(Action action) => invoker.Invoke(action);

        public T Get<T>(object target, string name) => Ui(() => (T)Member(target, name));

        public static object Member(object target, string name)
        {
            // Walks from the runtime type up through its base types, trying a field before a
            // property at each level, because GetField on a derived type does not return a base
            // class's private fields.
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, Any);
                if (field != null)
                    return field.GetValue(target);
                if (type.GetProperty(name, Any) is PropertyInfo property)
                    return property.GetValue(target);
            }
            throw new MissingMemberException(target.GetType().Name, name);
        }

        /// <summary>Sets a property (Text, Checked, Value, SelectedItem…) of a form's control.</summary>
        public void Set(object form, string control, string property, object value) =>
            Ui(() => { var c = Member(form, control); c.GetType().GetProperty(property).SetValue(c, value); });

        public object Call(object target, string method, params object[] args)
        {
            // The method runs on the UI thread, but a returned Task is waited on outside Ui, so
            // the UI thread stays free to run the task's continuations; 120 seconds bounds the
            // wait.
            var result = Ui(() => target.GetType().GetMethod(method, Any).Invoke(target, args));
            if (result is Task task)
                Assert.True(task.Wait(TimeSpan.FromSeconds(120)), method + " did not end");
            return result;
        }

        /// <summary>Runs an event handler (the button's click) and returns the text of the message box it shows first.</summary>
        public string Fire(object target, string handler, EventArgs args = null)
        {
            Fire(target, handler, false, args);
            return NextBox();
        }

        /// <summary>
        /// Posts an event handler, not waiting for it: it may open a modal dialog, whose loop then
        /// runs the test's next steps.
        /// </summary>
        public void Fire(object target, string handler, bool noBox, EventArgs args = null)
        {
            // Drops texts left from earlier handlers, so NextBox reads only boxes shown after this
            // Fire.
            while (boxes.TryTake(out _)) { }
            var method = target.GetType().GetMethod(handler, Any);
            // BeginInvoke returns at once; the handler gets a null sender and the given args, or
            // EventArgs.Empty.
            invoker.BeginInvoke((Action)(() => method.Invoke(target, new object[] { null, args ?? EventArgs.Empty })));
        }

        /// <summary>The texts of the message boxes shown since the last Fire.</summary>
        public string[] Boxes => boxes.ToArray();

        public string NextBox()
        {
            // Waits up to 120 seconds for AnswerBoxes to queue a text.
            Assert.True(boxes.TryTake(out var text, TimeSpan.FromSeconds(120)), "no message box");
            return text;
        }

        public void WaitUi(Func<bool> condition, string what)
        {
            try
            {
                WaitUntil(() => Ui(condition), what);
            }
            catch (TimeoutException e)
            {
                // Adds the message box texts queued so far, so the failure shows what the app
                // reported meanwhile.
                throw new TimeoutException(e.Message + "; messages: " + string.Join(" | ", boxes.ToArray()));
            }
        }

        public T Show<T>(Func<T> create, bool owned = true) where T : Form => Ui(() =>
        {
            var form = create();
            if (owned)
                form.Show(Main);
            else
                form.Show();
            return form;
        });

        /// <summary>
        /// The most recently opened form of type T, or null when none is open.
        /// </summary>
        public T OpenForm<T>() where T : Form => Ui(() => Application.OpenForms.OfType<T>().LastOrDefault());

        /// <summary>Shows a page of the main window as the list on the left does, and reads it (load is the page's read).</summary>
        public void Page(string tab, string load)
        {
            Ui(() =>
            {
                // Adds the page to loadedTabs, then selects its index in lstTabs; load is called
                // afterwards outside Ui so Call can wait on its Task.
                var page = (TabPage)Member(Main, tab);
                ((HashSet<TabPage>)Member(Main, "loadedTabs")).Add(page);
                ((ListBox)Member(Main, "lstTabs")).SelectedIndex = ((TabControl)Member(Main, "tabMain")).TabPages.IndexOf(page);
            });
            Call(Main, load);
        }

        private void AnswerBoxes()
        {
            // ToArray copies the list first, because setting DialogResult closes the form and
            // changes OpenForms; only visible message box forms are taken, a YesNo box gets Yes
            // and any other gets OK.
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.Visible).ToArray())
            {
                boxes.Add((string)Member(form, "msgbox_text"));
                form.DialogResult = (MessageBoxButtons)Member(form, "msgbox_buttons") == MessageBoxButtons.YesNo ? DialogResult.Yes : DialogResult.OK;
            }
        }

        public static void WaitUntil(Func<bool> condition, string what, int seconds = 90)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            // Polls every 100 ms; the condition is checked once more past the deadline before
            // timing out, so one that turns true at 90.05 s of 90 still passes.
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("waited for " + what);
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Splitting yields one more piece than there are occurrences: "aSbS" split on "S" gives 3
        /// pieces, so 2.
        /// </summary>
        private static int Count(string text, string value) => text.Split(new[] { value }, StringSplitOptions.None).Length - 1;

        private void Start(string dll, string workingDirectory, params string[] args)
        {
            // Quotes the dll and each argument for dotnet; without a working directory the dll's
            // folder is used.
            var process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(dll),
            });
            // Output and error are read asynchronously, so the child never blocks on a full pipe.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            processes.Add(process);
        }

        public void Dispose()
        {
            // Also called from the constructor's catch, so each step allows a partly built App: no
            // invoker means no UI thread to end, and only processes still running are killed.
            if (invoker != null)
                Ui(() => Application.ExitThread());
            foreach (var process in processes.Where(p => !p.HasExited))
            {
                process.Kill();
                process.WaitForExit(10000);
            }
            try
            {
                // An IOException here is ignored, such as when a file is still held open, so
                // disposal does not fail the run.
                Directory.Delete(temp, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
