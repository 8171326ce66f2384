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
        txtDomain.Text = Helper.getString(config, "domain");
        // Port is kept as text; no number check is made before saving.
        txtPort.Text = Helper.getString(config, "port");
    }

    public override JObject GetConfig()
    {
        // Unlike BelvazaControl, values are saved untrimmed.
        var res = new JObject
        {
            { "domain", txtDomain.Text },
            { "port", txtPort.Text }
        };

        return res;
    }
}
