using Commons.Utils;
using Newtonsoft.Json.Linq;
using RenvoNexTrayApp.Forms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenvoNexTrayApp;

/// <summary>
/// The tray app's hidden main window, never shown: the app lives in the tray. It owns the tray icon and its menu, and once a second polls
/// tray/getCurrentStatus on every fiscal service, showing what each reply asks for.
/// </summary>
public class MainForm : Form
{
    /// <summary>
    /// Used when the "serverUrls" setting is empty: the Cloud/Esep and SmartCard/Esep cores.
    /// </summary>
    private const string DefaultServerUrls = "http://localhost:4445;http://localhost:4447";

    /// <summary>
    /// The Blank core runs only when the service enables it, so with the default list it is polled
    /// and joins the cores once it answers.
    /// </summary>
    private const string BlankCoreUrl = "http://localhost:4449";

    private readonly List<FiscalCoreWrapper> cores = new List<FiscalCoreWrapper>();
    private readonly FiscalCoreWrapper blankCore;
    private readonly Dictionary<FiscalCoreWrapper, CoreState> states = new Dictionary<FiscalCoreWrapper, CoreState>();
    private readonly NotifyIcon notifyIcon;
    private readonly System.Windows.Forms.Timer tmrPoll;
    private InvalidDateTimeForm invalidDateTimeForm;
    private bool busy;

    public MainForm()
    {
        Instance = this;
        Text = "RenvoNex";
        ShowInTaskbar = false;

        // "serverUrls" lists the services, separated by ';', ',' or spaces.
        string serverUrls = GetSetting("serverUrls", string.Empty);
        foreach (string url in (string.IsNullOrWhiteSpace(serverUrls) ? DefaultServerUrls : serverUrls).Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            cores.Add(new FiscalCoreWrapper(url));
        }

        if (string.IsNullOrWhiteSpace(serverUrls))
        {
            blankCore = new FiscalCoreWrapper(BlankCoreUrl);
        }

        notifyIcon = new NotifyIcon()
        {
            Icon = CreatePlaceholderIcon(),
            ContextMenu = CreateMenu(),
            Visible = true
        };
        UpdateTrayText();

        // Well under the service's 10 s "connected" window and its 10 s and 20 s prompt timeouts.
        tmrPoll = new System.Windows.Forms.Timer() { Interval = 1000 };
        tmrPoll.Tick += tmrPoll_Tick;
        tmrPoll.Start();
    }

    public static MainForm Instance { get; private set; }

    /// <summary>
    /// The owner is dropped when it is already closed or disposed: the dialogs close themselves
    /// before their last request returns.
    /// </summary>
    public static void ShowError(Exception ex, Form owner)
    {
        MessageBox.Show(owner?.IsDisposed == true ? null : owner, ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    public T GetSetting<T>(string name, T defaultValue)
    {
        return RegistryHelper.GetSetting(name, defaultValue);
    }

    public IEnumerable<FiscalCoreWrapper> GetFiscalCores()
    {
        return cores.ToArray();
    }

    private static Icon CreatePlaceholderIcon()
    {
        // The bitmap is kept: under Mono the icon handle is the bitmap itself.
        var bitmap = new Bitmap(16, 16);
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.White);
            graphics.DrawRectangle(Pens.Gray, 0, 0, 15, 15);
        }

        return Icon.FromHandle(bitmap.GetHicon());
    }

    private ContextMenu CreateMenu()
    {
        var menu = new ContextMenu();
        menu.MenuItems.Add(CreateToggleItem("Запрашивать данные возврата", "enterReturnData"));

        var qrItem = new MenuItem("QR-код оплаты");
        qrItem.MenuItems.Add(CreateChoiceItem("Вид", "qrMode", string.Empty,
            ("Обычный", string.Empty), ("Классический", "legacy"), ("Квадратный", "square")));
        qrItem.MenuItems.Add(CreateChoiceItem("Размер", "qrSize", "100",
            new[] { "50", "75", "100", "125", "150", "200" }.Select(s => (s + "%", s)).ToArray()));
        qrItem.MenuItems.Add(CreateToggleItem("На весь экран", "qrFullScreen"));
        menu.MenuItems.Add(qrItem);

        menu.MenuItems.Add("-");
        menu.MenuItems.Add("Выход", (object sender, EventArgs e) =>
        {
            tmrPoll.Stop();
            notifyIcon.Visible = false;
            Application.Exit();
        });
        return menu;
    }

