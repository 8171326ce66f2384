/*
 * Edits an snkterminal integration, whose config is the single terminal_id key.
 */
using System.Threading.Tasks;
using Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls.Integrations;

public partial class SnkTerminalControl : BaseIntegrationControl
{
    public SnkTerminalControl()
    {
        InitializeComponent();
    }

    public override async Task SetConfig(JObject config)
    {
        txtTerminalId.Text = Helper.getString(config, "terminal_id");
    }

    public override JObject GetConfig()
    {
        // The id is saved exactly as typed, as a string, without Number.
        var res = new JObject
        {
            { "terminal_id", txtTerminalId.Text },
        };

        return res;
    }
}
