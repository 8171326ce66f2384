/*
 * Two settings pages. Printer settings for the chosen FM number are read into `printers`, one JSON
 * entry per class, and the class combo is built from its keys. ShowPrinterPanel swaps the class's
 * settings panel in and out, and on each switch it first stores the outgoing panel's config back
 * into `printers`. "Установить" sends the chosen class with the panel's config laid over a copy of
 * the stored one, plus the page's template and flags, and keeps that config after a successful
 * reply. The font dialog edits the stored config directly, the nested form edits print templates,
 * and the smart card part reads and sets the card reader and the list of external readers.
 */
using Commons.Utils;
using FiscalConfigurationApp.Controls;
using FiscalConfigurationApp.Dialogs;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp;

// The "Принтер" and "Смарт-карта" pages.
public partial class MainForm
{
	/// <summary>
	/// Display names by class key. A class missing here is shown by its raw key (see
	/// PrinterClassItem.ToString).
	/// </summary>
	private static readonly Dictionary<string, string> PrinterClassNames = new Dictionary<string, string>
	{
		["windows_generic"] = "Принтер Windows",
		["shtrikh_m"] = "Штрих-М",
		["atol"] = "АТОЛ",
		["esc_pos"] = "ESC/POS",
		["tcp"] = "Сетевой принтер",
		["bluetooth"] = "Bluetooth-принтер",
		["log"] = "Печать в лог",
		["virtual"] = "Без принтера",
		["bitmap"] = "Печать в изображения",
	};

	/// <summary>
	/// Combo item holding a class key. For "atol" it displays "АТОЛ (atol)", and for an unlisted
	/// "foo" just "foo".
	/// </summary>
	private class PrinterClassItem
	{
		public PrinterClassItem(string printerClass)
		{
			Class = printerClass;
		}

		public string Class { get; }

		public override string ToString() => PrinterClassNames.TryGetValue(Class, out var name) ? name + " (" + Class + ")" : Class;
	}

	/// <summary>
	/// Per printer class, as config/getPrinterSettings gave it: {class, options, config}. The
	/// config is kept up to date with the panel's edits when the class is switched, so they are
	/// not lost before "Установить".
	/// </summary>
	private readonly Dictionary<string, JObject> printers = new Dictionary<string, JObject>();

	/// <summary>
	/// Class whose panel is on screen. Nulling it makes the next selection rebuild the panel even
	/// for the same class.
	/// </summary>
	private string currentPrinterClass;
	/// <summary>
	/// Null when the shown class has no panel of its own; readers of the panel's config then skip
	/// it.
	/// </summary>
	private IPrinterControl currentPrinterControl;

	/// <summary>
	/// Null when nothing, or a non-string item, is selected.
	/// </summary>
	private string PrinterFmNumber => cmbPrinterFmNumber.SelectedItem as string;