    private MenuItem CreateToggleItem(string text, string name)
    {
        var item = new MenuItem(text) { Checked = GetSetting(name, false) };
        item.Click += (object sender, EventArgs e) =>
        {
            item.Checked = !item.Checked;
            RegistryHelper.SaveSetting(name, item.Checked);
        };
        return item;
    }

    private MenuItem CreateChoiceItem(string text, string name, string defaultValue, params (string text, string value)[] choices)
    {
        var item = new MenuItem(text);
        string current = GetSetting(name, defaultValue);
        foreach ((string choiceText, string value) in choices)
        {
            var choice = new MenuItem(choiceText) { RadioCheck = true, Checked = current == value };
            choice.Click += (object sender, EventArgs e) =>
            {
                RegistryHelper.SaveSetting(name, value);
                foreach (MenuItem other in item.MenuItems)
                {
                    other.Checked = other == choice;
                }
            };
            item.MenuItems.Add(choice);
        }

        return item;
    }

    private CoreState GetState(FiscalCoreWrapper core)
    {
        if (!states.TryGetValue(core, out CoreState state))
        {
            states[core] = state = new CoreState();
        }

        return state;
    }

    private void UpdateTrayText()
    {
        string text = string.Join("\n", cores.Select(c => c.Name + ": " + (GetState(c).Online ? "в сети" : "нет связи")));
        // NotifyIcon refuses texts of 64 characters or more.
        notifyIcon.Text = text.Length > 63 ? text.Substring(0, 63) : text;
    }

    private void ShowBalloon(FiscalCoreWrapper core, string text, ToolTipIcon icon)
    {
        if (!string.IsNullOrEmpty(text))
        {
            notifyIcon.ShowBalloonTip(10000, core.Name, text, icon);
        }
    }

    private static JObject[] GetRequests(JObject status, params string[] types)
    {
        return (status["requests"] as JArray)?.OfType<JObject>().Where(r => types.Contains(r.Value<string>("type"))).ToArray() ?? new JObject[0];
    }

    private async void tmrPoll_Tick(object sender, EventArgs e)
    {
        // Ticks keep coming while a poll awaits or a message box runs its own loop.
        if (busy)
            return;

        busy = true;
        try
        {
            await Poll();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
        }
        finally
        {
            busy = false;
        }
    }

    private async Task Poll()
    {
        List<FiscalCoreWrapper> polled = cores.ToList();
        if (blankCore != null && !cores.Contains(blankCore))
        {
            polled.Add(blankCore);
        }

        // A dead service gives null without an error box and only marks its core offline.
        JObject[] replies = await Task.WhenAll(polled.Select(c => c.MakeRequest(this, "tray/getCurrentStatus", null, false)));

        // The cores of one service process share its state and sessionId, so each session is
        // handled once, through the first core that reported it.
        var sessions = new List<(FiscalCoreWrapper core, JObject status)>();
        for (int i = 0; i < polled.Count; i++)
        {
            FiscalCoreWrapper core = polled[i];
            JObject status = replies[i];
            CoreState state = GetState(core);
            state.Online = status != null;
            if (status == null)
            {
                CloseQrPopup(state);
                continue;
            }

            if (core == blankCore && !cores.Contains(core))
            {
                cores.Add(core);
            }

            string sessionId = status.Value<string>("sessionId");
            if (state.SessionId != null && state.SessionId != sessionId)
            {
                // A restarted handler counts its printer and queue messages from 0 again.
                core.CurrentPrinterStatusIndex = 0;
                core.CurrentBillQueueStatusIndex = 0;
            }

            state.SessionId = sessionId;
            if (!sessions.Any(s => s.status.Value<string>("sessionId") == sessionId))
            {
                sessions.Add((core, status));
            }
        }

        UpdateTrayText();

        foreach ((FiscalCoreWrapper core, JObject status) in sessions)
        {
            try
            {
                await ProcessStatus(core, GetState(core), status);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }
        }

        // A stopped service has dropped its requests, so their dialogs close as well.
        await SyncDialogs(sessions, "choose", ChooserDialog.Sync);
        await SyncDialogs(sessions, "return", EnterReturnDataForm.Sync);
        if (sessions.Count == 0)
            return;

        bool invalidDateTime = sessions.Any(s => s.status.Value<bool>("invalidDateTime"));
        if (invalidDateTime && invalidDateTimeForm == null)
        {
            invalidDateTimeForm = new InvalidDateTimeForm();
            invalidDateTimeForm.FormClosed += (object s, FormClosedEventArgs args) => invalidDateTimeForm = null;
            invalidDateTimeForm.Show();
        }
        else if (!invalidDateTime)
        {
            invalidDateTimeForm?.Close();
        }
    }

