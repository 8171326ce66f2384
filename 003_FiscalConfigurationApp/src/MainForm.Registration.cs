/*
 * A modal dialog gathers the data for registering or re-registering a fiscal module with the tax
 * service, and ListItem pairs each reference-list code with its display name. The constructor lays
 * out two hand-placed columns and pre-fills the text fields from the registration object it is
 * given. On Load the form asks commons/getRESTData for the reference lists without a login; the
 * load-lists button repeats the request with the portal login and "forced". FillLists then
 * rebuilds every list and combo and re-selects the codes stored in the registration data. The OK
 * handler checks the input, builds one flat JObject and posts it to commons/register, and the
 * dialog closes with OK only on a non-null reply.
 */
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp;

public partial class MainForm
{
	/// <summary>
	/// A code with its name from the tax authority's lists (getRESTData).
	/// </summary>
	private class ListItem
	{
		/// <summary>
		/// Key holds the item's bitNumber or code, depending on which list it came from (see
		/// Items); Name is what the user sees.
		/// </summary>
		public ListItem(int key, string name)
		{
			Key = key;
			Name = name;
		}

		public int Key { get; }

		public string Name { get; }

		/// <summary>
		/// ComboBox and CheckedListBox display an item through ToString, so the lists show the name
		/// and keep the code in Key.
		/// </summary>
		public override string ToString() => Name;
	}

	/// <summary>
	/// The registration form for commons/register: the tax portal login, the register's and
	/// company's data, and the address. The lists come from commons/getRESTData, which needs the
	/// login the first time. For a re-registration the form starts from the module's registration
	/// data and asks for the reasons.
	/// </summary>
	private class RegistrationForm : Form
	{
		/// <summary>
		/// May be null: btnRegister_Click passes null when the chosen module is already registered,
		/// so the form starts blank.
		/// </summary>
		private readonly JObject registration;
		/// <summary>
		/// When set, the form gets a taller window and the reasons list, and the request gains
		/// registrationNumber and updateReasons.
		/// </summary>
		private readonly bool reregistration;

