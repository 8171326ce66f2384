/*
 * Holds one integration record and tracks edits against a JSON snapshot. While ShowPanel's panel
 * is hosted, ToJson refreshes Config from it, so IsChanged compares the snapshot with the live
 * boxes; Reset takes a new snapshot.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Commons;
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls.Integrations;

public class Integration
{
    public string Id { get; set; }
    public string Type { get; set; }
    public bool Enabled { get; set; }
    public JObject Config { get; set; }

    public Integration(JObject source)
    {
        originalObject = source.DeepClone() as JObject;

        Id = Helper.getString(source, "id");
        Type = Helper.getString(source, "type");
        Enabled = Helper.getBool(source, "enabled");
        Config = Helper.getObject(source, "config", true);
    }

    public Integration(string type, string id)
    {
        Type = type;
        Id = id;
        Config = new JObject();

        // The snapshot is taken with no panel, so a new record starts unchanged, with an empty
        // config and Enabled false.
        originalObject = ToJson();
    }

    /// <summary>
    /// This compares serialized text, so a source with keys beyond these four, or in another order,
    /// counts as changed until Reset. Calling it also updates Config from the panel.
    /// </summary>
    public bool IsChanged => !originalObject.ToString().Equals(ToJson().ToString());

    public void HidePanel(Panel pnlPaymentControl)
    {
        // Config keeps only what the last ToJson read, so call ToJson before hiding to keep the
        // panel's edits.
        panel = null;
        pnlPaymentControl.Controls.Clear();
    }

    public async Task ShowPanel(string platform, Panel pnlPaymentControl)
    {
        pnlPaymentControl.Controls.Clear();
        panel = await BaseIntegrationControl.GetControl(platform, Type, Config);
        // The panel is cleared again after the await so that only this call's panel remains. When
        // GetControl returns null, ToJson keeps using the stored Config.
        pnlPaymentControl.Controls.Clear();

        if (panel != null)
        {
            panel.Dock = DockStyle.Fill;
            pnlPaymentControl.Controls.Add(panel);
        }
    }

    private JObject originalObject;
    private BaseIntegrationControl panel;

    public JObject ToJson()
    {
        if (panel != null)
        {
            Config = panel.GetConfig();
        }

        return new JObject
        {
            { "id", Id },
            { "type", Type },
            { "enabled", Enabled },
            { "config", Config },
        };
    }

    public void Reset()
    {
        originalObject = ToJson();
    }

    protected bool Equals(Integration other)
    {
        return Id == other.Id;
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        if (obj.GetType() != this.GetType()) return false;
        return Equals((Integration)obj);
    }

    public override int GetHashCode()
    {
        return Id.GetHashCode();
    }
}
