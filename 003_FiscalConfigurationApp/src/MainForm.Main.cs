using Commons.Utils;
using FiscalConfigurationApp.Classes;
using FiscalConfigurationApp.Dialogs;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp;

public partial class MainForm
{
	/// <summary>
	/// How long "Получить состояние сервиса" must be held down to open the service menu.
	/// </summary>
	private const int ServiceMenuHoldMs = 3000;

	private readonly List<TabPage> allTabs;
	private readonly HashSet<TabPage> loadedTabs = new HashSet<TabPage>();
	private readonly System.Windows.Forms.Timer serviceMenuTimer;
	private bool serviceMenuShown;
	private bool switchingTabs;
	private bool fillingFmNumbers;

	private TaxRate[] vatRates = new TaxRate[0];
	private TaxRate[] stRates = new TaxRate[0];

	public MainForm(string coreMode, string platform, string serialNumber)
	{
		Instance = this;

		InitializeComponent();

		CoreMode = coreMode;
		Platform = platform;
		SerialNumber = serialNumber;

		allTabs = tabMain.TabPages.Cast<TabPage>().ToList();
		// The list on the left is the only way between the pages, so the page headers are
		// collapsed to nothing.
		tabMain.SizeMode = TabSizeMode.Fixed;
		tabMain.ItemSize = new Size(0, 1);

		serviceMenuTimer = new System.Windows.Forms.Timer(components) { Interval = ServiceMenuHoldMs };
		serviceMenuTimer.Tick += serviceMenuTimer_Tick;

		cmbWindowsDefaultCalcType.DisplayMember = "Value";
		cmbWindowsDefaultCalcType.ValueMember = "Key";
	}

	public static MainForm Instance { get; private set; }

	/// <summary>
	/// The core the app is connected to: CLOUD, SMART_CARD, SOFTWARE_FISCAL, BLANK or ESEP.
	/// </summary>
	public string CoreMode { get; private set; }

	/// <summary>
	/// "windows" or "android"; picks which settings pages are shown.
	/// </summary>
	public string Platform { get; private set; }

	public string SerialNumber { get; private set; }

	/// <summary>
	/// The fiscal module chosen on the service page; the reports, document, module, queue and
	/// payment pages work on it. Null while the service has none.
	/// </summary>
	public string FmNumber => cmbFmNumber.SelectedItem as string;

	private bool IsAndroid => "android".Equals(Platform, StringComparison.OrdinalIgnoreCase);

