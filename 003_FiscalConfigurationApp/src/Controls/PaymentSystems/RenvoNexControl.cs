/*
 * Edits the settings for payments sent through another service: its url and a payment type name.
 * SetConfig copies both strings into text boxes. GetConfig trims them back into a new object after
 * checking that a non-empty url parses as an absolute URI. Both methods need the boxes that
 * InitializeComponent creates in the constructor.
 */
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// Settings of payments through another RenvoNex service (type RenvoNex), as
/// RenvoNexPaymentService reads them: the service url and paymentType, the payment system that
/// service is asked to use.
/// </summary>
public class RenvoNexControl : BasePaymentControl
{
    private Label label1;
    private TextBox txtUrl;
    private Label label2;
    private TextBox txtPaymentType;
    private System.ComponentModel.IContainer components = null;

    public RenvoNexControl()
    {
        InitializeComponent();
    }

    public override Task SetConfig(JObject config)
    {
        // An empty config keeps the designer defaults.
        if (config.Count == 0) return Task.CompletedTask;
        // A missing key blanks the box, for example {"paymentType":"card"} leaves the url empty.
        txtUrl.Text = config.ContainsKey("url") ? Helper.getString(config, "url") : string.Empty;
        txtPaymentType.Text = config.ContainsKey("paymentType") ? Helper.getString(config, "paymentType") : string.Empty;
        return Task.CompletedTask;
    }

    public override JObject GetConfig()
    {
        var url = txtUrl.Text.Trim();
        if (!string.IsNullOrEmpty(url))
        {
            // Text such as "host/api" throws UriFormatException, so GetConfig returns nothing.
            new Uri(url); // just for check
        }

        // paymentType is not checked, so an empty box saves "".
        return new JObject
        {
            ["url"] = url,
            ["paymentType"] = txtPaymentType.Text.Trim(),
        };
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        label1 = new Label();
        txtUrl = new TextBox();
        label2 = new Label();
        txtPaymentType = new TextBox();
        SuspendLayout();
        // 
        // label1
        // 
        label1.AutoSize = true;
        label1.Location = new Point(74, 17);
        label1.Name = "label1";
        label1.Size = new Size(94, 15);
        label1.TabIndex = 100;
        label1.Text = "Адрес сервиса";
        // 
        // txtUrl
        // 
        txtUrl.Location = new Point(172, 14);
        txtUrl.Name = "txtUrl";
        txtUrl.Size = new Size(190, 23);
        txtUrl.TabIndex = 0;
        // 
        // label2
        // 
        label2.AutoSize = true;
        label2.Location = new Point(46, 46);
        label2.Name = "label2";
        label2.Size = new Size(122, 15);
        label2.TabIndex = 101;
        label2.Text = "Платёжная система";
        // 
        // txtPaymentType
        // 
        txtPaymentType.Location = new Point(172, 43);
        txtPaymentType.Name = "txtPaymentType";
        txtPaymentType.Size = new Size(190, 23);
        txtPaymentType.TabIndex = 1;
        // 
        // RenvoNexControl
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(label1);
        Controls.Add(txtUrl);
        Controls.Add(label2);
        Controls.Add(txtPaymentType);
        Name = "RenvoNexControl";
        Size = new Size(378, 88);
        ResumeLayout(false);
        PerformLayout();
    }
}
