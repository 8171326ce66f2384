/*
 * Loads the list of payment systems from the service into a BindingList that backs the list box,
 * lets the user edit it locally, and sends it back whole as one JSON array. Switching the
 * selection always goes through ShowPaymentSystem. It first writes the shared field controls into
 * the system on screen, calls its ToJson and hides its panel. Then it fills the controls from the
 * newly selected system and shows that system's panel in pnlPaymentControl. currentPaymentSystem
 * names the system on screen, and loadingPaymentSystems mutes the selection handler while the list
 * is rebound.
 */
using System.ComponentModel;
using Commons.Utils;
using FiscalConfigurationApp.Controls.PaymentSystems;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp;

// The "Платёжные системы" page. The list is edited locally and sent whole with "Установить".
public partial class MainForm
{
	/// <summary>
	/// The types BasePaymentControl has a settings panel for.
	/// </summary>
	private static readonly string[] PaymentSystemTypes =
	{
		"payMob", "payMob_Web", "mkassa", "mkassa_QR", "cPos", "posSoft", "unifiedPos", "optima", "optima_QR", "optima_QR2",
		"oDengi", "vendotek", "demir_QR", "token", "kicb", "RenvoNex", "finik", "minu_QR", "minu", "zeroPay", "slk", "kozen",
	};

	/// <summary>
	/// Bound as the list box's DataSource, so Add and Remove on it show in the list without
	/// rebinding.
	/// </summary>
	private readonly BindingList<PaymentSystem> paymentSystems = new BindingList<PaymentSystem>();
	/// <summary>
	/// The system whose fields and panel are on screen, or null. UpdatePaymentSystemFields writes
	/// only into this one, so it must be nulled before its system leaves the list.
	/// </summary>
	private PaymentSystem currentPaymentSystem;
	/// <summary>
	/// Set while the list is rebound, because rebinding fires SelectedIndexChanged on a list that
	/// is still half built.
	/// </summary>
	private bool loadingPaymentSystems;

	private async Task LoadPaymentSystems()
	{
		try
		{
			// A null response leaves the current list and any unsaved edits as they are.
			var response = await RequestHelper.MakeRequest(this, "config/getPaymentSystems/", FmData());
			if (response == null)
				return;

			loadingPaymentSystems = true;
			try
			{
				// The old panel is taken down and the current system cleared before Clear, so no
				// later ShowPaymentSystem writes the page's controls into a discarded system.
				currentPaymentSystem?.HidePanel(pnlPaymentControl);
				currentPaymentSystem = null;
				paymentSystems.Clear();
				foreach (var source in Helper.getArray(response, "paymentSystems").OfType<JObject>())
					paymentSystems.Add(new PaymentSystem(source));

				// Assigning the same BindingList again would not rebind, so the source is nulled
				// first.
				lstPaymentSystems.DataSource = null;
				lstPaymentSystems.DataSource = paymentSystems;
				lstPaymentSystems.DisplayMember = "DisplayId";
				lstPaymentSystems.ValueMember = "Id";
				lstPaymentSystems.SelectedIndex = -1;
			}
			finally
			{
				loadingPaymentSystems = false;
			}

			// This runs after the flag is cleared, so the selection event shows the first system.
			// An empty list raises no event, so ShowPaymentSystem is called directly to blank the
			// fields and disable pnlPaymentSystem.
			if (paymentSystems.Count > 0)
				lstPaymentSystems.SelectedIndex = 0;
			else
				await ShowPaymentSystem();
		}
		catch (Exception ex)
		{
			ShowError(ex);
		}
	}

	/// <summary>
	/// Copies the common fields from the page into the payment system being edited.
	/// </summary>
	private void UpdatePaymentSystemFields()
	{
		// Every reader of the systems' fields (switching, reload check, set, export) calls this
		// first, so edits still sitting in the controls are counted.
		if (currentPaymentSystem == null)
			return;

		currentPaymentSystem.Enabled = chkPaymentSystemEnabled.Checked;
		currentPaymentSystem.PaymentNames = txtPaymentNames.Text.Trim();
		currentPaymentSystem.PaymentTimeoutInSeconds = (int)txtPaymentTimeoutInSeconds.Value;
		currentPaymentSystem.Title = txtPaymentSystemTitle.Text.Trim();
		currentPaymentSystem.RefundsDisabled = chkPaymentRefundsDisabled.Checked;
		currentPaymentSystem.UseIconInQr = chkUseIconInQr.Checked;
	}