    /// <summary>
    /// ChooserDialog and EnterReturnDataForm keep one static list for all services, so they are
    /// synced once a poll: with the first session that has such requests, or with none to close
    /// stale dialogs.
    /// </summary>
    private async Task SyncDialogs(List<(FiscalCoreWrapper core, JObject status)> sessions, string type, Func<FiscalCoreWrapper, JObject[], Task> sync)
    {
        (FiscalCoreWrapper core, JObject[] requests) target = sessions
            .Select(s => (s.core, GetRequests(s.status, type)))
            .FirstOrDefault(s => s.Item2.Length > 0);
        if (target.core == null)
        {
            target = (sessions.Count > 0 ? sessions[0].core : cores[0], new JObject[0]);
        }

        try
        {
            await sync(target.core, target.requests);
        }
        catch (Exception ex)
        {
            // For example a chooser request that ended between the status and its options.
            Console.Error.WriteLine(ex);
        }
    }

    private async Task ProcessStatus(FiscalCoreWrapper core, CoreState state, JObject status)
    {
        // Each new printer or queue message index is shown once.
        int printerIndex = status.Value<int>("currentPrinterIndex");
        if (printerIndex != core.CurrentPrinterStatusIndex)
        {
            core.CurrentPrinterStatusIndex = printerIndex;
            ShowBalloon(core, status.Value<string>("currentPrinterError"), ToolTipIcon.Warning);
        }

        int billQueueIndex = status.Value<int>("billQueueStatusIndex");
        if (billQueueIndex != core.CurrentBillQueueStatusIndex)
        {
            core.CurrentBillQueueStatusIndex = billQueueIndex;
            ShowBalloon(core, status.Value<string>("currentBillQueueError"), ToolTipIcon.Warning);
        }

        // A licence error is shown when it changes and again every hour; a warning when it changes.
        string licenseError = status.Value<string>("licenseErrorMessage");
        if (!string.IsNullOrEmpty(licenseError) && (licenseError != state.LicenseError || DateTime.Now - core.LastLicenseErrorDate > TimeSpan.FromHours(1)))
        {
            core.LastLicenseErrorDate = DateTime.Now;
            ShowBalloon(core, licenseError, ToolTipIcon.Error);
        }

        state.LicenseError = licenseError;

        string licenseWarning = status.Value<string>("licenseWarningMessage");
        if (licenseWarning != state.LicenseWarning)
        {
            ShowBalloon(core, licenseWarning, ToolTipIcon.Warning);
        }

        state.LicenseWarning = licenseWarning;

        await SyncQrPopup(core, state, status.Value<string>("paymentQrToken"));
        RequestDialog.Sync(core, GetRequests(status, "yesno", "message", "pin"));
        await RestartProcesses(core, state, GetRequests(status, "processRestart"));
        await ShowFailedPrints(core);
    }

    /// <summary>
    /// Shows the payment QR while the service has one, replaces it when the token changes and
    /// closes it when the payment ends.
    /// </summary>
    private async Task SyncQrPopup(FiscalCoreWrapper core, CoreState state, string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            CloseQrPopup(state);
            return;
        }

