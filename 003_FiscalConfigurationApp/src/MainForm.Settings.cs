/*
 * Handlers for the counters, queue, document, core, module, service, OPOS and users pages. Each
 * page has a Load method that requests a config/get command and fills its controls through
 * GetText, GetInt and GetBool, which fall back to a default on missing or mistyped values. A
 * matching set handler rebuilds a JObject from the controls and posts it through SaveSettings.
 * Windows and Android share each Load method, which fills one set of controls or the other
 * according to IsAndroid, while each platform has its own set handler. Module-scoped requests
 * start from FmData(). The counters page keeps its payment types and raw counters in fields that
 * EditSectionCounterDialog receives.
 */
using System.Globalization;
using Commons.Utils;
using FiscalConfigurationApp.Dialogs;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp;

// The counters, queue, document, core, module, service, OPOS and user pages.
public partial class MainForm
{
	/// <summary>
	/// The 1C adapter's core box lists the cores in this order.
	/// </summary>
	private static readonly string[] AdapterCoreModes = { "CLOUD", "SMART_CARD", "SOFTWARE_FISCAL", "BLANK", "ESEP" };

	/// <summary>
	/// The same 24-hour format is used both to read and to write the auto-close time, with the
	/// invariant culture, for example "08:30".
	/// </summary>
	private const string TimeFormat = "HH:mm";