	private async Task ShowPaymentSystem()
	{
		UpdatePaymentSystemFields();
		// The panel's edits go into the system's config before its panel is taken down.
		try
		{
			// A failing ToJson is only reported and does not block the switch to the new
			// selection.
			currentPaymentSystem?.ToJson();
		}
		catch (Exception ex)
		{
			ShowError(ex);
		}
		currentPaymentSystem?.HidePanel(pnlPaymentControl);

		currentPaymentSystem = lstPaymentSystems.SelectedItem as PaymentSystem;
		pnlPaymentSystem.Enabled = currentPaymentSystem != null;
		// With nothing selected the timeout control keeps its last value, while the other fields
		// are blanked.
		if (currentPaymentSystem == null)
		{
			chkPaymentSystemEnabled.Checked = false;
			txtPaymentNames.Text = string.Empty;
			txtPaymentSystemTitle.Text = string.Empty;
			chkPaymentRefundsDisabled.Checked = false;
			chkUseIconInQr.Checked = false;
			return;
		}

		chkPaymentSystemEnabled.Checked = currentPaymentSystem.Enabled;
		txtPaymentNames.Text = currentPaymentSystem.PaymentNames ?? string.Empty;
		txtPaymentTimeoutInSeconds.Value = Clamp(txtPaymentTimeoutInSeconds, currentPaymentSystem.PaymentTimeoutInSeconds);
		txtPaymentSystemTitle.Text = currentPaymentSystem.Title ?? string.Empty;
		chkPaymentRefundsDisabled.Checked = currentPaymentSystem.RefundsDisabled;
		chkUseIconInQr.Checked = currentPaymentSystem.UseIconInQr;
		await currentPaymentSystem.ShowPanel(Platform, pnlPaymentControl);
	}

	private async void lstPaymentSystems_SelectedIndexChanged(object sender, EventArgs e)
	{
		// Reselecting the system already on screen is ignored. Without this, setting SelectedItem
		// to the shown item would tear down and rebuild its panel.
		if (loadingPaymentSystems || lstPaymentSystems.SelectedItem == currentPaymentSystem)
			return;

		await ShowPaymentSystem();
	}

	private async void btnLoadPaymentSystems_Click(object sender, EventArgs e)
	{
		UpdatePaymentSystemFields();
		// The shared fields are copied first so edits made only in them also trigger the warning.
		if (paymentSystems.Any(t => SafeIsChanged(t)) && !Confirm("Несохранённые изменения платёжных систем будут потеряны. Продолжить?"))
			return;

		await LoadPaymentSystems();
	}

	/// <summary>
	/// A system whose IsChanged throws counts as changed, so a reload asks before dropping it
	/// rather than failing.
	/// </summary>
	private static bool SafeIsChanged(PaymentSystem paymentSystem)
	{
		try
		{
			return paymentSystem.IsChanged;
		}
		catch
		{
			return true;
		}
	}

	private JArray PaymentSystemsJson()
	{
		UpdatePaymentSystemFields();
		// One ToJson result per system, in list order. Set and export both send exactly this
		// array.
		return new JArray(paymentSystems.Select(t => t.ToJson()).ToArray());
	}

	private async void btnSetPaymentSystems_Click(object sender, EventArgs e)
	{
		try
		{
			var data = FmData();
			data["paymentSystems"] = PaymentSystemsJson();
			if (await RequestHelper.MakeRequest(this, "config/setPaymentSystems/", data) != null)
			{
				// Reset runs only after the service answered, so a failed send leaves every system
				// as it was.
				foreach (var paymentSystem in paymentSystems)
					paymentSystem.Reset();
				ShowInfo("Платёжные системы установлены.", null);
			}
		}
		catch (Exception ex)
		{
			ShowError(ex);
		}
	}

