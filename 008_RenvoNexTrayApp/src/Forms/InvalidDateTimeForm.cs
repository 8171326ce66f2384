/*
 * A dialog lets the user pick the current date and time, then sends it to the last fiscal core.
 * The picker follows the clock on each timer tick until the user edits it.
 */
using Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Windows.Forms;

namespace RenvoNexTrayApp.Forms;

public partial class InvalidDateTimeForm : BaseForm
{
    private bool hasUserInput;
    private bool ignoreNext;

    public InvalidDateTimeForm()
    {
        InitializeComponent();
        SetCurrentDate();
    }

    private void SetCurrentDate()
    {
        // Suppresses the ValueChanged handler during this programmatic assignment, so an automatic
        // refresh is not counted as user input.
        ignoreNext = true;
        dtPicker.Value = DateTime.Now;
        ignoreNext = false;
        // Reflects only automatic refreshes. Values picked by the user are not copied here.
        CurrentDate = dtPicker.Value;
    }

    public DateTime CurrentDate { get; private set; }

    private void dtPicker_ValueChanged(object sender, EventArgs e)
    {
        if (!ignoreNext)
        {
            hasUserInput = true;
        }
    }

    private void tmrRefresh_Tick(object sender, EventArgs e)
    {
        if (!hasUserInput)
        {
            SetCurrentDate();
        }
    }

    private async void btnOk_Click(object sender, EventArgs e)
    {
        var jObject = new JObject()
        {
            ["dateTime"] = Helper.dateToString(dtPicker.Value)
        };

        btnOk.Enabled = false;

        // A null response leaves the form open and re-enables the button so the user can retry.
        if (await MainForm.Instance.GetFiscalCores().Last().MakeRequest(this, "config/setDateTime/", jObject, true, null) != null)
        {
            Close();
        }
        else
        {
            btnOk.Enabled = true;
        }
    }
}
