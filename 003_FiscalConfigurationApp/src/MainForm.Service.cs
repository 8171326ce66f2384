/*
 * Event handlers for the main form's service, registrations and reports pages, most of them on one
 * path: build a body from FmData() for the chosen module, await RequestHelper.MakeRequest, stop on
 * a null reply, and then show the reply as lines in txtStatus or as a message. LoadRegistrations
 * fills the grid from RefreshFmNumbers and keeps each registration JObject in its row's Tag.
 * SelectedRegistration, the button-enabling logic and the registration dialogs all read that Tag.
 * LoadNetworkProfiles caches the profiles in networkProfiles for btnSetOFDServer_Click. A long
 * press on the service-info button opens a hidden menu through serviceMenuTimer, and
 * serviceMenuShown tells the following Click to do nothing.
 */
using Commons.Utils;
using FiscalConfigurationApp.Dialogs;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp;

// The "Сервис", "Регистрации" and "Отчёты" pages.
public partial class MainForm
{
	/// <summary>
	/// Position i holds the text shown for licenseStatus i. Values outside 0 to 4 fall back to the
	/// raw value in btnCheckLicense_Click.
	/// </summary>
	private static readonly string[] LicenseStatusNames = { "действует", "льготный период", "истекла", "версия не поддерживается", "заблокирована" };
	/// <summary>
	/// The same lookup as LicenseStatusNames, for licenseServerStatus.
	/// </summary>
	private static readonly string[] LicenseServerStatusNames = { "доступен", "неизвестно", "проверка", "недоступен", "неверный ответ сервера" };

	/// <summary>
	/// Network profiles from commons/getNetworkConfigs: profile name → network settings.
	/// </summary>
	private JObject networkProfiles;

	private void ShowStatus(IEnumerable<string> lines)
	{
		// The whole status text is replaced, one line per entry.
		txtStatus.Text = string.Join(Environment.NewLine, lines);
	}

	/// <summary>
	/// Only a JSON boolean true gives "да". A missing key, a JSON null or a string value all give
	/// "нет".
	/// </summary>
	private static string YesNo(JObject o, string key) => o[key]?.Type == JTokenType.Boolean && (bool)o[key] ? "да" : "нет";

	/// <summary>
	/// A null object, a missing key and a JSON null all show as a dash. Any other token is shown
	/// through ToString, so {"shiftNumber": 5} gives "5".
	/// </summary>
	private static string Value(JToken o, string key)
	{
		var token = o?[key];
		return token == null || token.Type == JTokenType.Null ? "—" : token.ToString();
	}

	// ---- Сервис ----

	private async void btnRestartService_Click(object sender, EventArgs e)
	{
		// An empty context restarts the whole service, so the reply may never come.
		var response = await RequestHelper.MakeRequest(this, "commons/restart/", new JObject(), true, false, false, true);
		// A null reply gives no message here.
		if (response != null)
			ShowInfo("Сервис перезагружен.", null);
	}

	private async void btnGetServiceInfo_Click(object sender, EventArgs e)
	{
		// The timer is stopped on every click, so a short press cannot open the menu after the
		// click has run.
		serviceMenuTimer.Stop();
		// The press that opened the service menu is not also a click.
		if (serviceMenuShown)
		{
			// The flag is cleared so that the next ordinary click works again.
			serviceMenuShown = false;
			return;
		}

		var version = await RequestHelper.MakeRequest(this, "commons/getVersion/", FmData());
		// Without a version reply nothing is shown, but a failed core-info request only falls back
		// to the form's own CoreMode, Platform and SerialNumber values.
		if (version == null)
			return;
		var coreInfo = await RequestHelper.MakeRequest(this, "config/getCoreInfo/", null, false) ?? new JObject();

		ShowStatus(new[]
		{
			"Адрес сервиса: " + (RequestHelper.ServerURL ?? "USB: " + RequestHelper.UsbDevice?.Name),
			"Версия сервиса: " + Value(version, "serviceVersion"),
			"Версия ядра: " + Value(version, "coreVersion"),
			"Ядро: " + (coreInfo["coreMode"]?.ToString() ?? CoreMode),
			"Платформа: " + (coreInfo["platform"]?.ToString() ?? Platform),
			"Серийный номер: " + (coreInfo["serialNumber"]?.ToString() ?? SerialNumber),
		});
	}