		private readonly TextBox txtUsername = new TextBox();
		private readonly TextBox txtPassword = new TextBox { PasswordChar = '*' };
		private readonly Button btnLoadLists = new Button { Text = "Загрузить справочники" };
		private readonly TextBox txtSerialNumber = new TextBox();
		private readonly TextBox txtCompanyName = new TextBox();
		private readonly TextBox txtTin = new TextBox();
		private readonly TextBox txtPlace = new TextBox();
		private readonly TextBox txtCashierName = new TextBox();
		private readonly CheckBox chkVatFlag = new CheckBox { Text = "Плательщик НДС", AutoSize = true };
		private readonly ComboBox cmbBusinessType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DropDownWidth = 500 };
		private readonly ComboBox cmbServiceType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DropDownWidth = 500 };
		private readonly ComboBox cmbTaxDepartment = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DropDownWidth = 500 };
		private readonly TextBox txtArea1 = new TextBox();
		private readonly TextBox txtArea2 = new TextBox();
		private readonly TextBox txtLocality = new TextBox();
		private readonly TextBox txtRoute = new TextBox();
		private readonly TextBox txtStreetNumber = new TextBox();
		private readonly TextBox txtPostalCode = new TextBox();
		private readonly TextBox txtLocation = new TextBox();
		private readonly CheckedListBox lstTaxSystems = new CheckedListBox { CheckOnClick = true };
		private readonly CheckedListBox lstCalcItems = new CheckedListBox { CheckOnClick = true };
		private readonly CheckedListBox lstUpdateReasons = new CheckedListBox { CheckOnClick = true };
		private readonly Button btnOk = new Button { Text = "Зарегистрировать" };
		private readonly Button btnCancel = new Button { Text = "Отмена" };

		public RegistrationForm(JObject registration, bool reregistration, string serialNumber)
		{
			this.registration = registration;
			this.reregistration = reregistration;

			Text = reregistration ? "Перерегистрация " + registration?["registrationNumber"] : "Регистрация";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			AutoScaleMode = AutoScaleMode.Font;
			// The extra 110 pixels hold the reasons list: its label at y 492, the list from 510 to
			// 600, and the buttons at height minus 35, which is 605.
			ClientSize = new Size(760, reregistration ? 640 : 530);

			// y is a running cursor that each AddRow moves down by 29. In the left column the two
			// login rows end at 70, where the button sits, and the eight data rows start at 105,
			// which puts the VAT box at 105 + 8 × 29 = 337.
			int y = 12;
			AddRow(12, ref y, "Логин портала:", txtUsername);
			AddRow(12, ref y, "Пароль портала:", txtPassword);
			// x 142 is 12 + 130, the same offset AddRow gives its input controls, so the button
			// lines up under the password box.
			btnLoadLists.SetBounds(142, y, 220, 23);
			Controls.Add(btnLoadLists);
			y += 35;
			AddRow(12, ref y, "Серийный номер ККМ:", txtSerialNumber);
			AddRow(12, ref y, "Наименование:", txtCompanyName);
			AddRow(12, ref y, "ИНН:", txtTin);
			AddRow(12, ref y, "Место расчётов:", txtPlace);
			AddRow(12, ref y, "Кассир:", txtCashierName);
			AddRow(12, ref y, "Вид деятельности:", cmbBusinessType);
			AddRow(12, ref y, "Вид услуг:", cmbServiceType);
			AddRow(12, ref y, "Налоговый орган:", cmbTaxDepartment);
			chkVatFlag.Location = new Point(142, y);
			Controls.Add(chkVatFlag);

			// The address column restarts at the top, 390 pixels in.
			y = 12;
			AddRow(390, ref y, "Область:", txtArea1);
			AddRow(390, ref y, "Район:", txtArea2);
			AddRow(390, ref y, "Населённый пункт:", txtLocality);
			AddRow(390, ref y, "Улица:", txtRoute);
			AddRow(390, ref y, "Дом:", txtStreetNumber);
			AddRow(390, ref y, "Почтовый индекс:", txtPostalCode);
			AddRow(390, ref y, "Координаты:", txtLocation);

			// After seven address rows y is 12 + 7 × 29 = 215, so the tax-system list runs from
			// 233 to 333, clear of the calculation-item block fixed at 370.
			AddList(390, y, 358, 100, "Системы налогообложения:", lstTaxSystems);
			AddList(12, 370, 736, 100, "Предметы расчёта:", lstCalcItems);
			if (reregistration)
				AddList(12, 492, 736, 90, "Причины перерегистрации:", lstUpdateReasons);

			// The buttons are placed from ClientSize, so they follow the height chosen above for
			// each mode.
			btnOk.SetBounds(ClientSize.Width - 270, ClientSize.Height - 35, 170, 23);
			btnCancel.SetBounds(ClientSize.Width - 90, ClientSize.Height - 35, 78, 23);
			Controls.Add(btnOk);
			Controls.Add(btnCancel);
			// Esc presses btnCancel. There is no AcceptButton, so Enter does not submit.
			CancelButton = btnCancel;

			btnLoadLists.Click += btnLoadLists_Click;
			btnOk.Click += btnOk_Click;
			// Closing a modal form this way leaves DialogResult at Cancel, and the callers reload
			// only on OK.
			btnCancel.Click += (s, e) => Close();
			Load += RegistrationForm_Load;

			// The caller's serial number is the default. FillFromRegistration replaces it only
			// with a non-empty stored value.
			txtSerialNumber.Text = serialNumber ?? string.Empty;
			// This runs before any list exists. The combos and checked lists are matched to the
			// same registration data later, in FillLists.
			FillFromRegistration();
		}

		/// <summary>
		/// Label text is right-aligned in 125 pixels and the control starts 130 in with a width of
		/// 228, so a column is 358 pixels wide, the width AddList uses for the tax systems.
		/// </summary>
		private void AddRow(int x, ref int y, string label, Control control)
		{
			Controls.Add(new Label { Text = label, AutoSize = false, TextAlign = ContentAlignment.MiddleRight, Bounds = new Rectangle(x, y, 125, 23) });
			control.SetBounds(x + 130, y, 228, 23);
			Controls.Add(control);
			y += 29;
		}

		/// <summary>
		/// The label sits 18 pixels above its control, and y is not advanced, so callers give
		/// absolute positions.
		/// </summary>
		private void AddList(int x, int y, int width, int height, string label, Control control)
		{
			Controls.Add(new Label { Text = label, AutoSize = true, Location = new Point(x, y) });
			control.SetBounds(x, y + 18, width, height);
			Controls.Add(control);
		}

		/// <summary>
		/// Starts from the chosen module's registration data, if it has any.
		/// </summary>
		private void FillFromRegistration()
		{
			// The pattern covers a null registration, a missing key and a non-object value alike,
			// leaving every field at its default.
			if (registration?["registrationData"] is not JObject data)
				return;

			txtUsername.Text = data["username"]?.ToString() ?? string.Empty;
			if (!string.IsNullOrEmpty(data["serialNumber"]?.ToString()))
				txtSerialNumber.Text = data["serialNumber"].ToString();
			txtCompanyName.Text = data["companyName"]?.ToString() ?? string.Empty;
			// The stored data names the TIN userTIN, while btnOk_Click sends it as tin.
			txtTin.Text = data["userTIN"]?.ToString() ?? string.Empty;
			txtPlace.Text = data["place"]?.ToString() ?? string.Empty;
			txtCashierName.Text = data["cashierName"]?.ToString() ?? string.Empty;
			// Only a JSON boolean true checks the box. A missing value, a JSON null or the string
			// "true" leaves it unchecked, and the type test comes first so the cast cannot fail.
			chkVatFlag.Checked = data["vatFlag"]?.Type == JTokenType.Boolean && (bool)data["vatFlag"];

			// The stored address is nested under addressData, while the register request sends
			// these fields flat at the top level.
			if (data["addressData"] is JObject address)
			{
				txtArea1.Text = address["administrativeArea1"]?.ToString() ?? string.Empty;
				txtArea2.Text = address["administrativeArea2"]?.ToString() ?? string.Empty;
				txtLocality.Text = address["locality"]?.ToString() ?? string.Empty;
				txtRoute.Text = address["route"]?.ToString() ?? string.Empty;
				txtStreetNumber.Text = address["streetNumber"]?.ToString() ?? string.Empty;
				txtPostalCode.Text = address["postalCode"]?.ToString() ?? string.Empty;
				txtLocation.Text = address["location"]?.ToString() ?? string.Empty;
			}
		}

		/// <summary>
		/// With no reply the lists stay empty, and OK will refuse to submit until they are loaded
		/// with the login.
		/// </summary>
		private async void RegistrationForm_Load(object sender, EventArgs e)
		{
			// The lists the service already holds need no login; otherwise the user logs in with
			// "Загрузить справочники".
			var response = await RequestHelper.MakeRequest(this, "commons/getRESTData/", new JObject { ["scope"] = "all" }, false);
			if (response != null)
				FillLists(response);
		}

		private async void btnLoadLists_Click(object sender, EventArgs e)
		{
			// The username is trimmed but the password is sent as typed.
			var response = await RequestHelper.MakeRequest(this, "commons/getRESTData/", new JObject
			{
				["scope"] = "all",
				["forced"] = true,
				["username"] = txtUsername.Text.Trim(),
				["password"] = txtPassword.Text,
			}, true, true, true);
			if (response != null)
				FillLists(response);
		}

		/// <summary>
		/// Each object in the response array becomes a ListItem, and codeKey picks the field that
		/// becomes its Key: bitNumber for the checked lists and code for the combos. Entries that
		/// are not objects are skipped.
		/// </summary>
		private static IEnumerable<ListItem> Items(JObject response, string key, string codeKey) =>
			Helper.getArray(response, key).OfType<JObject>().Select(t => new ListItem(Helper.getInt(t, codeKey), Helper.getString(t, "name")));

		/// <summary>
		/// Every list is cleared and refilled from the response, and selections are taken only from
		/// the stored registration data. Picks the user made before reloading the lists are
		/// therefore not kept.
		/// </summary>
		private void FillLists(JObject response)
		{
			var data = registration?["registrationData"] as JObject;

			FillChecked(lstTaxSystems, Items(response, "taxSystems", "bitNumber"), data?["taxSystems"] as JArray);
			FillChecked(lstCalcItems, Items(response, "calcItems", "bitNumber"), data?["calcTypes"] as JArray);
			// The reasons list always starts fully unchecked.
			FillChecked(lstUpdateReasons, Items(response, "reregistrationReasons", "bitNumber"), null);
			FillCombo(cmbBusinessType, Items(response, "businessTypes", "code"), data?["businessType"]);
			FillCombo(cmbServiceType, Items(response, "serviceTypes", "code"), data?["serviceType"]);
			FillCombo(cmbTaxDepartment, Items(response, "taxDepartments", "code"), data?["taxDepartment"]);
		}

		private static void FillChecked(CheckedListBox list, IEnumerable<ListItem> items, JArray selected)
		{
			// An absent array yields an empty key list, so every item is added unchecked.
			// Otherwise an item is checked when its Key is among the stored values, for example
			// stored [1, 3] checks the items with bitNumber 1 and 3.
			var keys = selected?.Select(t => (int)t).ToList() ?? new List<int>();
			list.Items.Clear();
			foreach (var item in items)
				list.Items.Add(item, keys.Contains(item.Key));
		}

		private static void FillCombo(ComboBox combo, IEnumerable<ListItem> items, JToken selected)
		{
			combo.Items.Clear();
			combo.Items.AddRange(items.Cast<object>().ToArray());
			// Only an integer token is matched. If no item has that code, FirstOrDefault gives
			// null and the combo stays unselected.
			if (selected != null && selected.Type == JTokenType.Integer)
				combo.SelectedItem = combo.Items.Cast<ListItem>().FirstOrDefault(t => t.Key == (int)selected);
		}

		/// <summary>
		/// Keys are returned in list order, not in the order the user checked them.
		/// </summary>
		private static JArray CheckedKeys(CheckedListBox list) => new JArray(list.CheckedItems.Cast<ListItem>().Select(t => t.Key).ToArray());

		/// <summary>
		/// Each failed check throws an exception whose message ShowError shows in the catch below,
		/// and the form stays open for correction.
		/// </summary>
		private async void btnOk_Click(object sender, EventArgs e)
		{
			try
			{
				if (string.IsNullOrEmpty(txtSerialNumber.Text.Trim()))
					throw new Exception("Введите серийный номер ККМ.");
				if (lstTaxSystems.CheckedItems.Count == 0)
					throw new Exception("Выберите системы налогообложения.");
				if (lstCalcItems.CheckedItems.Count == 0)
					throw new Exception("Выберите предметы расчёта.");
				if (cmbBusinessType.SelectedItem == null || cmbServiceType.SelectedItem == null || cmbTaxDepartment.SelectedItem == null)
					throw new Exception("Выберите вид деятельности, вид услуг и налоговый орган.");
				if (string.IsNullOrEmpty(txtCashierName.Text.Trim()))
					throw new Exception("Введите имя кассира.");
				if (reregistration && lstUpdateReasons.CheckedItems.Count == 0)
					throw new Exception("Выберите причины перерегистрации.");

				var data = new JObject();
				// fmNumber is sent only when the registration carries a non-empty one, so a fresh
				// registration leaves the module choice to the service.
				var fmNumber = registration?["fmNumber"]?.ToString();
				if (!string.IsNullOrEmpty(fmNumber))
					data["fmNumber"] = fmNumber;
				if (reregistration)
				{
					data["registrationNumber"] = registration["registrationNumber"]?.ToString();
					data["updateReasons"] = CheckedKeys(lstUpdateReasons);
				}

				data["username"] = txtUsername.Text.Trim();
				data["password"] = txtPassword.Text;
				data["serialNumber"] = txtSerialNumber.Text.Trim();
				data["companyName"] = txtCompanyName.Text.Trim();
				data["tin"] = txtTin.Text.Trim();
				data["place"] = txtPlace.Text.Trim();
				data["cashierName"] = txtCashierName.Text.Trim();
				data["taxSystems"] = CheckedKeys(lstTaxSystems);
				data["calcTypes"] = CheckedKeys(lstCalcItems);
				data["vatFlag"] = chkVatFlag.Checked;
				data["businessType"] = ((ListItem)cmbBusinessType.SelectedItem).Key;
				data["serviceType"] = ((ListItem)cmbServiceType.SelectedItem).Key;
				data["taxDepartment"] = ((ListItem)cmbTaxDepartment.SelectedItem).Key;
				data["administrativeArea1"] = txtArea1.Text.Trim();
				data["administrativeArea2"] = txtArea2.Text.Trim();
				data["locality"] = txtLocality.Text.Trim();
				data["route"] = txtRoute.Text.Trim();
				data["streetNumber"] = txtStreetNumber.Text.Trim();
				data["postalCode"] = txtPostalCode.Text.Trim();
				// A blank location is left out of the request, while the other blank fields are
				// sent as empty strings.
				if (!string.IsNullOrEmpty(txtLocation.Text.Trim()))
					data["location"] = txtLocation.Text.Trim();

				// Only a non-null reply closes the dialog with OK. Otherwise the entered data
				// stays in place for another try.
				if (await RequestHelper.MakeRequest(this, "commons/register/", data, true, true, true) != null)
				{
					ShowInfo(reregistration ? "Перерегистрация выполнена." : "Регистрация выполнена.", this);
					DialogResult = DialogResult.OK;
					Close();
				}
			}
			catch (Exception ex)
			{
				ShowError(ex, this);
			}
		}
	}
}
