/*
 * Edits a moy_sklad integration. Eleven text boxes map one to one onto config keys, with
 * txtAccountMark stored as app_id.
 */
using System.Threading.Tasks;
using Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls.Integrations;

public partial class MoySkladControl : BaseIntegrationControl
{
    public MoySkladControl()
    {
        InitializeComponent();
    }

    public override async Task SetConfig(JObject config)
    {
        txtAccountMark.Text = Helper.getString(config, "app_id");
        txtAccessToken.Text = Helper.getString(config, "access_token");
        txtSecretKey.Text = Helper.getString(config, "secret_key");
        txtActivationToken.Text = Helper.getString(config, "activation_token");
        txtBalancesLogin.Text = Helper.getString(config, "login");
        txtBalancesLoginPassword.Text = Helper.getString(config, "password");
        txtCustomEntityDocMapping.Text = Helper.getString(config, "doc_custom_entity_mapping");
        txtCustomEntityBalanceMapping.Text = Helper.getString(config, "balance_custom_entity_mapping");
        txtStoreId.Text = Helper.getString(config, "storeId");
        txtSalesTax.Text = Helper.getString(config, "st");
        txtPort.Text = Helper.getString(config, "httpPort");
    }

    public override JObject GetConfig()
    {
        // Values are saved untrimmed. Only st and httpPort go through Number, so "20" becomes the
        // number 20, storeId stays text even when it is all digits, and an empty port is saved as
        // an empty string.
        var res = new JObject
        {
            { "app_id", txtAccountMark.Text },
            { "access_token", txtAccessToken.Text },
            { "secret_key", txtSecretKey.Text },
            { "activation_token", txtActivationToken.Text },
            { "login", txtBalancesLogin.Text },
            { "password", txtBalancesLoginPassword.Text },
            { "doc_custom_entity_mapping", txtCustomEntityDocMapping.Text },
            { "balance_custom_entity_mapping", txtCustomEntityBalanceMapping.Text },
            { "storeId", txtStoreId.Text },
            { "st", Number(txtSalesTax.Text) },
            { "httpPort", Number(txtPort.Text) },
        };

        return res;
    }
}