	private async Task LoadPrinterSettings()
	{
		try
		{
			var response = await RequestHelper.MakeRequest(this, "config/getPrinterSettings/", FmData(PrinterFmNumber));
			if (response == null)
				return;

			printers.Clear();
			foreach (var printer in Helper.getArray(response, "printers").OfType<JObject>())
				printers[Helper.getString(printer, "class")] = printer;

			var printerClass = response["printerClass"]?.ToString();
			// The active class gets an empty entry when the service listed no settings for it, so
			// it can still be selected.
			if (!string.IsNullOrEmpty(printerClass) && !printers.ContainsKey(printerClass))
				printers[printerClass] = new JObject { ["class"] = printerClass };

			// The panel is rebuilt for the freshly read settings even if the class stays the same.
			currentPrinterClass = null;
			cmbPrinterClass.Items.Clear();
			cmbPrinterClass.Items.AddRange(printers.Keys.Select(t => (object)new PrinterClassItem(t)).ToArray());
			// Setting SelectedItem fires cmbPrinterClass_SelectedIndexChanged, which builds the
			// panel because currentPrinterClass was nulled.
			cmbPrinterClass.SelectedItem = cmbPrinterClass.Items.Cast<PrinterClassItem>().FirstOrDefault(t => t.Class == printerClass);
			// With no matching class nothing is selected and no event builds a panel, so the old
			// one is removed here. Since currentPrinterClass is already null, the stale panel's
			// config is not saved.
			if (cmbPrinterClass.SelectedIndex < 0)
				ShowPrinterPanel(null);

			var template = response["printerBillTemplate"]?.ToString();
			// No template selects index 0, the default entry.
			if (string.IsNullOrEmpty(template))
				cmbBillTemplate.SelectedIndex = 0;
			else
				cmbBillTemplate.Text = template;

			// Only a JSON integer is read; a missing or non-integer value becomes 0. The result is
			// then clamped into the control's Minimum..Maximum, so 0 rises to Minimum when that is
			// above 0.
			txtReceiptCopies.Value = Math.Max(txtReceiptCopies.Minimum, Math.Min(txtReceiptCopies.Maximum, response["receiptCopies"]?.Type == JTokenType.Integer ? (int)response["receiptCopies"] : 0));
			chkUsePrintQueue.Checked = GetBool(response, "usePrintQueue", true);
			chkUsePrintBuffer.Checked = GetBool(response, "usePrintBuffer", false);
			chkPrinterUseCashDrawer.Checked = GetBool(response, "useCashDrawer", false);
			chkWindowsPrintToBitmap.Checked = GetBool(response, "printToBitmaps", false);
		}
		catch (Exception ex)
		{
			ShowError(ex);
		}
	}

	/// <summary>
	/// Only a real JSON boolean counts. A string "true" or a missing key gives defaultValue.
	/// </summary>
	private static bool GetBool(JObject o, string key, bool defaultValue) =>
		o?[key]?.Type == JTokenType.Boolean ? (bool)o[key] : defaultValue;

	private async void cmbPrinterFmNumber_SelectedIndexChanged(object sender, EventArgs e)
	{
		// No reload while the FM number list is being refilled, or before this tab has loaded
		// once.
		if (!fillingFmNumbers && loadedTabs.Contains(tabPrinterSettings))
			await LoadPrinterSettings();
	}

	private async void btnResetPrinter_Click(object sender, EventArgs e)
	{
		await LoadPrinterSettings();
	}

	/// <summary>
	/// Shows the settings panel of the chosen printer class. The bill template box shares this
	/// handler, and changes nothing as long as the class stays the same.
	/// </summary>
	private void cmbPrinterClass_SelectedIndexChanged(object sender, EventArgs e)
	{
		var printerClass = (cmbPrinterClass.SelectedItem as PrinterClassItem)?.Class;
		// Null covers an empty selection while the items are refilled.
		if (printerClass == null || printerClass == currentPrinterClass)
			return;

		ShowPrinterPanel(printerClass);
	}

	private void ShowPrinterPanel(string printerClass)
	{
		// The edits made for the previous class are kept for when it is picked again.
		if (currentPrinterControl != null && currentPrinterClass != null && printers.TryGetValue(currentPrinterClass, out var previous))
		{
			try
			{
				// GetConfig writes over a clone, and the clone replaces the stored config only if
				// it succeeds. If GetConfig throws, the stored config stays unchanged and the
				// error is swallowed. Keys the panel does not write, such as the font keys, are
				// kept.
				var config = (previous["config"] as JObject)?.DeepClone() as JObject ?? new JObject();
				currentPrinterControl.GetConfig(config);
				previous["config"] = config;
			}
			catch
			{
			}
		}

		// The controls are copied to an array first because disposing a child removes it from the
		// collection being walked.
		foreach (Control control in pnlPrinterSettings.Controls.Cast<Control>().ToArray())
			control.Dispose();
		pnlPrinterSettings.Controls.Clear();
		currentPrinterControl = null;
		currentPrinterClass = printerClass;
		if (printerClass == null)
			return;

		Control panel;
		switch (printerClass)
		{
			case "windows_generic":
				panel = new WindowsPrinterControl();
				break;
			case "shtrikh_m":
				panel = new ShtrikhMPrinterControl();
				break;
			case "atol":
				panel = new AtolPrinterControl();
				break;
			case "tcp":
				panel = new TCPPrinterControl();
				break;
			case "bluetooth":
				panel = new BluetoothPrinterControl();
				break;
			default:
				// Classes without a panel keep their stored settings as they are.
				pnlPrinterSettings.Controls.Add(new Label { Text = "Для этого принтера нет настроек.", AutoSize = true, Location = new Point(6, 6) });
				return;
		}

		currentPrinterControl = (IPrinterControl)panel;
		try
		{
			printers.TryGetValue(printerClass, out var printer);
			// Options are given before config, and a missing "options" becomes an empty object.
			currentPrinterControl.SetOptions(printer?["options"] as JObject ?? new JObject());
			// A class never configured has nothing to show, and the panels expect their keys.
			if (printer?["config"] is JObject config && config.Count > 0)
				currentPrinterControl.SetConfig(config);
		}
		catch (Exception ex)
		{
			// A failing SetOptions or SetConfig is reported, but the panel is still added so the
			// class can be edited.
			ShowError(ex);
		}

		panel.Dock = DockStyle.Fill;
		pnlPrinterSettings.Controls.Add(panel);
	}