	private void btnGetServiceInfo_MouseDown(object sender, MouseEventArgs e)
	{
		// Every press starts from a cleared flag. Stop before Start restarts the countdown, so
		// only an unbroken hold of the left button reaches Tick.
		serviceMenuShown = false;
		if (e.Button == MouseButtons.Left)
		{
			serviceMenuTimer.Stop();
			serviceMenuTimer.Start();
		}
	}

	private void btnGetServiceInfo_MouseLeave(object sender, EventArgs e)
	{
		// Dragging off the button cancels the long press.
		serviceMenuTimer.Stop();
	}

	/// <summary>
	/// Holding "Получить состояние сервиса" down opens the hidden service menu.
	/// </summary>
	private void serviceMenuTimer_Tick(object sender, EventArgs e)
	{
		// The timer is stopped before the modal dialog opens, so it cannot tick again while the
		// dialog is showing. The flag is set first so that the Click which ends this press finds
		// it set.
		serviceMenuTimer.Stop();
		serviceMenuShown = true;
		new ServiceMenuDialog().ShowDialog(this);
	}

	private async void btnReceiveRegistrationStatus_Click(object sender, EventArgs e)
	{
		var response = await RequestHelper.MakeRequest(this, "commons/getRegistrationStatus/", FmData());
		if (response == null)
			return;

		var lines = new List<string>
		{
			"Ядро: " + Value(response, "coreMode"),
			"ФМ настроен: " + YesNo(response, "isFmSetup"),
			"Номер ФМ: " + Value(response, "fmNumber"),
			"Срок действия ФМ: " + Value(response, "fmExpirationDate"),
			"Зарегистрирован: " + YesNo(response, "isRegistered"),
			"РНМ: " + Value(response, "registrationNumber"),
		};
		// Registration details are listed only when the reply carries a registrationData object.
		if (response["registrationData"] is JObject registrationData)
		{
			lines.Add("Компания: " + Value(registrationData, "companyName"));
			lines.Add("ИНН: " + Value(registrationData, "userTIN"));
			lines.Add("Место расчётов: " + Value(registrationData, "place"));
			lines.Add("Адрес: " + Value(registrationData, "address"));
			lines.Add("Кассир: " + Value(registrationData, "cashierName"));
			lines.Add("Дата регистрации: " + Value(registrationData, "date"));
		}
		ShowStatus(lines);
	}

	private async void btnCheckLicense_Click(object sender, EventArgs e)
	{
		var response = await RequestHelper.MakeRequest(this, "commons/getLicenseStatus/", FmData());
		if (response == null)
			return;

		// Only a JSON true counts as valid. Anything else goes on to the detailed failure lines.
		if (response["isLicenseValid"]?.Type == JTokenType.Boolean && (bool)response["isLicenseValid"])
		{
			ShowStatus(new[] { "Лицензия действительна", "Срок действия: " + Value(response, "licenseExpirationDate") });
			return;
		}

		// A missing or non-integer status becomes -1, which fails the bounds test below, so the
		// raw value or a dash is shown. For example, status 2 shows LicenseStatusNames[2], and
		// status 7 shows "7".
		var status = response["licenseStatus"]?.Type == JTokenType.Integer ? (int)response["licenseStatus"] : -1;
		var serverStatus = response["licenseServerStatus"]?.Type == JTokenType.Integer ? (int)response["licenseServerStatus"] : -1;
		ShowStatus(new[]
		{
			"Лицензия недействительна",
			"Состояние: " + (status >= 0 && status < LicenseStatusNames.Length ? LicenseStatusNames[status] : Value(response, "licenseStatus")),
			"Сервер лицензий: " + (serverStatus >= 0 && serverStatus < LicenseServerStatusNames.Length ? LicenseServerStatusNames[serverStatus] : Value(response, "licenseServerStatus")),
			"Сообщение: " + Value(response, "licenseMessage"),
		});
	}

	private async void btnGetNetworkInfo_Click(object sender, EventArgs e)
	{
		var response = await RequestHelper.MakeRequest(this, "commons/getNetworkConfig/", FmData());
		if (response == null)
			return;

		ShowStatus(new[]
		{
			"Адрес ОФД: " + Value(response, "ofdAddress"),
			"Порт ОФД: " + Value(response, "ofdPort"),
			"Адрес REST: " + Value(response, "restUrl"),
			"Адрес проверки чеков: " + Value(response, "receiptUrl"),
			"Сайт проверки чеков: " + Value(response, "receiptWebsite"),
			"Версия ФФД: " + Value(response, "ffdVersion"),
		});
	}