	public static void ShowError(Exception ex, IWin32Window owner = null)
	{
		var message = ex?.WalkError()?.Message;
		if (string.IsNullOrEmpty(message))
			message = "Неизвестная ошибка";

		owner ??= Instance;
		if (owner != null)
			MessageBox.Show(owner, message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
		else
			MessageBox.Show(message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
	}

	public static void ShowInfo(string message, IWin32Window owner)
	{
		owner ??= Instance;
		if (owner != null)
			MessageBox.Show(owner, message, "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
		else
			MessageBox.Show(message, "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
	}

	private bool Confirm(string message)
	{
		return MessageBox.Show(this, message, "Внимание", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
	}

	/// <summary>
	/// A request body naming the fiscal module; with no module given or chosen it stays empty, and
	/// the service takes its first module.
	/// </summary>
	private JObject FmData(string fmNumber)
	{
		var data = new JObject();
		if (!string.IsNullOrEmpty(fmNumber))
			data["fmNumber"] = fmNumber;
		return data;
	}

	private JObject FmData() => FmData(FmNumber);

	private async void MainForm_Load(object sender, EventArgs e)
	{
		await ApplyConnection();
	}

	/// <summary>
	/// Sets the window up for the current connection: the status line, the pages this platform
	/// and core have, and the list of fiscal modules.
	/// </summary>
	private async Task ApplyConnection()
	{
		var address = RequestHelper.UsbDevice != null ? "USB: " + RequestHelper.UsbDevice.Name : RequestHelper.ServerURL;
		lblStatus.Text = $"{address}   Ядро: {CoreMode}   Платформа: {Platform}" +
			(string.IsNullOrEmpty(SerialNumber) ? string.Empty : "   Серийный номер: " + SerialNumber);

		var windowsTabs = new[] { tabWindowsCoreSettings, tabWindowsModuleSettings, tabWindowsServiceSettings, tabOPOSSettings };
		var androidTabs = new[] { tabAndroidCoreSettings, tabAndroidModuleSettings, tabAndroidServiceSettings };

		switchingTabs = true;
		try
		{
			tabMain.TabPages.Clear();
			lstTabs.Items.Clear();
			foreach (var tab in allTabs)
			{
				if (IsAndroid ? windowsTabs.Contains(tab) : androidTabs.Contains(tab))
					continue;
				// The card reader is set only where the fiscal module is a smart card.
				if (tab == tabSmartCard && !"SMART_CARD".Equals(CoreMode))
					continue;

				tabMain.TabPages.Add(tab);
				lstTabs.Items.Add(tab.Text);
			}

			loadedTabs.Clear();
			tabMain.SelectedIndex = 0;
			lstTabs.SelectedIndex = 0;
		}
		finally
		{
			switchingTabs = false;
		}

		// Parts that only one platform or core has.
		grpWindowsDocumentSettings.Visible = !IsAndroid;
		chkWindowsPrintToBitmap.Visible = !IsAndroid;
		chkEsepDisableRestart.Visible = "ESEP".Equals(CoreMode);

		txtStatus.Clear();
		await LoadRegistrations();
		await LoadTab(tabMain.SelectedTab);
	}

	private void lstTabs_SelectedIndexChanged(object sender, EventArgs e)
	{
		if (switchingTabs || lstTabs.SelectedIndex < 0 || lstTabs.SelectedIndex >= tabMain.TabCount)
			return;

		if (tabMain.SelectedIndex != lstTabs.SelectedIndex)
			tabMain.SelectedIndex = lstTabs.SelectedIndex;
	}

	private async void tabMain_SelectedIndexChanged(object sender, EventArgs e)
	{
		if (switchingTabs)
			return;

		if (lstTabs.SelectedIndex != tabMain.SelectedIndex)
			lstTabs.SelectedIndex = tabMain.SelectedIndex;

		await LoadTab(tabMain.SelectedTab);
	}

	/// <summary>
	/// Reads a page's settings from the service the first time it is shown; the page's
	/// "Обновить" button reads them again.
	/// </summary>
	private async Task LoadTab(TabPage tab)
	{
		if (tab == null || loadedTabs.Contains(tab))
			return;
		loadedTabs.Add(tab);

		if (tab == tabService)
			await LoadNetworkProfiles();
		else if (tab == tabRegistrations)
			await LoadRegistrations();
		else if (tab == tabPrinterSettings)
			await LoadPrinterSettings();
		else if (tab == tabSmartCard)
		{
			await LoadSmartCardSettings();
			await LoadExternalSmartCardReaders();
		}
		else if (tab == tabSectionCounters)
			await LoadSectionCounters();
		else if (tab == tabQueueSettings)
			await LoadQueueSettings();
		else if (tab == tabDocumentSettings)
			await LoadDocumentSettings();
		else if (tab == tabWindowsCoreSettings || tab == tabAndroidCoreSettings)
			await LoadCoreSettings();
		else if (tab == tabWindowsModuleSettings || tab == tabAndroidModuleSettings)
			await LoadModuleSettings();
		else if (tab == tabPaymentSystems)
			await LoadPaymentSystems();
		else if (tab == tabUsers)
			await LoadUsers();
		else if (tab == tabWindowsServiceSettings || tab == tabAndroidServiceSettings)
			await LoadServiceSettings();
		else if (tab == tabOPOSSettings)
		{
			await LoadTaxRates();
			await LoadOPOSSettings();
		}
	}

	/// <summary>
	/// Opens the connection dialog again. Another core or device replaces the current one and the
	/// window is set up anew; cancelling keeps the connection that was in use.
	/// </summary>
	private async void btnChangeCore_Click(object sender, EventArgs e)
	{
		var previousUrl = RequestHelper.ServerURL;
		var previousDevice = RequestHelper.UsbDevice;

		using (var connectForm = new ConnectForm())
		{
			if (connectForm.ShowDialog(this) != DialogResult.OK)
			{
				if (previousDevice != null)
					RequestHelper.Init(previousDevice);
				else
					RequestHelper.Init(previousUrl);
				return;
			}

			if (previousDevice != null && previousDevice != RequestHelper.UsbDevice)
				previousDevice.Dispose();

			CoreMode = connectForm.CoreMode;
			Platform = connectForm.Platform;
			SerialNumber = connectForm.SerialNumber;
		}

		await ApplyConnection();
	}

	/// <summary>
	/// Fills the module lists of every page from commons/getAllRegistrations, keeping each list's
	/// choice when that module is still there. Returns the registrations, or null on failure.
	/// </summary>
	private async Task<JArray> RefreshFmNumbers()
	{
		var response = await RequestHelper.MakeRequest(this, "commons/getAllRegistrations/");
		if (response == null)
			return null;

		var registrations = Helper.getArray(response, "registrations");
		var fmNumbers = registrations.OfType<JObject>()
			.Select(r => r["fmNumber"]?.Type == JTokenType.String ? r["fmNumber"].ToString() : null)
			.Where(fm => !string.IsNullOrEmpty(fm))
			.Distinct()
			.Cast<object>()
			.ToArray();

		fillingFmNumbers = true;
		try
		{
			foreach (var combo in new[] { cmbFmNumber, cmbPrinterFmNumber, cmbSmartCardFmNumber, cmbSectionCountersFmNumber })
			{
				var selected = combo.SelectedItem;
				combo.Items.Clear();
				combo.Items.AddRange(fmNumbers);
				if (selected != null && fmNumbers.Contains(selected))
					combo.SelectedItem = selected;
				else if (fmNumbers.Length > 0)
					combo.SelectedIndex = 0;
			}
		}
		finally
		{
			fillingFmNumbers = false;
		}

		return registrations;
	}

	private void btnIntegrationsConfig_Click(object sender, EventArgs e)
	{
		new IntegrationsEditorDialog().ShowDialog(this);
	}

	private void btnAndroidIntegrationsConfig_Click(object sender, EventArgs e)
	{
		new IntegrationsEditorDialog().ShowDialog(this);
	}
}
