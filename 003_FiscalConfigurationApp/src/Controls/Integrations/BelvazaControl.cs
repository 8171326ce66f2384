/*
 * Edits a belvaza integration's client id, terminal id, secret, bartender id and service URL, with
 * a two-item switch that puts the test or production address into the URL box.
 */
using System.Threading.Tasks;
using Commons;
using Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls.Integrations;

public partial class BelvazaControl : BaseIntegrationControl
{
    public BelvazaControl()
    {
        InitializeComponent();
        
        cbTest.Items.AddRange(new object[] { "Боевой", "Тестовый" });
        
        // Switching overwrites any typed URL with the matching standard address.
        cbTest.CheckedValueChanged += delegate
        {
            txtDomain.Text = cbTest.Checked ? Const.Urls.BelvazaUrlTest : Const.Urls.BelvazaUrlProd;
        };
    }

    public override async Task SetConfig(JObject config)
    {
        // The service takes a list of clients; the panel shows the first.
        var client = (JObject)config.getArray("clientIds")[0];
        txtClientId.Text = Helper.getString(client, "clientId");
        txtTerminalId.Text = Helper.getString(client, "terminalId");
        txtClientSecret.Text = Helper.getString(config, "client_secret");
        txtBartender.Text = Helper.getString(config, "bartender_id");

        txtDomain.Text = Helper.getString(config, "integrationUrl");

        // The domain is set first so that Checked can be derived from it. Any Checked change that
        // raises the handler then replaces the box with the standard URL.
        cbTest.Checked = txtDomain.Text.Equals(Const.Urls.BelvazaUrlTest);
    }

    public override JObject GetConfig()
    {
        // Only one client is written back, so further entries in clientIds are dropped on save.
        // Values are trimmed, and terminalId goes through Number, so " 42 " is stored as 42.
        var res = new JObject
        {
            { "clientIds", new JArray(new JObject { { "clientId", txtClientId.Text.Trim() }, { "terminalId", Number(txtTerminalId.Text.Trim()) } }) },
            { "client_secret", txtClientSecret.Text.Trim() },
            { "bartender_id", txtBartender.Text.Trim() },
            { "integrationUrl", txtDomain.Text.Trim() },
        };

        return res;
    }
}