	private async void btnAddPaymentSystem_Click(object sender, EventArgs e)
	{
		using (var dialog = new Form
		{
			Text = "Новая платёжная система",
			FormBorderStyle = FormBorderStyle.FixedDialog,
			MaximizeBox = false,
			MinimizeBox = false,
			StartPosition = FormStartPosition.CenterParent,
			ClientSize = new Size(360, 110),
		})
		{
			var cmbType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(130, 12, 218, 23) };
			cmbType.Items.AddRange(PaymentSystemTypes.Cast<object>().ToArray());
			var txtId = new TextBox { Bounds = new Rectangle(130, 41, 218, 23) };
			var btnOk = new Button { Text = "ОК", DialogResult = DialogResult.OK, Bounds = new Rectangle(192, 77, 75, 23) };
			var btnCancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(273, 77, 75, 23) };
			dialog.Controls.AddRange(new Control[]
			{
				new Label { Text = "Тип:", AutoSize = true, Location = new Point(12, 15) }, cmbType,
				new Label { Text = "Идентификатор:", AutoSize = true, Location = new Point(12, 44) }, txtId,
				btnOk, btnCancel,
			});
			dialog.AcceptButton = btnOk;
			dialog.CancelButton = btnCancel;
			// The id starts as the type, the usual id for a system's only entry.
			cmbType.SelectedIndexChanged += (s, a) =>
			{
				// The id follows the type only while it is empty or still equals some type name.
				// Picking mkassa and then mkassa_QR moves the id along, but a typed id such as
				// mkassa2 survives a type change.
				if (string.IsNullOrEmpty(txtId.Text) || PaymentSystemTypes.Contains(txtId.Text))
					txtId.Text = cmbType.SelectedItem?.ToString() ?? string.Empty;
			};
			// Selecting index 0 fires the handler above, so the dialog opens with type payMob and
			// id payMob.
			cmbType.SelectedIndex = 0;

			if (dialog.ShowDialog(this) != DialogResult.OK)
				return;

			try
			{
				var id = txtId.Text.Trim();
				if (string.IsNullOrEmpty(id))
					throw new Exception("Введите идентификатор.");
				// The comparison ignores case, so "PAYMOB" is rejected when "payMob" exists.
				if (paymentSystems.Any(t => t.Id.Equals(id, StringComparison.InvariantCultureIgnoreCase)))
					throw new Exception("Платёжная система с таким идентификатором уже существует.");

				var paymentSystem = new PaymentSystem(cmbType.SelectedItem.ToString(), id);
				paymentSystems.Add(paymentSystem);
				lstPaymentSystems.SelectedItem = paymentSystem;
				// If the selection event already showed the new system, this is skipped; otherwise
				// the system is shown here.
				if (currentPaymentSystem != paymentSystem)
					await ShowPaymentSystem();
			}
			catch (Exception ex)
			{
				ShowError(ex);
			}
		}
	}

	private async void btnDeletePaymentSystem_Click(object sender, EventArgs e)
	{
		var paymentSystem = lstPaymentSystems.SelectedItem as PaymentSystem;
		if (paymentSystem == null || !Confirm($"Удалить платёжную систему '{paymentSystem.DisplayId}'? Изменение вступит в силу после «Установить»."))
			return;

		// The panel is hidden and the current system cleared before removal, so ShowPaymentSystem
		// neither writes fields into nor calls ToJson on the removed system.
		paymentSystem.HidePanel(pnlPaymentControl);
		currentPaymentSystem = null;
		paymentSystems.Remove(paymentSystem);
		await ShowPaymentSystem();
	}

	private void btnExportPaymentSystems_Click(object sender, EventArgs e)
	{
		try
		{
			// The same array that "Установить" sends, wrapped under "paymentSystems". Nothing goes
			// to the service.
			var json = new JObject { ["paymentSystems"] = PaymentSystemsJson() };
			using (var dialog = new SaveFileDialog
			{
				Title = "Экспорт платёжных систем",
				Filter = "JSON (*.json)|*.json",
				FileName = "paymentSystems.json",
			})
			{
				if (dialog.ShowDialog(this) == DialogResult.OK)
					File.WriteAllText(dialog.FileName, json.ToString(Formatting.Indented));
			}
		}
		catch (Exception ex)
		{
			ShowError(ex);
		}
	}

	private async void btnClearPaymentSystemTransactions_Click(object sender, EventArgs e)
	{
		if (currentPaymentSystem == null || !Confirm($"Очистить очередь транзакций платёжной системы '{currentPaymentSystem.DisplayId}'?"))
			return;

		var data = FmData();
		// The request carries only the shown system's id and does not depend on unsaved list
		// edits.
		data["id"] = currentPaymentSystem.Id;
		if (await RequestHelper.MakeRequest(this, "config/clearPaymentSystemTransactions/", data) != null)
			ShowInfo("Очередь транзакций очищена.", null);
	}
}