	/// <summary>
	/// Lists the service's network profiles in the OFD server box. Without profiles the box stays
	/// empty and the set button does nothing.
	/// </summary>
	private async Task LoadNetworkProfiles()
	{
		try
		{
			var response = await RequestHelper.MakeRequest(this, "commons/getNetworkConfigs/", FmData(), false);
			// configs maps each profile name to either a settings object or a plain string, and
			// btnSetOFDServer_Click handles both forms.
			networkProfiles = response?["configs"] as JObject;
			// When there are no profiles the method returns before clearing, so items from an
			// earlier load stay in the box.
			if (networkProfiles == null || networkProfiles.Count == 0)
				return;

			cmbOFDServer.Items.Clear();
			cmbOFDServer.Items.AddRange(networkProfiles.Properties().Select(p => (object)p.Name).ToArray());
			// The first profile is selected, so the set button has a choice straight away.
			cmbOFDServer.SelectedIndex = 0;
		}
		catch (Exception ex)
		{
			ShowError(ex);
		}
	}

	private async void btnSetOFDServer_Click(object sender, EventArgs e)
	{
		var selected = cmbOFDServer.SelectedItem?.ToString();
		if (string.IsNullOrEmpty(selected))
			return;
		if (!Confirm($"Установить сервер ОФД «{selected}»? Сервис будет перезапущен."))
			return;

		var data = FmData();
		// For an object profile, every property is copied into the request. DeepClone keeps the
		// request's tokens separate from the cached networkProfiles.
		if (networkProfiles?[selected] is JObject profile)
		{
			foreach (var property in profile.Properties())
				data[property.Name] = property.Value.DeepClone();
		}
		else
		{
			// A profile given as a plain value is sent as the OFD address. If the name is missing
			// from the cache, the name itself is sent as the address.
			data["ofdAddress"] = networkProfiles?[selected]?.ToString() ?? selected;
		}

		// Saving the network settings restarts the service.
		if (await RequestHelper.MakeRequest(this, "commons/setNetworkConfig/", data, true, false, false, true) != null)
			ShowInfo("Сервер ОФД установлен, сервис перезапускается.", null);
	}

	private void cmbFmNumber_SelectedIndexChanged(object sender, EventArgs e)
	{
		// Selection changes made while fillingFmNumbers is set are ignored.
		if (fillingFmNumbers)
			return;

		// The pages that work on this module read its settings again when next shown.
		txtStatus.Clear();
		// The section-counter page is not in this list, because it has its own module combo.
		foreach (var tab in new[] { tabQueueSettings, tabDocumentSettings, tabWindowsModuleSettings, tabAndroidModuleSettings, tabPaymentSystems })
			loadedTabs.Remove(tab);
	}

	private async void btnRefreshFM_Click(object sender, EventArgs e)
	{
		try
		{
			// An exception escaping an async void handler cannot be caught by the caller, so it is
			// shown here.
			await RefreshFmNumbers();
		}
		catch (Exception ex)
		{
			ShowError(ex);
		}
	}

	private async void btnGetShiftState_Click(object sender, EventArgs e)
	{
		var response = await RequestHelper.MakeRequest(this, "shifts/getState/", FmData());
		if (response == null)
			return;

		var lines = new List<string>
		{
			"Смена: " + (Value(response, "dayState") == "1" ? "открыта" : "закрыта"),
			"Номер смены: " + Value(response, "shiftNumber"),
			"Время открытия смены: " + Value(response, "shiftDateTime"),
			"Смена истекла (24 часа): " + YesNo(response, "isShiftExpired"),
		};
		// Each pair maps a reply key to its label. Only keys the reply contains are listed, and
		// they appear in this order.
		var fields = new[]
		{
			("registrationNumber", "РНМ"), ("fmNumber", "Номер ФМ"), ("serialNumber", "Серийный номер"),
			("documentNumber", "Номер документа"), ("billNumber", "Номер чека"),
			("incomeSum", "Сумма в кассе"), ("cashSum", "Наличные"), ("cashlessSum", "Безналичные"),
			("saleNumber", "Продаж"), ("saleSum", "Сумма продаж"),
			("saleReturnNumber", "Возвратов продаж"), ("saleReturnSum", "Сумма возвратов продаж"),
			("purchaseNumber", "Покупок"), ("purchaseSum", "Сумма покупок"),
			("purchaseReturnNumber", "Возвратов покупок"), ("purchaseReturnSum", "Сумма возвратов покупок"),
			("queueSize", "Документов в очереди"), ("dateTime", "Время ядра"),
		};
		lines.AddRange(fields.Where(f => response.ContainsKey(f.Item1)).Select(f => f.Item2 + ": " + Value(response, f.Item1)));
		// A missing or non-array sectionCounters adds no lines, and entries that are not objects
		// are skipped.
		foreach (var counter in (response["sectionCounters"] as JArray ?? new JArray()).OfType<JObject>())
			lines.Add("Счётчик " + Value(counter, "id") + " " + Value(counter, "name") + ": " + Value(counter, "value"));
		ShowStatus(lines);
	}

