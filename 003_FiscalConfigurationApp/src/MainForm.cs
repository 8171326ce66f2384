/*
 * Handles the main window's user-grid actions, tax-rate loading, a hard service restart and
 * shutdown. Each server call goes through RequestHelper.MakeRequest with a JObject payload. Grid
 * rows carry their user JSON in Tag, which edit and delete read back, and both reload the grid
 * through LoadUsers afterward. Closing the form calls RequestHelper.Terminate.
 */
using System.Windows.Forms.VisualStyles;
using FiscalConfigurationApp.Dialogs;
using FiscalConfigurationApp.Classes;
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp;

public partial class MainForm : Form
{
	private async void btnEditUser_Click(object sender, EventArgs e) {
		if (grdUsers.SelectedRows.Count > 0)
		{
			var row = grdUsers.SelectedRows[0];
			var dialog = new EditUserDialog((JObject)row.Tag);
			// The grid reloads only when the dialog returns OK, so a cancelled edit makes no
			// request.
			if (dialog.ShowDialog(this) == DialogResult.OK)
				await LoadUsers();
		}
	}

	private async void btnDeleteUser_Click(object sender, EventArgs e) {
		if (grdUsers.SelectedRows.Count > 0)
		{
			var row = grdUsers.SelectedRows[0];
			var userData = (JObject)row.Tag;
			var res = MessageBox.Show(this, $"Точно хотите удалить пользователя '{userData["name"]}'?", "Внимание",
				MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
			if (res == DialogResult.Yes)
			{
				// Only the user's id is sent. The grid reloads afterward whether or not the
				// response is null.
				await RequestHelper.MakeRequest(this,
					"config/deleteUser/",
					new JObject {["id"] = userData["id"]},
					true, false, false, false);
				await LoadUsers();
			}
		}
	}

	private void grdUsers_RowStateChanged(object sender, DataGridViewRowStateChangedEventArgs e) {
		// Buttons are enabled when a row becomes selected but never disabled here, so the click
		// handlers recheck SelectedRows.
		if ((e.StateChanged & DataGridViewElementStates.Selected) != 0 && e.Row.Selected)
		{
			btnDeleteUser.Enabled = true;
			btnEditUser.Enabled = true;
		}
	}
	
	private async Task LoadTaxRates()
	{
		var response = await RequestHelper.MakeRequest(this,
			"config/getTaxRates/",
			new JObject {["scope"] = "taxRates"},
			true, false, false, false);
		// A null response leaves vatRates and stRates as they were.
		if (response != null)
		{
			// Each element of the "vat" and "st" arrays is cast to JObject and wrapped in a
			// TaxRate.
			vatRates = Helper.getArray(response, "vat").Select(t => new TaxRate((JObject) t)).ToArray();
			stRates = Helper.getArray(response, "st").Select(t => new TaxRate((JObject) t)).ToArray();
		}
	}

	private async void mnuRestartHard_Click(object sender, EventArgs e) {
		var response = await RequestHelper.MakeRequest(this, "commons/restart/",
			new JObject {["hard"] = true}, true, false, false, true);
		// The confirmation appears only for a non-null response.
		if (response != null)
			ShowInfo("Сервис перезагружен.", null);
	}

	private void MainForm_FormClosed(object sender, FormClosedEventArgs e) {
		RequestHelper.Terminate();
	}

	/// <summary>
	///  Clean up any resources being used.
	/// </summary>
	/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
	protected override void Dispose(bool disposing) {
		if (disposing && (components != null))
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}
}