	/// <summary>
	/// A parsed time is moved onto today's date. An empty or unparsable value, such as "25:00",
	/// gives today at midnight.
	/// </summary>
	private static DateTime ParseTime(string text)
	{
		return DateTime.TryParseExact(text, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
			? DateTime.Today.Add(time.TimeOfDay)
			: DateTime.Today;
	}

	/// <summary>
	/// A null object, a missing key and a JSON null all give an empty string. Any other token gives
	/// its ToString, so 42 gives "42".
	/// </summary>
	private static string GetText(JObject o, string key) => o?[key] == null || o[key].Type == JTokenType.Null ? string.Empty : o[key].ToString();

	/// <summary>
	/// Only a JSON integer is read. A float, a string such as "5" or a missing key gives
	/// defaultValue.
	/// </summary>
	private static int GetInt(JObject o, string key, int defaultValue) =>
		o?[key]?.Type == JTokenType.Integer ? (int)o[key] : defaultValue;

	/// <summary>
	/// Setting NumericUpDown.Value outside Minimum to Maximum throws ArgumentOutOfRangeException,
	/// so service values are pinned to the range first. A value above Maximum becomes Maximum.
	/// </summary>
	private static decimal Clamp(NumericUpDown control, decimal value) => Math.Max(control.Minimum, Math.Min(control.Maximum, value));

	/// <summary>
	/// The success message appears only for a non-null reply, and each caller can supply its own
	/// text.
	/// </summary>
	private async Task SaveSettings(string command, JObject data, string message = "Настройки установлены.")
	{
		if (await RequestHelper.MakeRequest(this, command, data) != null)
			ShowInfo(message, null);
	}

	// ---- Счётчики ----

	private IDictionary<int, string> sectionPaymentTypes = new Dictionary<int, string>();
	/// <summary>
	/// Replaced on each load and handed to EditSectionCounterDialog along with the payment-type
	/// names.
	/// </summary>
	private JArray sectionCounters = new JArray();

	private string SectionCountersFmNumber => cmbSectionCountersFmNumber.SelectedItem as string;

	public async Task LoadSectionCounters()
	{
		try
		{
			var response = await RequestHelper.MakeRequest(this, "config/getSectionCounters/", FmData(SectionCountersFmNumber));
			if (response == null)
				return;

			// The id-to-name map labels the payment-type column. A repeated id makes ToDictionary
			// throw, and the catch below shows the error before the grid is touched.
			sectionPaymentTypes = Helper.getArray(response, "paymentTypes").OfType<JObject>()
				.ToDictionary(t => Helper.getInt(t, "id"), t => Helper.getString(t, "name"));
			sectionCounters = Helper.getArray(response, "sectionCounters");

			grdSectionCounters.Rows.Clear();
			foreach (var counter in sectionCounters.OfType<JObject>())
			{
				// A missing payment type becomes -1, and an id with no name in the map is shown as
				// its number.
				var paymentType = GetInt(counter, "paymentType", -1);
				int index = grdSectionCounters.Rows.Add(GetText(counter, "id"), GetText(counter, "name"),
					sectionPaymentTypes.TryGetValue(paymentType, out var name) ? name : paymentType.ToString());
				grdSectionCounters.Rows[index].Tag = counter;
			}
			grdSectionCounters.ClearSelection();
			// Edit and delete stay disabled until a row is selected.
			btnEditSectionCounter.Enabled = false;
			btnDeleteSectionCounter.Enabled = false;
		}
		catch (Exception ex)
		{
			ShowError(ex);
		}
	}

	private JObject SelectedSectionCounter => grdSectionCounters.SelectedRows.Count > 0 ? grdSectionCounters.SelectedRows[0].Tag as JObject : null;

	private void grdSectionCounters_RowStateChanged(object sender, DataGridViewRowStateChangedEventArgs e)
	{
		// As for the registrations: Mono puts the row's whole state in StateChanged.
		var selected = e.Row.Selected || SelectedSectionCounter != null;
		btnEditSectionCounter.Enabled = selected;
		btnDeleteSectionCounter.Enabled = selected;
	}

	private async void cmbSectionCountersFmNumber_SelectedIndexChanged(object sender, EventArgs e)
	{
		// The page reloads only if it has already been shown, so a first visit loads it then.
		// Programmatic fills of the combo are ignored.
		if (!fillingFmNumbers && loadedTabs.Contains(tabSectionCounters))
			await LoadSectionCounters();
	}

	private async void btnRefreshSectionCounters_Click(object sender, EventArgs e)
	{
		await LoadSectionCounters();
	}

	// The dialog saves the counter itself and reloads the list.
	private void btnAddSectionCounter_Click(object sender, EventArgs e)
	{
		new EditSectionCounterDialog(SectionCountersFmNumber, null, sectionPaymentTypes, sectionCounters).ShowDialog(this);
	}

	private void btnEditSectionCounter_Click(object sender, EventArgs e)
	{
		var counter = SelectedSectionCounter;
		if (counter != null)
			new EditSectionCounterDialog(SectionCountersFmNumber, counter, sectionPaymentTypes, sectionCounters).ShowDialog(this);
	}

	private async void btnDeleteSectionCounter_Click(object sender, EventArgs e)
	{
		var counter = SelectedSectionCounter;
		if (counter == null || !Confirm($"Точно хотите удалить счётчик '{counter["name"]}'?"))
			return;

		var data = FmData(SectionCountersFmNumber);
		// The id token is copied as it is, keeping its JSON type.
		data["id"] = counter["id"];
		await RequestHelper.MakeRequest(this, "config/deleteSectionCounter/", data);
		// The list is reloaded even when the delete request returns null, so the grid shows what
		// the service holds.
		await LoadSectionCounters();
	}

	// ---- Настройки очереди ----

	private async Task LoadQueueSettings()
	{
		try
		{
			var response = await RequestHelper.MakeRequest(this, "config/getQueueSettings/", FmData());
			if (response != null)
				chkLocalQueue.Checked = GetBool(response, "useLocalQueue", false);
		}
		catch (Exception ex)
		{
			ShowError(ex);
		}
	}

	private async void btnResetQueueSettings_Click(object sender, EventArgs e)
	{
		await LoadQueueSettings();
	}

	private async void btnSetQueueSettings_Click(object sender, EventArgs e)
	{
		var data = FmData();
		data["useLocalQueue"] = chkLocalQueue.Checked;
		await SaveSettings("config/setQueueSettings/", data);
	}

	private async void btnLoadTesting_Click(object sender, EventArgs e)
	{
		if (!Confirm("Запустить тест на заполнение очереди? Сервис поставит в очередь тестовые документы."))
			return;

		var response = await RequestHelper.MakeRequest(this, "config/runQueueLoadTest/", FmData(), true, true, true);
		// The service's own message is preferred, with a generic text when it is empty.
		if (response != null)
			ShowInfo(string.IsNullOrEmpty(GetText(response, "message")) ? "Тест выполнен." : GetText(response, "message"), null);
	}

	// ---- Настройки документов ----

	private async Task LoadDocumentSettings()
	{
		try
		{
			var response = await RequestHelper.MakeRequest(this, "config/getDocumentSettings/", FmData());
			if (response == null)
				return;

			// Both server combos get the same list of upload servers from the reply.
			var servers = Helper.getArray(response, "receiptUploadServers").Select(t => (object)t.ToString()).ToArray();
			foreach (var combo in new[] { cmbGlobalBillServerUrl, cmbFmBillServerUrl })
			{
				combo.Items.Clear();
				combo.Items.AddRange(servers);
			}

			chkLogDocumentData.Checked = GetBool(response, "logDocumentData", false);
			chkLogTransportData.Checked = GetBool(response, "logTransportData", false);
			chkUseTotalCounters.Checked = GetBool(response, "useTotalCounters", false);
			chkGlobalUploadBills.Checked = GetBool(response, "receiptUploadEnabled", false);
			cmbGlobalBillServerUrl.Text = GetText(response, "receiptUploadServer");

			// The module's own settings, when it has them, win over the common ones.
			var fmSettings = response["fmSettings"] as JObject;
			grpWindowsDocumentSettings.Text = string.IsNullOrEmpty(FmNumber) ? "ФМ" : "ФМ " + FmNumber;
			// The box reflects whether the module has settings of its own. With fmSettings null,
			// GetBool and GetText give false and empty text.
			chkFmBillQueueSettings.Checked = fmSettings != null;
			chkFmUploadBills.Checked = GetBool(fmSettings, "receiptUploadEnabled", false);
			cmbFmBillServerUrl.Text = GetText(fmSettings, "receiptUploadServer");
			// Setting Checked to the value it already has raises no CheckedChanged, so the handler
			// is called directly to update the enabled state.
			chkFmBillQueueSettings_CheckedChanged(chkFmBillQueueSettings, EventArgs.Empty);
		}
		catch (Exception ex)
		{
			ShowError(ex);
		}
	}

	private void chkFmBillQueueSettings_CheckedChanged(object sender, EventArgs e)
	{
		// The module-specific controls and their label are usable only while the module's own
		// settings are switched on.
		chkFmUploadBills.Enabled = chkFmBillQueueSettings.Checked;
		cmbFmBillServerUrl.Enabled = chkFmBillQueueSettings.Checked;
		label18.Enabled = chkFmBillQueueSettings.Checked;
	}

	private async void btnResetDocumentSettings_Click(object sender, EventArgs e)
	{
		await LoadDocumentSettings();
	}

	private async void btnSetDocumentSettings_Click(object sender, EventArgs e)
	{
		var data = FmData();
		data["logDocumentData"] = chkLogDocumentData.Checked;
		data["logTransportData"] = chkLogTransportData.Checked;
		data["useTotalCounters"] = chkUseTotalCounters.Checked;
		data["receiptUploadEnabled"] = chkGlobalUploadBills.Checked;
		data["receiptUploadServer"] = cmbGlobalBillServerUrl.Text.Trim();
		// Null drops the module's own settings, so the common ones apply to it again. Android has
		// no such settings and leaves the key out.
		if (grpWindowsDocumentSettings.Visible)
		{
			data["fmSettings"] = chkFmBillQueueSettings.Checked
				? new JObject
				{
					["receiptUploadEnabled"] = chkFmUploadBills.Checked,
					["receiptUploadServer"] = cmbFmBillServerUrl.Text.Trim(),
				}
				: null;
		}
		await SaveSettings("config/setDocumentSettings/", data);
	}

	private async void btnClearBillQueue_Click(object sender, EventArgs e)
	{
		if (!Confirm("Очистить очередь отправки чеков? Неотправленные чеки не будут отправлены на сервер."))
			return;

		if (await RequestHelper.MakeRequest(this, "config/clearBillQueue/", FmData()) != null)
			ShowInfo("Очередь чеков очищена.", null);
	}

	// ---- Настройки ядра ----

	private async Task LoadCoreSettings()
	{
		try
		{
			// No FmData is sent, because core settings apply to the whole service.
			var response = await RequestHelper.MakeRequest(this, "config/getCoreSettings/");
			if (response == null)
				return;

			// A missing coreSettings gives an empty object, so every control falls back to its
			// default.
			var settings = response["coreSettings"] as JObject ?? new JObject();
			if (IsAndroid)
			{
				chkEnablePayMob.Checked = GetBool(settings, "enablePayMob", false);
				txtPayMobPassword.Text = GetText(settings, "payMobPassword");
				cmbPayMobService.Text = GetText(settings, "payMobService");
				var serverId = GetText(settings, "payMobServerId");
				// An empty server id selects entry 0, and btnSetAndroidCoreSettings_Click sends
				// entry 0 back as an empty string.
				if (string.IsNullOrEmpty(serverId))
					cmbPayMobServerId.SelectedIndex = 0;
				else
					cmbPayMobServerId.Text = serverId;
				chkPayMobFullRefunds.Checked = GetBool(settings, "payMobFullRefunds", false);
			}
			else
			{
				chkInternetTime.Checked = GetBool(settings, "useInternetTime", false);
				cmbTimeServer.Text = GetText(settings, "internetTimeServer");
				chkWindowsUseSsl.Checked = GetBool(settings, "sslEnabled", false);
				// 443 is used when the reply has no integer port.
				nmbWindowsSslPort.Value = Clamp(nmbWindowsSslPort, GetInt(settings, "sslPort", 443));
				chkWindowsForceFmNumbers.Checked = GetBool(settings, "forceFmNumbers", false);
			}
		}
		catch (Exception ex)
		{
			ShowError(ex);
		}
	}

	private async void btnResetWindowsCoreSettings_Click(object sender, EventArgs e)
	{
		await LoadCoreSettings();
	}

	private async void btnResetAndroidCoreSettings_Click(object sender, EventArgs e)
	{
		await LoadCoreSettings();
	}

	private async void btnSetWindowsCoreSettings_Click(object sender, EventArgs e)
	{
		var settings = new JObject
		{
			["useInternetTime"] = chkInternetTime.Checked,
			["internetTimeServer"] = cmbTimeServer.Text.Trim(),
			["sslEnabled"] = chkWindowsUseSsl.Checked,
			["sslPort"] = (int)nmbWindowsSslPort.Value,
			["forceFmNumbers"] = chkWindowsForceFmNumbers.Checked,
		};
		// The settings are wrapped under coreSettings, as in the get reply.
		await SaveSettings("config/setCoreSettings/", new JObject { ["coreSettings"] = settings },
			"Настройки установлены. Они вступят в силу после перезапуска сервиса.");
	}

	private async void btnSetAndroidCoreSettings_Click(object sender, EventArgs e)
	{
		var settings = new JObject
		{
			["enablePayMob"] = chkEnablePayMob.Checked,
			["payMobPassword"] = txtPayMobPassword.Text.Trim(),
			["payMobService"] = cmbPayMobService.Text.Trim(),
			// Index 0 is "(по умолчанию)".
			["payMobServerId"] = cmbPayMobServerId.SelectedIndex == 0 ? string.Empty : cmbPayMobServerId.Text.Trim(),
			["payMobFullRefunds"] = chkPayMobFullRefunds.Checked,
		};
		await SaveSettings("config/setCoreSettings/", new JObject { ["coreSettings"] = settings });
	}

	private async void btnSynchronizeNTP_Click(object sender, EventArgs e)
	{
		var response = await RequestHelper.MakeRequest(this, "config/synchronizeTime/",
			new JObject { ["internetTimeServer"] = cmbTimeServer.Text.Trim() }, true, true, false);
		if (response != null)
			ShowInfo("Время синхронизировано" + (string.IsNullOrEmpty(GetText(response, "dateTime")) ? "." : ": " + GetText(response, "dateTime")), null);
	}

	// ---- Настройки модуля ----

	private async Task LoadModuleSettings()
	{
		try
		{
			var response = await RequestHelper.MakeRequest(this, "config/getModuleSettings/", FmData());
			if (response == null)
				return;

			if (IsAndroid)
			{
				chkAndroidAutoWithdrawal.Checked = GetBool(response, "autoWithdrawal", false);
				chkAndroidUseTotalsInZX.Checked = GetBool(response, "useTotalsInZX", false);
				chkAndroidAutoClose.Checked = GetBool(response, "autoCloseShift", false);
				dtAndroidAutoCloseTime.Value = ParseTime(GetText(response, "autoCloseShiftTime"));
				// 30 days is used when the reply has no integer value, and the result is clamped
				// to the control's range.
				nmbAndroidArchiveDocumentsDays.Value = Clamp(nmbAndroidArchiveDocumentsDays, GetInt(response, "archiveDocumentsDays", 30));
			}
			else
			{
				chkWindowsAutoWithdrawal.Checked = GetBool(response, "autoWithdrawal", false);
				chkWindowsUseTotalsInZX.Checked = GetBool(response, "useTotalsInZX", false);
				chkWindowsAutoClose.Checked = GetBool(response, "autoCloseShift", false);
				dtWindowsAutoCloseTime.Value = ParseTime(GetText(response, "autoCloseShiftTime"));
				chkWindowsDisallowZeroReceipts.Checked = GetBool(response, "disallowZeroReceipts", false);
				chkWindowsAutoSelectTaxMode.Checked = GetBool(response, "autoSelectTaxMode", false);
				chkEsepDisableRestart.Checked = GetBool(response, "disableRestart", false);

				// -1 is "not set": the registration's calculation type applies.
				var calcTypes = new List<KeyValuePair<int, string>> { new KeyValuePair<int, string>(-1, "(по умолчанию)") };
				calcTypes.AddRange(Helper.getArray(response, "calcItems").OfType<JObject>()
					.Select(t => new KeyValuePair<int, string>(Helper.getInt(t, "bitNumber"), Helper.getString(t, "name"))));
				cmbWindowsDefaultCalcType.DataSource = calcTypes;
				var defaultCalcType = GetInt(response, "defaultCalcType", -1);
				// A stored calculation type that is not in the list falls back to -1. For example,
				// a stored 7 with no item whose bitNumber is 7 selects the default entry.
				cmbWindowsDefaultCalcType.SelectedValue = calcTypes.Any(t => t.Key == defaultCalcType) ? defaultCalcType : -1;
			}
		}
		catch (Exception ex)
		{
			ShowError(ex);
		}
	}

	private async void btnResetWindowsModuleSettings_Click(object sender, EventArgs e)
	{
		await LoadModuleSettings();
	}

	private async void btnResetAndroidModuleSettings_Click(object sender, EventArgs e)
	{
		await LoadModuleSettings();
	}

	private async void btnSetWindowsModuleSettings_Click(object sender, EventArgs e)
	{
		var data = FmData();
		data["autoWithdrawal"] = chkWindowsAutoWithdrawal.Checked;
		data["useTotalsInZX"] = chkWindowsUseTotalsInZX.Checked;
		data["autoCloseShift"] = chkWindowsAutoClose.Checked;
		data["autoCloseShiftTime"] = dtWindowsAutoCloseTime.Value.ToString(TimeFormat, CultureInfo.InvariantCulture);
		data["disallowZeroReceipts"] = chkWindowsDisallowZeroReceipts.Checked;
		data["autoSelectTaxMode"] = chkWindowsAutoSelectTaxMode.Checked;
		// Anything other than an int SelectedValue is sent as -1, the "not set" value.
		data["defaultCalcType"] = cmbWindowsDefaultCalcType.SelectedValue is int calcType ? calcType : -1;
		// disableRestart is sent only while its checkbox is visible. Otherwise the key is left
		// out.
		if (chkEsepDisableRestart.Visible)
			data["disableRestart"] = chkEsepDisableRestart.Checked;
		await SaveSettings("config/setModuleSettings/", data);
	}

	private async void btnSetAndroidModuleSettings_Click(object sender, EventArgs e)
	{
		var data = FmData();
		data["autoWithdrawal"] = chkAndroidAutoWithdrawal.Checked;
		data["useTotalsInZX"] = chkAndroidUseTotalsInZX.Checked;
		data["autoCloseShift"] = chkAndroidAutoClose.Checked;
		data["autoCloseShiftTime"] = dtAndroidAutoCloseTime.Value.ToString(TimeFormat, CultureInfo.InvariantCulture);
		data["archiveDocumentsDays"] = (int)nmbAndroidArchiveDocumentsDays.Value;
		await SaveSettings("config/setModuleSettings/", data);
	}

	// ---- Пользователи ----

	private async Task LoadUsers()
	{
		try
		{
			var response = await RequestHelper.MakeRequest(this, "config/getUsers/");
			if (response == null)
				return;

			grdUsers.Rows.Clear();
			foreach (var user in Helper.getArray(response, "users").OfType<JObject>())
			{
				int index = grdUsers.Rows.Add(GetText(user, "id"), GetText(user, "name"),
					string.Join(", ", (user["roles"] as JArray ?? new JArray()).Select(r => r["type"]?.ToString())));
				grdUsers.Rows[index].Tag = user;
			}
			grdUsers.ClearSelection();
			btnEditUser.Enabled = false;
			btnDeleteUser.Enabled = false;
		}
		catch (Exception ex)
		{
			ShowError(ex);
		}
	}

	private async void btnRefreshUsers_Click(object sender, EventArgs e)
	{
		await LoadUsers();
	}

	private async void btnAddUser_Click(object sender, EventArgs e)
	{
		var dialog = new EditUserDialog(null);
		// The list is reloaded only when the dialog ends with OK.
		if (dialog.ShowDialog(this) == DialogResult.OK)
			await LoadUsers();
	}

	// ---- Настройки сервиса ----

	private async Task LoadServiceSettings()
	{
		try
		{
			var response = await RequestHelper.MakeRequest(this, "config/getServiceSettings/");
			if (response == null)
				return;

			if (IsAndroid)
			{
				// Backups default to on when the reply omits the value, unlike the other switches.
				chkAndroidUseBackups.Checked = GetBool(response, "useAutomaticBackups", true);
				chkAndroidEnableBlankCore.Checked = GetBool(response, "enableBlankCore", false);
				// The Android reply stops here and leaves the Windows controls untouched.
				return;
			}

			chkAutomaticWindowsServiceUpdates.Checked = GetBool(response, "automaticUpdates", false);
			var adapter = response["1cAdapterSettings"] as JObject;
			chkEnable1CAdapter.Checked = GetBool(adapter, "enabled", false);
			// An unknown or missing core gives IndexOf -1, which leaves the combo unselected.
			// Saving then demands a choice if the adapter is enabled.
			cmb1CAdapterCore.SelectedIndex = Array.IndexOf(AdapterCoreModes, GetText(adapter, "core"));
			// 4448 is used when the reply has no integer port.
			txt1CAdapterPort.Value = Clamp(txt1CAdapterPort, GetInt(adapter, "port", 4448));
			chkUseBackups.Checked = GetBool(response, "useAutomaticBackups", true);
			chkEnableBlankCore.Checked = GetBool(response, "enableBlankCore", false);
			chkEnableEsepCore.Checked = GetBool(response, "enableEsepCore", false);
			chkDisableRequestQueue.Checked = GetBool(response, "disableRequestQueue", false);
		}
		catch (Exception ex)
		{
			ShowError(ex);
		}
	}

	private async void btnResetWindowsServiceSettings_Click(object sender, EventArgs e)
	{
		await LoadServiceSettings();
	}

	private async void btnResetAndroidServiceSettings_Click(object sender, EventArgs e)
	{
		await LoadServiceSettings();
	}

	private async void btnSetWindowsServiceSettings_Click(object sender, EventArgs e)
	{
		// An enabled adapter needs a core. A disabled one may be saved without a core, and it is
		// then sent as null.
		if (chkEnable1CAdapter.Checked && cmb1CAdapterCore.SelectedIndex < 0)
		{
			ShowError(new Exception("Выберите ядро для адаптера 1C."));
			return;
		}

		var data = new JObject
		{
			["automaticUpdates"] = chkAutomaticWindowsServiceUpdates.Checked,
			["1cAdapterSettings"] = new JObject
			{
				["enabled"] = chkEnable1CAdapter.Checked,
				["core"] = cmb1CAdapterCore.SelectedIndex >= 0 ? AdapterCoreModes[cmb1CAdapterCore.SelectedIndex] : null,
				["port"] = (int)txt1CAdapterPort.Value,
			},
			["useAutomaticBackups"] = chkUseBackups.Checked,
			["enableBlankCore"] = chkEnableBlankCore.Checked,
			["enableEsepCore"] = chkEnableEsepCore.Checked,
			["disableRequestQueue"] = chkDisableRequestQueue.Checked,
		};
		await SaveSettings("config/setServiceSettings/", data, "Настройки установлены. Они вступят в силу после перезапуска сервиса.");
	}

	private async void btnSetAndroidServiceSettings_Click(object sender, EventArgs e)
	{
		var data = new JObject
		{
			["useAutomaticBackups"] = chkAndroidUseBackups.Checked,
			["enableBlankCore"] = chkAndroidEnableBlankCore.Checked,
		};
		await SaveSettings("config/setServiceSettings/", data, "Настройки установлены. Они вступят в силу после перезапуска сервиса.");
	}

	private async Task CreateBackup()
	{
		// The uuid from the reply, when present, is added to the message.
		var response = await RequestHelper.MakeRequest(this, "config/createBackup/", FmData(), true, true, true);
		if (response != null)
			ShowInfo("Бэкап создан" + (string.IsNullOrEmpty(GetText(response, "uuid")) ? "." : ": " + GetText(response, "uuid")), null);
	}

	private async void btnCreateBackup_Click(object sender, EventArgs e)
	{
		await CreateBackup();
	}

	private async void btnAndroidCreateBackup_Click(object sender, EventArgs e)
	{
		await CreateBackup();
	}

	private async void btnCheckWindowsForUpdates_Click(object sender, EventArgs e)
	{
		var response = await RequestHelper.MakeRequest(this, "config/checkForUpdates/", null, true, true, true);
		if (response == null)
			return;

		var message = GetText(response, "message");
		// A message from the service wins. Otherwise hasUpdate picks between the two texts.
		if (string.IsNullOrEmpty(message))
			message = GetBool(response, "hasUpdate", false)
				? "Доступно обновление " + GetText(response, "version") + "."
				: "Установлена последняя версия сервиса.";
		ShowInfo(message, null);
	}

	// ---- Настройки OPOS ----

	private async Task LoadOPOSSettings()
	{
		try
		{
			// -1 is "no sales tax".
			var rates = new List<KeyValuePair<int, string>> { new KeyValuePair<int, string>(-1, "(без НСП)") };
			// stRates is read as it stands now, so btnRefreshOPOSDriver_Click reloads it first.
			rates.AddRange(stRates.Select(t => new KeyValuePair<int, string>(t.Code, t.ToString())));
			// The rate list is bound before the request, so the combo offers its choices even when
			// the request fails.
			cmbOPOSStRate.DataSource = rates;

			var response = await RequestHelper.MakeRequest(this, "config/getOPOSSettings/");
			if (response == null)
				return;

			chkUseOPOSDriver.Checked = GetBool(response, "enabled", false);
			txtOPOSServiceURL.Text = GetText(response, "serviceUrl");
			txtOPOSFmNumber.Text = GetText(response, "fmNumber");
			var stRate = GetInt(response, "stRate", -1);
			// A stored rate that is not in the list selects "(без НСП)".
			cmbOPOSStRate.SelectedValue = rates.Any(t => t.Key == stRate) ? stRate : -1;
			var charset = GetText(response, "charset");
			// An empty charset selects entry 0, and an unknown one also lands on 0 because IndexOf
			// gives -1 and Math.Max raises it to 0.
			cmbOPOSCharset.SelectedIndex = string.IsNullOrEmpty(charset) ? 0 : Math.Max(0, cmbOPOSCharset.Items.IndexOf(charset));
		}
		catch (Exception ex)
		{
			ShowError(ex);
		}
	}

	private async void btnRefreshOPOSDriver_Click(object sender, EventArgs e)
	{
		// Tax rates are reloaded first because LoadOPOSSettings builds its rate list from stRates.
		await LoadTaxRates();
		await LoadOPOSSettings();
	}

	private async void btnSetupOPOSDriver_Click(object sender, EventArgs e)
	{
		var data = new JObject
		{
			["enabled"] = chkUseOPOSDriver.Checked,
			["serviceUrl"] = txtOPOSServiceURL.Text.Trim(),
			["fmNumber"] = txtOPOSFmNumber.Text.Trim(),
			["stRate"] = cmbOPOSStRate.SelectedValue is int stRate ? stRate : -1,
			// Index 0 is "(по умолчанию)".
			["charset"] = cmbOPOSCharset.SelectedIndex > 0 ? cmbOPOSCharset.SelectedItem.ToString() : string.Empty,
		};
		await SaveSettings("config/setOPOSSettings/", data, "Драйвер OPOS настроен.");
	}

	private void btnOPOSSetCurrentURL_Click(object sender, EventArgs e)
	{
		// A null ServerURL, as on a USB connection, leaves the field empty.
		txtOPOSServiceURL.Text = RequestHelper.ServerURL ?? string.Empty;
	}

	private void btnOPOSSetCurrentFmNumber_Click(object sender, EventArgs e)
	{
		// The module number comes from the main module combo. With none selected, the field is
		// cleared.
		txtOPOSFmNumber.Text = FmNumber ?? string.Empty;
	}
}
