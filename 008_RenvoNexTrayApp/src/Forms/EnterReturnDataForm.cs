/*
 * A dialog asks for the ФМ and ФД numbers of an original receipt and reports the answer back
 * through the fiscal core wrapper. Sync receives the pending request list from outside: it opens
 * one dialog for each new id, keeps dialogs whose ids are still listed, and closes the rest. A
 * static list tracks the open dialogs. A static flag set on close makes the next Sync call return
 * without doing anything. The on-screen number pad edits whichever text box last took focus.
 */
using Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenvoNexTrayApp.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenvoNexTrayApp.Forms;

public partial class EnterReturnDataForm : BaseForm
{
    private readonly FiscalCoreWrapper fiscalCoreWrapper;
    /// <summary>
    /// Set by the two Enter handlers. Until a box has focus, the number pad keys do nothing.
    /// </summary>
    private TextBox activeControl;
    private static bool skipCheck;

    /// <summary>
    /// Holds every dialog opened by Sync until its FormClosed handler removes it.
    /// </summary>
    private static readonly List<EnterReturnDataForm> dialogs = new List<EnterReturnDataForm>();

    private EnterReturnDataForm(FiscalCoreWrapper wrapper, string id, string fmNumber)
    {
        InitializeComponent();
        fiscalCoreWrapper = wrapper;
        Id = id;
        txtFm.Text = fmNumber;
    }

    public string Id { get; private set; }

    private void Dialog_Load(object sender, EventArgs e)
    {
        // Focusing the ФД box here fires its Enter handler, so the number pad targets it from the
        // start.
        txtFd.Focus();
    }

    private async void btnCancel_Click(object sender, EventArgs e)
    {
        Close();
        await SendResult(false, null, null);
    }

    private async void btnOk_Click(object sender, EventArgs e)
    {
        try
        {
            var fmNumber = txtFm.Text.Trim();
            // Works only as a check. If either parse throws, the catch shows the message and the
            // form stays open.
            Helper.parseULong(fmNumber);
            var fdNumber = txtFd.Text.Trim();
            Helper.parseULong(fdNumber);
            Close();
            
            await SendResult(true, fmNumber, fdNumber);
        }

        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void numPad_OnBack(object sender, EventArgs e)
    {
        if (activeControl != null && activeControl.Text.Length > 0)
        {
            // Drops one trailing character, for example "123" becomes "12".
            activeControl.Text = activeControl.Text.Substring(0, activeControl.Text.Length - 1);
        }
    }

    private void numPad_OnClear(object sender, EventArgs e)
    {
        if (activeControl != null)
        {
            activeControl.Text = string.Empty;
        }
    }

    private void numPad_OnKey(object sender, string key)
    {
        if (activeControl != null)
        {
            activeControl.Text += key;
        }
    }

    private void txtFd_Enter(object sender, EventArgs e)
    {
        activeControl = txtFd;
    }

    private void txtFM_Enter(object sender, EventArgs e)
    {
        activeControl = txtFm;
    }

    private Task SendResult(bool success, string fmNumber, string fdNumber)
    {
        return SendResult(fiscalCoreWrapper, this, success, Id, fmNumber, fdNumber);
    }

    private static async Task SendResult(FiscalCoreWrapper fiscalCoreWrapper, Form form, bool success, string id, string fmNumber, string fdNumber)
    {
        // A null fmNumber is sent as an empty string and a null fdNumber as "0", so the cancel
        // path sends success=false with empty/"0" values.
        await fiscalCoreWrapper.MakeRequest(form, "tray/completeReturnDataRequest/", new JObject()
            {
                ["id"] = id,
                ["success"] = success,
                ["fmNumber"] = fmNumber ?? string.Empty,
                ["fdNumber"] = fdNumber ?? "0"
            },
            false,
            null
        );
    }

    private void Dialog_FormClosed(object sender, FormClosedEventArgs e)
    {
        dialogs.Remove(this);
        // Closing a dialog makes the next Sync call return early and clear this flag.
        skipCheck = true;
    }

    public static async Task Sync(FiscalCoreWrapper wrapper, JObject[] requests)
    {
        // For example, requests A and B arrive while dialogs for B and C are open. A gets a new
        // dialog, or is refused at once if the "enterReturnData" setting is off. B is kept. C is
        // closed.
        if (skipCheck)
        {
            skipCheck = false;
            return;
        }

        var ids = new List<string>();
        foreach (var request in requests.ToList())
        {
            var id = request.Value<string>("id");
            var fmNumber = request.Value<string>("fmNumber");
            if (!dialogs.Any(d => d.Id.Equals(id)))
            {
                if (!MainForm.Instance.GetSetting("enterReturnData", false))
                {
                    await SendResult(wrapper, MainForm.Instance, false, id, null, null);
                    continue;
                }

                var dialog = new EnterReturnDataForm(wrapper, id, fmNumber);
                dialogs.Add(dialog);
                dialog.Show();
                ids.Add(id);
            }
            else
            {
                ids.Add(id);
            }
        }

        dialogs.Where(d => !ids.Contains(d.Id)).ToList().ForEach(d => d.Close());
    }
}