	private async void btnSetPrinter_Click(object sender, EventArgs e)
	{
		try
		{
			if (currentPrinterClass == null)
				throw new Exception("Выберите принтер.");

			printers.TryGetValue(currentPrinterClass, out var printer);
			// The stored config is cloned so it changes only when the service accepts the request.
			// For a class without a panel, the stored config is sent unchanged.
			var config = (printer?["config"] as JObject)?.DeepClone() as JObject ?? new JObject();
			currentPrinterControl?.GetConfig(config);

			var data = FmData(PrinterFmNumber);
			data["printerClass"] = currentPrinterClass;
			data["printerConfig"] = config;
			// Index 0 is "(По умолчанию)": no template of this module's own.
			data["printerBillTemplate"] = cmbBillTemplate.SelectedIndex == 0 ? string.Empty : cmbBillTemplate.Text.Trim();
			data["receiptCopies"] = (int)txtReceiptCopies.Value;
			data["usePrintQueue"] = chkUsePrintQueue.Checked;
			data["usePrintBuffer"] = chkUsePrintBuffer.Checked;
			data["useCashDrawer"] = chkPrinterUseCashDrawer.Checked;
			data["printToBitmaps"] = chkWindowsPrintToBitmap.Checked;

			if (await RequestHelper.MakeRequest(this, "config/setPrinterSettings/", data) != null)
			{
				if (printer != null)
					printer["config"] = config;
				ShowInfo("Настройки принтера установлены.", null);
			}
		}
		catch (Exception ex)
		{
			ShowError(ex);
		}
	}

	private async void btnTestPrint_Click(object sender, EventArgs e)
	{
		await RequestHelper.MakeRequest(this, "commons/selfTest/", FmData(PrinterFmNumber), true, true, true);
	}

	private async void btnEditLogo_Click(object sender, EventArgs e)
	{
		var data = FmData(PrinterFmNumber);
		data["request"] = "logo";
		var response = await RequestHelper.MakeRequest(this, "config/getPrinterData/", data);
		if (response == null)
			return;

		try
		{
			// basePrinterLogo is passed only when it is a JSON string, otherwise null.
			new EditLogoDialog(PrinterFmNumber, response, response["basePrinterLogo"]?.Type == JTokenType.String ? response["basePrinterLogo"].ToString() : null).ShowDialog(this);
		}
		catch (Exception ex)
		{
			ShowError(ex);
		}
	}

