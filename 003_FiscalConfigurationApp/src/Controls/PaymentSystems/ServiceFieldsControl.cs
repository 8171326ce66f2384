using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// The panel the payment types share whose settings are a few text fields and the optional
/// serviceUrl. Each type has its own class deriving from this one, naming its fields; the panel
/// takes that class's name and each text box is named after its key.
/// </summary>
public class ServiceFieldsControl : BasePaymentControl
{
    private readonly string[] keys;
    private readonly TextBox[] txtFields;
    private TextBox txtServiceUrl;
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// One row for each field, in this order: its key, the label's text and width, and whether
    /// the text is hidden; the service address row comes last.
    /// </summary>
    protected ServiceFieldsControl(params (string key, string text, int width, bool hidden)[] fields)
    {
        keys = fields.Select(f => f.key).ToArray();
        txtFields = new TextBox[fields.Length];
        InitializeComponent(fields);
    }

    public override Task SetConfig(JObject config)
    {
        // An empty config keeps the designer defaults.
        if (config.Count == 0) return Task.CompletedTask;
        for (int i = 0; i < keys.Length; i++)
            txtFields[i].Text = config.ContainsKey(keys[i]) ? Helper.getString(config, keys[i]) : string.Empty;
        txtServiceUrl.Text = config.ContainsKey("serviceUrl") ? Helper.getString(config, "serviceUrl") : string.Empty;
        return Task.CompletedTask;
    }

    public override JObject GetConfig()
    {
        var serviceUrl = txtServiceUrl.Text.Trim();
        if (!string.IsNullOrEmpty(serviceUrl))
        {
            // Constructing a Uri throws on a malformed or relative address, so a bad address
            // aborts the save.
            new Uri(serviceUrl); // just for check
        }

        var result = new JObject();
        for (int i = 0; i < keys.Length; i++)
            result[keys[i]] = txtFields[i].Text.Trim();

        // Left out when empty, so the default address applies.
        if (!string.IsNullOrEmpty(serviceUrl))
        {
            result["serviceUrl"] = serviceUrl;
        }

        return result;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent((string key, string text, int width, bool hidden)[] fields)
    {
        SuspendLayout();
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        for (int i = 0; i <= fields.Length; i++)
        {
            var (key, text, width, hidden) = i < fields.Length ? fields[i] : ("serviceUrl", "Адрес сервиса", 94, false);
            var label = new Label();
            var txt = new TextBox();
            // 
            // label, right-aligned against the text box
            // 
            label.AutoSize = true;
            label.Location = new Point(168 - width, 17 + 29 * i);
            label.Name = "label" + (i + 1);
            label.Size = new Size(width, 15);
            label.TabIndex = 100 + i;
            label.Text = text;
            // 
            // text box
            // 
            txt.Location = new Point(172, 14 + 29 * i);
            txt.Name = "txt" + char.ToUpper(key[0]) + key.Substring(1);
            if (hidden) txt.PasswordChar = '*';
            txt.Size = new Size(190, 23);
            txt.TabIndex = i;
            Controls.Add(label);
            Controls.Add(txt);
            if (i < fields.Length) txtFields[i] = txt; else txtServiceUrl = txt;
        }
        // 
        // the panel, named after the class built
        // 
        Name = GetType().Name;
        Size = new Size(378, 59 + 29 * fields.Length);
        ResumeLayout(false);
        PerformLayout();
    }
}
