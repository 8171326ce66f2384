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
        
        // Item order matters only for display; the checkbox state alone drives which URL is
        // written into the domain box.
        cbTest.Items.AddRange(new object[] { "Боевой", "Тестовый" });
        
        cbTest.CheckedValueChanged += delegate
        {
            // Toggling overwrites any hand-edited domain with the fixed test or production URL.
            txtDomain.Text = cbTest.Checked ? Const.Urls.BelvazaUrlTest : Const.Urls.BelvazaUrlProd;
        };
    }

    public override async Task SetConfig(JObject config)
    {
        txtClientId.Text = Helper.getString(config, "client_id");
        txtClientSecret.Text = Helper.getString(config, "client_secret");
        txtBartender.Text = Helper.getString(config, "bartender_id");

        txtDomain.Text = Helper.getString(config, "domain");

        // The test flag is derived from the stored domain, so any domain other than the exact test
        // URL shows as production.
        cbTest.Checked = txtDomain.Text.Equals(Const.Urls.BelvazaUrlTest);
    }

    public override JObject GetConfig()
    {
        // Values are trimmed here, so saved JSON can differ from what SetConfig loaded and mark
        // the integration as changed.
        var res = new JObject
        {
            { "client_id", txtClientId.Text.Trim() },
            { "client_secret", txtClientSecret.Text.Trim() },
            { "bartender_id", txtBartender.Text.Trim() },
            { "domain", txtDomain.Text.Trim() },
        };

        return res;
    }
}