	/// <summary>
	/// Picks the face and size of the font that graphic printing uses. They go into the chosen
	/// printer's settings (graphicFontFace, graphicFontSize) and are saved with "Установить".
	/// </summary>
	private async void btnPrinterFont_Click(object sender, EventArgs e)
	{
		// The font is stored per class, so a shown class with an entry in `printers` is needed.
		if (currentPrinterClass == null || !printers.TryGetValue(currentPrinterClass, out var printer))
		{
			ShowError(new Exception("Выберите принтер."));
			return;
		}

		var data = FmData(PrinterFmNumber);
		data["request"] = "fonts";
		var response = await RequestHelper.MakeRequest(this, "config/getPrinterData/", data);
		if (response == null)
			return;

		// This is the stored object itself when it exists, so the edits below land in `printers`
		// directly. A new object is attached at the end.
		var config = printer["config"] as JObject ?? new JObject();
		var fonts = Helper.getArray(response, "fonts").OfType<JObject>().Select(t => Helper.getString(t, "name")).ToArray();
		// The service's defaultFontSize is used when present, else 7.
		var defaultSize = response["defaultFontSize"] != null ? (decimal)Helper.getDouble(response, "defaultFontSize") : 7m;

		using (var dialog = new Form
		{
			Text = "Шрифт принтера",
			FormBorderStyle = FormBorderStyle.FixedDialog,
			MaximizeBox = false,
			MinimizeBox = false,
			StartPosition = FormStartPosition.CenterParent,
			ClientSize = new Size(330, 110),
		})
		{
			var cmbFace = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(90, 12, 228, 23) };
			cmbFace.Items.Add("(по умолчанию)");
			cmbFace.Items.AddRange(fonts.Cast<object>().ToArray());
			var nmbSize = new NumericUpDown { DecimalPlaces = 2, Minimum = 3, Maximum = 30, Increment = 0.25m, Bounds = new Rectangle(90, 41, 80, 23) };
			var btnOk = new Button { Text = "ОК", DialogResult = DialogResult.OK, Bounds = new Rectangle(162, 77, 75, 23) };
			var btnCancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(243, 77, 75, 23) };
			dialog.Controls.AddRange(new Control[]
			{
				new Label { Text = "Шрифт:", AutoSize = true, Location = new Point(12, 15) }, cmbFace,
				new Label { Text = "Размер:", AutoSize = true, Location = new Point(12, 44) }, nmbSize,
				btnOk, btnCancel,
			});
			dialog.AcceptButton = btnOk;
			dialog.CancelButton = btnCancel;

			var face = config["graphicFontFace"]?.ToString();
			// A stored face not in the service's font list falls back to the default entry.
			cmbFace.SelectedItem = !string.IsNullOrEmpty(face) && fonts.Contains(face) ? face : cmbFace.Items[0];
			var size = config["graphicFontSize"] != null ? (decimal)Helper.getDouble(config, "graphicFontSize") : defaultSize;
			// The size is clamped into 3..30, so a stored 40 shows as 30 and 2 shows as 3.
			nmbSize.Value = Math.Max(nmbSize.Minimum, Math.Min(nmbSize.Maximum, size));

			if (dialog.ShowDialog(this) != DialogResult.OK)
				return;

