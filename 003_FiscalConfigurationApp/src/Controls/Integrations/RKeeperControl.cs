/*
 * Edits an rkeeper integration's URL, HTTP port, username and password, copying each key into its
 * box and back.
 */
using System.Threading.Tasks;
using Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls.Integrations;

public partial class RKeeperControl : BaseIntegrationControl
{
    public RKeeperControl()
    {
        InitializeComponent();
    }

    public override async Task SetConfig(JObject config)
    {
        txtDomain.Text = Helper.getString(config, "rKeeperUrl");
        txtPort.Text = Helper.getString(config, "httpPort");
        txtUsername.Text = Helper.getString(config, "username");
        txtPassword.Text = Helper.getString(config, "password");
    }

    /// <summary>
    /// The port still becomes a number without trimming, because Number's integer style accepts
    /// surrounding spaces: " 8080 " saves as 8080.
    /// </summary>
    public override JObject GetConfig()
    {
        // Unlike BelvazaControl, values are saved untrimmed.
        var res = new JObject
        {
            { "rKeeperUrl", txtDomain.Text },
            { "httpPort", Number(txtPort.Text) },
            { "username", txtUsername.Text },
            { "password", txtPassword.Text },
        };

        return res;
    }
}