        if (state.QrPopup != null && !state.QrPopup.IsDisposed && state.QrPopup.Qr == token)
            return;

        JObject qr = await core.MakeRequest(this, "tray/getCurrentPaymentQr", null, false);
        // The payment may have ended since the status was read.
        if (qr?["paymentQrData"] == null)
            return;

        CloseQrPopup(state);
        state.QrPopup = new QRPopup(core, qr.Value<string>("originalFmNumber"), qr.Value<int>("originalPort"), qr.Value<string>("paymentQrName"),
            qr.Value<string>("paymentQrData"), qr.Value<string>("paymentQr"), qr.Value<string>("paymentTotal"), Screen.PrimaryScreen);
        state.QrPopup.Show();
    }

    private static void CloseQrPopup(CoreState state)
    {
        if (state.QrPopup != null && !state.QrPopup.IsDisposed)
        {
            state.QrPopup.Close();
        }

        state.QrPopup = null;
    }

    /// <summary>
    /// Restarts a process in the user's session for the service (the Esep launcher): stops the
    /// running copies of that file, starts it again with the given arguments and reports back once
    /// per request id.
    /// </summary>
    private async Task RestartProcesses(FiscalCoreWrapper core, CoreState state, JObject[] requests)
    {
        state.RestartIds.IntersectWith(requests.Select(r => r.Value<string>("id")));
        foreach (JObject request in requests)
        {
            string id = request.Value<string>("id");
            if (!state.RestartIds.Add(id))
                continue;

            string error = null;
            try
            {
                await Task.Run(() => RestartProcess(request.Value<string>("processPath"), request.Value<string>("processName"), request.Value<string>("args")));
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            await core.MakeRequest(this, "tray/completeProcessRestartRequest/", new JObject()
            {
                ["id"] = id,
                ["success"] = error == null,
                ["error"] = error
            }, false);
        }
    }

    private static void RestartProcess(string processPath, string processName, string args)
    {
        string fileName = Path.Combine(processPath, processName);
        if (!File.Exists(fileName) && File.Exists(fileName + ".exe"))
        {
            fileName += ".exe";
        }

        foreach (Process process in Process.GetProcessesByName(processName))
        {
            using (process)
            {
                try
                {
                    if (!fileName.Equals(process.MainModule?.FileName, StringComparison.OrdinalIgnoreCase))
                        continue;
                }
                catch
                {
                    // A process whose file cannot be read is not ours to stop.
                    continue;
                }

                process.Kill();
                process.WaitForExit(5000);
            }
        }

        Process.Start(new ProcessStartInfo(fileName, args ?? string.Empty)
        {
            WorkingDirectory = processPath,
            UseShellExecute = false
        })?.Dispose();
    }

    /// <summary>
    /// Opens a FailedPrintPopup for every failed print newer than the core's index.
    /// </summary>
    private async Task ShowFailedPrints(FiscalCoreWrapper core)
    {
        JObject reply = await core.MakeRequest(this, "tray/getFailedPrints", new JObject() { ["index"] = core.FailedPrintIndex }, false);
        if (reply == null)
            return;

        int index = reply.Value<int>("index");
        if (index < core.FailedPrintIndex)
        {
            // The service renumbered its list or restarted: read it all again next time.
            core.FailedPrintIndex = 0;
            return;
        }

        foreach (JObject print in (reply["failedPrints"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
        {
            string[] bitmaps = (print["bitmaps"] as JArray)?.Values<string>().ToArray() ?? new string[0];
            if (bitmaps.Length == 0)
                continue;

            new FailedPrintPopup(core, bitmaps, print.Value<string>("originalData"), print.Value<int>("originalPort"), print.Value<string>("originalFmNumber")).Show();
        }

        core.FailedPrintIndex = index;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            tmrPoll.Dispose();
            notifyIcon.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// What the tray app remembers about one core between polls.
    /// </summary>
    private class CoreState
    {
        public bool Online;
        public string SessionId;
        public string LicenseError;
        public string LicenseWarning;
        public QRPopup QrPopup;
        public readonly HashSet<string> RestartIds = new HashSet<string>();
    }
}
