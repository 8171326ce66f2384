/*
 * Loads and saves the settings of one payment-system panel as JSON. SetConfig first fills the USB
 * device list from a server request, then copies config values into the controls. GetConfig reads
 * the controls back into a new JObject with the same keys SetConfig reads.
 */
using Commons.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FiscalConfigurationApp.Controls.PaymentSystems;

public partial class PayMobControl : BasePaymentControl
{
    public PayMobControl()
    {
        InitializeComponent();
    }

    public override async Task SetConfig(JObject config)
    {
        var usbDeviceResponse = await RequestHelper.MakeRequest(MainForm.Instance, "config/getUsbDevices", null, true, false, false, false);

        if (usbDeviceResponse != null)
        {
            // Each device's id becomes the combo's Key (ValueMember) and its name the displayed
            // Value; duplicate ids make ToDictionary throw.
            this.cmbUsbDevice.DataSource = usbDeviceResponse.getArray("usbDevices").ToDictionary(t => t["id"].ToString(), t => t["name"].ToString()).ToList();
        }

        // An empty config keeps the designer defaults, such as the 60-second timeout.
        if (config.Count == 0) return;

        this.chkUseUSB.Checked = config.getBool("useUSB");
        this.chkUseWeb.Checked = config.getBool("useWeb");
        this.cmbUsbDevice.SelectedValue = config.ContainsKey("usbDevice") ? config.getString("usbDevice") ?? string.Empty : string.Empty;
        this.cmbService.Text = config.getString("service");

        string serviceId = config.getString("serverId");
        if (string.IsNullOrEmpty(serviceId))
        {
            // Index 0 is the default entry, which GetConfig writes back as an empty serverId.
            this.cmbServerId.SelectedIndex = 0;
        }
        else
        {
            this.cmbServerId.Text = serviceId;
        }

        this.txtPassword.Text = config.getString("password");
        this.txtWebAddress.Text = config.getString("webAddress");
        if (config.ContainsKey("requestTimeoutInSeconds"))
        {
            // The timeout box allows only 1 to 600, so a stored value outside that range throws
            // here.
            this.txtRequestTimeoutInSeconds.Value = config.getInt("requestTimeoutInSeconds");
        }
        this.chkWindowsPayMobFullRefunds.Checked = config.ContainsKey("fullRefunds") && config.getBool("fullRefunds");
    }

    public override JObject GetConfig()
    {
        var url = txtWebAddress.Text?.Trim() ?? string.Empty;
        if (!string.IsNullOrEmpty(url))
        {
            // The Uri constructor throws on a malformed non-empty address, so GetConfig fails
            // before building any JSON; an empty address passes.
            new Uri(url); // just for check
        }

        // usbDevice is the selected device id, or null when nothing is selected.
        return new JObject
        {
            ["useUSB"] = this.chkUseUSB.Checked,
            ["useWeb"] = this.chkUseWeb.Checked,
            ["usbDevice"] = this.cmbUsbDevice.SelectedValue as string,
            ["service"] = this.cmbService.Text?.Trim() ?? string.Empty,
            ["serverId"] = cmbServerId.SelectedIndex == 0 ? string.Empty : cmbServerId.Text,
            ["password"] = this.txtPassword.Text?.Trim() ?? string.Empty,
            ["webAddress"] = url,
            ["requestTimeoutInSeconds"] = (int)this.txtRequestTimeoutInSeconds.Value,
            ["fullRefunds"] = this.chkWindowsPayMobFullRefunds.Checked,
        };
    }

}