			// The default entry removes both keys, so a size is stored only together with a face.
			if (cmbFace.SelectedIndex <= 0)
			{
				config.Remove("graphicFontFace");
				config.Remove("graphicFontSize");
			}
			else
			{
				config["graphicFontFace"] = cmbFace.SelectedItem.ToString();
				config["graphicFontSize"] = (double)nmbSize.Value;
			}
			printer["config"] = config;
		}

		// Reached only after OK; Cancel returns inside the using block.
		ShowInfo("Шрифт будет сохранён кнопкой «Установить».", null);
	}

	private async void btnClearPrintQueue_Click(object sender, EventArgs e)
	{
		var data = FmData(PrinterFmNumber);
		data["request"] = "printQueue";
		var queue = await RequestHelper.MakeRequest(this, "config/getPrinterData/", data);
		if (queue == null)
			return;

		// A missing or non-integer queueLength becomes -1, which is read as "no print queue".
		var length = queue["queueLength"]?.Type == JTokenType.Integer ? (int)queue["queueLength"] : -1;
		if (length < 0)
		{
			ShowInfo("Очередь печати не используется.", null);
			return;
		}
		if (!Confirm($"В очереди печати документов: {length}. Очистить очередь?"))
			return;

		if (await RequestHelper.MakeRequest(this, "config/clearPrintQueue/", FmData(PrinterFmNumber)) != null)
			ShowInfo("Очередь печати очищена.", null);
	}

	private async void btnRestartPrintQueue_Click(object sender, EventArgs e)
	{
		if (await RequestHelper.MakeRequest(this, "config/restartPrintQueue/", FmData(PrinterFmNumber)) != null)
			ShowInfo("Очередь печати перезапущена.", null);
	}

	private void btnPrinterTemplates_Click(object sender, EventArgs e)
	{
		using (var dialog = new PrintTemplatesForm())
			dialog.ShowDialog(this);
	}

	/// <summary>
	/// The service's print templates: pick one, edit its XML text, save it. A saved template
	/// replaces the built-in one of the same category and name.
	/// </summary>
	private class PrintTemplatesForm : Form
	{
		/// <summary>
		/// Items are KeyValuePair entries: the title as Key, the template's list JSON as Value.
		/// </summary>
		private readonly ListBox lstTemplates = new ListBox { IntegralHeight = false };
		private readonly TextBox txtTemplate = new TextBox { Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, AcceptsTab = true, Font = new Font(FontFamily.GenericMonospace, 9f) };
		private readonly Button btnSave = new Button { Text = "Сохранить", Enabled = false };
		private readonly Button btnReload = new Button { Text = "Обновить" };
		/// <summary>
		/// Template loaded into the editor, or null; saving needs it and reuses its category and
		/// id.
		/// </summary>
		private JObject currentTemplate;

		public PrintTemplatesForm()
		{
			Text = "Шаблоны печати";
			StartPosition = FormStartPosition.CenterParent;
			MinimizeBox = false;
			ClientSize = new Size(900, 600);

			lstTemplates.SetBounds(12, 41, 250, 547);
			lstTemplates.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
			txtTemplate.SetBounds(268, 41, 620, 547);
			txtTemplate.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			btnReload.SetBounds(12, 12, 90, 23);
			btnSave.SetBounds(268, 12, 90, 23);
			Controls.AddRange(new Control[] { lstTemplates, txtTemplate, btnReload, btnSave });

			Load += async (s, e) => await LoadTemplates();
			btnReload.Click += async (s, e) => await LoadTemplates();
			// Each selection fetches the template's text from the service rather than using the
			// list entry.
			lstTemplates.SelectedIndexChanged += async (s, e) => await ShowTemplate();
			btnSave.Click += async (s, e) => await SaveTemplate();
		}

		/// <summary>
		/// " *" is appended unless isReadonly is a JSON true. A non-readonly template "bill" in
		/// category "receipt" shows as "receipt/bill *".
		/// </summary>
		private static string TemplateTitle(JObject template) =>
			Helper.getString(template, "category") + "/" + Helper.getString(template, "id") +
			(template["isReadonly"]?.Type == JTokenType.Boolean && (bool)template["isReadonly"] ? string.Empty : " *");

		private async Task LoadTemplates()
		{
			var response = await RequestHelper.MakeRequest(this, "config/getPrinterTemplates/");
			if (response == null)
				return;

			// A successful reload clears the editor and disables saving until a template is picked
			// again.
			lstTemplates.Items.Clear();
			txtTemplate.Clear();
			currentTemplate = null;
			btnSave.Enabled = false;
			foreach (var template in Helper.getArray(response, "templates").OfType<JObject>())
				lstTemplates.Items.Add(new KeyValuePair<string, JObject>(TemplateTitle(template), template));
			lstTemplates.DisplayMember = "Key";
		}

		private async Task ShowTemplate()
		{
			if (lstTemplates.SelectedItem is not KeyValuePair<string, JObject> item)
				return;

			var response = await RequestHelper.MakeRequest(this, "config/getPrinterTemplate/", new JObject
			{
				["category"] = item.Value["category"],
				["id"] = item.Value["id"],
			});
			if (response == null)
				return;

			currentTemplate = response["template"] as JObject ?? new JObject();
			// CRLF is first folded to LF and then every LF is widened, so mixed text shows as all
			// CRLF with no "\r\r\n". For example, "a\r\nb\nc" becomes "a\r\nb\r\nc".
			txtTemplate.Text = (currentTemplate["text"]?.ToString() ?? string.Empty).Replace("\r\n", "\n").Replace("\n", "\r\n");
			btnSave.Enabled = true;
		}

		private async Task SaveTemplate()
		{
			if (currentTemplate == null)
				return;

			// category and id come from the loaded template, not from the list entry, and the text
			// is sent with LF line ends only.
			var template = new JObject
			{
				["category"] = currentTemplate["category"],
				["id"] = currentTemplate["id"],
				["text"] = txtTemplate.Text.Replace("\r\n", "\n"),
			};
			if (await RequestHelper.MakeRequest(this, "config/setPrinterTemplate/", new JObject { ["template"] = template }) != null)
			{
				ShowInfo("Шаблон сохранён.", this);
				// The reload refreshes the " *" marks and clears the editor.
				await LoadTemplates();
			}
		}
	}

	// ---- Смарт-карта ----

	private string SmartCardFmNumber => cmbSmartCardFmNumber.SelectedItem as string;

	private async Task LoadSmartCardSettings()
	{
		try
		{
			var response = await RequestHelper.MakeRequest(this, "config/getSmartCardSettings/", FmData(SmartCardFmNumber));
			if (response == null)
				return;

			var readerName = response["smartCardReaderName"]?.ToString();
			cmbSmartCardReader.Items.Clear();
			cmbSmartCardReader.Items.AddRange(Helper.getArray(response, "readers").Select(t => (object)t.ToString()).ToArray());
			// A stored reader that is not in the current list is still added, so it stays
			// selected.
			if (!string.IsNullOrEmpty(readerName) && !cmbSmartCardReader.Items.Contains(readerName))
				cmbSmartCardReader.Items.Add(readerName);
			// An empty name selects nothing, and btnSetSmartCard_Click then refuses to set.
			cmbSmartCardReader.SelectedItem = readerName;
		}
		catch (Exception ex)
		{
			ShowError(ex);
		}
	}

	private async void cmbSmartCardFmNumber_SelectedIndexChanged(object sender, EventArgs e)
	{
		if (!fillingFmNumbers && loadedTabs.Contains(tabSmartCard))
			await LoadSmartCardSettings();
	}

	private async void btnResetSmartCard_Click(object sender, EventArgs e)
	{
		await LoadSmartCardSettings();
	}

	private async void btnSetSmartCard_Click(object sender, EventArgs e)
	{
		if (cmbSmartCardReader.SelectedItem == null)
		{
			ShowError(new Exception("Выберите ридер карт."));
			return;
		}

		var data = FmData(SmartCardFmNumber);
		data["smartCardReaderName"] = cmbSmartCardReader.SelectedItem.ToString();
		if (await RequestHelper.MakeRequest(this, "config/setSmartCardSettings/", data) != null)
			ShowInfo("Ридер карт установлен.", null);
	}

	/// <summary>
	/// Card readers on other machines, one address (http://host:port) per line.
	/// </summary>
	private async Task LoadExternalSmartCardReaders()
	{
		try
		{
			var response = await RequestHelper.MakeRequest(this, "config/getExternalSmartCardReaders/");
			if (response == null)
				return;

			// Each reader's "name" goes on its own line, the same form the save handler reads
			// back.
			txtExternalSmartCardReaders.Text = string.Join(Environment.NewLine,
				Helper.getArray(response, "externalSmartCardReaders").OfType<JObject>().Select(t => Helper.getString(t, "name")));
		}
		catch (Exception ex)
		{
			ShowError(ex);
		}
	}

	private async void btnGetExternalSmartCards_Click(object sender, EventArgs e)
	{
		await LoadExternalSmartCardReaders();
	}

	private async void btnSaveExternalSmartCards_Click(object sender, EventArgs e)
	{
		// Lines are trimmed, blank ones dropped and exact duplicates removed, so "  a", "", "a"
		// gives one reader "a".
		var readers = txtExternalSmartCardReaders.Lines
			.Select(t => t.Trim())
			.Where(t => t.Length > 0)
			.Distinct()
			.Select(t => new JObject { ["name"] = t });

		if (await RequestHelper.MakeRequest(this, "config/setExternalSmartCardReaders/", new JObject { ["externalSmartCardReaders"] = new JArray(readers) }) != null)
		{
			ShowInfo("Внешние смарт-карты сохранены.", null);
			// After a successful save, the reader list and selection for the chosen FM number are
			// fetched again.
			await LoadSmartCardSettings();
		}
	}
}
