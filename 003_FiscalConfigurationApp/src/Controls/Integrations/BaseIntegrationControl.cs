/*
 * Builds the settings panel for an integration type and converts between its boxes and the JSON
 * config. GetControl picks a subclass by type and fills it through SetConfig when a config exists;
 * callers later read the edits back with GetConfig, and Number turns box text into JSON numbers
 * where it parses.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls.Integrations;

public class BaseIntegrationControl : UserControl
{
    public BaseIntegrationControl()
    {
    }

    private void InitializeComponent()
    {
        SuspendLayout();
        // 
        // BaseIntegrationControl
        // 
        Name = "BaseIntegrationControl";
        Size = new System.Drawing.Size(388, 150);
        ResumeLayout(false);
    }

    /// <summary>
    /// Each of the four panels GetControl creates overrides this and GetConfig.
    /// </summary>
    public virtual Task SetConfig(JObject config)
    {
        throw new NotImplementedException();
    }

    public virtual JObject GetConfig()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// A box's text as the number the service reads; text that is no number is written as it is.
    /// </summary>
    protected static JToken Number(string text)
    {
        // Integer parsing comes first, so "8080" is stored as the whole number 8080 and not as a
        // decimal. "0.5" falls through to decimal, and "" or "abc" stay strings.
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long whole))
            return whole;
        if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal number))
            return number;
        return text;
    }

    public static async Task<BaseIntegrationControl> GetControl(string platform, string type, JObject config)
    {
        config ??= new JObject();

        BaseIntegrationControl result = null;

        try
        {
            // Matching ignores case, so "RKeeper" selects RKeeperControl; an unknown type leaves
            // result null and throws below.
            switch (type.ToLower())
            {
                case "rkeeper":
                    result = new RKeeperControl();
                    break;
                case "belvaza":
                    result = new BelvazaControl();
                    break;
                case "snkterminal":
                    result = new SnkTerminalControl();
                    break;
                case "moy_sklad":
                    result = new MoySkladControl();
                    break;
            }

            if (result == null)
                throw new Exception("Неизвестный тип интеграции: " + type);

            // A new integration has no config yet, and the panels expect their keys.
            if (config.Count > 0)
                await result.SetConfig(config);
        }
        catch (Exception e)
        {
            // Errors are shown, not thrown. An unknown type returns null, but a SetConfig failure
            // still returns the panel with whatever was filled before the failure.
            MainForm.ShowError(e, null);
        }


        return result;
    }
}