	private async void btnCloseShift_Click(object sender, EventArgs e)
	{
		// The module number appears in the question only when one is selected.
		if (!Confirm("Закрыть смену" + (string.IsNullOrEmpty(FmNumber) ? string.Empty : " ФМ " + FmNumber) + "?"))
			return;

		if (await RequestHelper.MakeRequest(this, "shifts/closeDay/", FmData(), true, true, true) != null)
			ShowInfo("Смена закрыта.", null);
	}

	// ---- Регистрации ----

	/// <summary>
	/// Reads every module's registration into the grid and refreshes the module lists.
	/// </summary>
	private async Task LoadRegistrations()
	{
		try
		{
			// A null result means the list could not be read, and the grid keeps its current rows.
			var registrations = await RefreshFmNumbers();
			if (registrations == null)
				return;

			grdRegistrations.Rows.Clear();
			foreach (var registration in registrations.OfType<JObject>())
			{
				var registrationData = registration["registrationData"] as JObject;
				int index = grdRegistrations.Rows.Add(
					registration["registrationNumber"]?.ToString(),
					registration["fmNumber"]?.ToString(),
					registrationData?["companyName"]?.ToString(),
					registrationData?["place"]?.ToString(),
					registrationData?["address"]?.ToString());
				// The Tag keeps the whole registration object, which SelectedRegistration and the
				// dialogs read back.
				grdRegistrations.Rows[index].Tag = registration;
			}
			// ClearSelection together with UpdateRegistrationButtons(null) keeps the
			// registered-only buttons disabled until a row is picked.
			grdRegistrations.ClearSelection();
			UpdateRegistrationButtons(null);
		}
		catch (Exception ex)
		{
			ShowError(ex);
		}
	}

	/// <summary>
	/// Gives the first selected row's registration, or null when nothing is selected or the Tag is
	/// not a JObject.
	/// </summary>
	private JObject SelectedRegistration => grdRegistrations.SelectedRows.Count > 0 ? grdRegistrations.SelectedRows[0].Tag as JObject : null;

	private void UpdateRegistrationButtons(JObject registration)
	{
		// Only a JSON boolean true counts as registered. A null registration disables all three
		// buttons.
		var registered = registration?["isRegistered"]?.Type == JTokenType.Boolean && (bool)registration["isRegistered"];
		btnReregister.Enabled = registered;
		btnCloseFN.Enabled = registered;
		btnUpdateRestData.Enabled = registered;
	}

	private void grdRegistrations_RowStateChanged(object sender, DataGridViewRowStateChangedEventArgs e)
	{
		// Mono reports the row's whole new state in StateChanged, not only the changed flag, and
		// SelectedRows may not list the row yet while the event runs, so the row itself is asked.
		UpdateRegistrationButtons(e.Row.Selected ? e.Row.Tag as JObject : SelectedRegistration);
	}

	private async void btnRefreshRegistrations_Click(object sender, EventArgs e)
	{
		await LoadRegistrations();
	}

	/// <summary>
	/// Registers a new fiscal module, or the chosen one if it is set up but not yet registered.
	/// </summary>
	private async void btnRegister_Click(object sender, EventArgs e)
	{
		var registration = SelectedRegistration;
		var registered = registration?["isRegistered"]?.Type == JTokenType.Boolean && (bool)registration["isRegistered"];
		// SerialNumber is passed as the default serial number, which stored registration data may
		// replace.
		using (var dialog = new RegistrationForm(registered ? null : registration, false, SerialNumber))
		{
			if (dialog.ShowDialog(this) == DialogResult.OK)
				await LoadRegistrations();
		}
	}

	private async void btnReregister_Click(object sender, EventArgs e)
	{
		var registration = SelectedRegistration;
		if (registration == null)
			return;

		// The re-registration form reads the registration number and the stored data from this
		// object.
		using (var dialog = new RegistrationForm(registration, true, SerialNumber))
		{
			if (dialog.ShowDialog(this) == DialogResult.OK)
				await LoadRegistrations();
		}
	}

	private async void btnRegisterViaCode_Click(object sender, EventArgs e)
	{
		// An activation code replaces the whole registration form. Only the code is sent.
		using (var dialog = new InputDialog("Код активации", string.Empty))
		{
			if (dialog.ShowDialog(this) != DialogResult.OK)
				return;

			// The service registers in the background; the list shows the result once it is done.
			if (await RequestHelper.MakeRequest(this, "commons/register/", new JObject { ["activationCode"] = dialog.Input }, true, true, true) != null)
			{
				ShowInfo("Регистрация по коду запущена.", null);
				await LoadRegistrations();
			}
		}
	}

	private async void btnCloseFN_Click(object sender, EventArgs e)
	{
		var registration = SelectedRegistration;
		if (registration == null)
			return;

		// The module is taken from the chosen row, not from the module combo behind FmData().
		var fmNumber = registration["fmNumber"]?.ToString();
		if (!Confirm($"Закрыть фискальный модуль {fmNumber}? После закрытия работа с ним будет невозможна."))
			return;

		// The stored cashier name is only the default in the input box. Cancelling it cancels the
		// whole close.
		var cashierName = (registration["registrationData"] as JObject)?["cashierName"]?.ToString() ?? string.Empty;
		using (var dialog = new InputDialog("Имя кассира", cashierName))
		{
			if (dialog.ShowDialog(this) != DialogResult.OK)
				return;
			cashierName = dialog.Input;
		}

		// FmData is given the row's module number so the request targets that module.
		var data = FmData(fmNumber);
		data["registrationNumber"] = registration["registrationNumber"]?.ToString();
		data["cashierName"] = cashierName;
		if (await RequestHelper.MakeRequest(this, "commons/closeFN/", data, true, true, true) != null)
		{
			ShowInfo($"Фискальный модуль {fmNumber} закрыт.", null);
			await LoadRegistrations();
		}
	}

	private async void btnUpdateRestData_Click(object sender, EventArgs e)
	{
		var registration = SelectedRegistration;
		if (registration == null)
			return;

		var data = FmData(registration["fmNumber"]?.ToString());
		data["registrationNumber"] = registration["registrationNumber"]?.ToString();
		if (await RequestHelper.MakeRequest(this, "commons/updateRESTData/", data, true, true, true) != null)
			ShowInfo("Данные обновлены.", null);
	}

	// ---- Отчёты ----

	private async Task PrintReport(string command, JObject data)
	{
		// Every report goes through the same call, and the message appears only when the reply is
		// not null.
		if (await RequestHelper.MakeRequest(this, command, data, true, true, true) != null)
			ShowInfo("Отчёт отправлен на печать.", null);
	}

	private async void btnPrintXReport_Click(object sender, EventArgs e)
	{
		await PrintReport("shifts/printXReport/", FmData());
	}

	private async void btnPrintLastZReport_Click(object sender, EventArgs e)
	{
		await PrintReport("commons/printLastZReport/", FmData());
	}

	private async void btnPrintLastDocument_Click(object sender, EventArgs e)
	{
		await PrintReport("commons/printLastDocument/", FmData());
	}

	private async void btnPrintTotalsReport_Click(object sender, EventArgs e)
	{
		await PrintReport("commons/printTotalsReport/", FmData());
	}

	private async void btnPrintShiftTotalsReport_Click(object sender, EventArgs e)
	{
		// The range starts at midnight of the first day and ends at 23:59:59 of the last day.
		// Choosing the same day for both gives 00:00:00 to 23:59:59 of that day.
		var from = dtReportsFrom.Value.Date;
		// The last day is taken whole.
		var to = dtReportsTo.Value.Date.AddDays(1).AddSeconds(-1);
		// Because of that widening, the check fails only when the start date falls on a later day
		// than the end date.
		if (from > to)
		{
			ShowError(new Exception("Дата начала позже даты окончания."));
			return;
		}

		var data = FmData();
		data["from"] = from.dateToString();
		data["to"] = to.dateToString();
		await PrintReport("commons/printShiftTotalReport/", data);
	}
}
