/*
 * Maps the PayMob web payment settings between a JSON object and a panel holding a server url box
 * and five check boxes. SetConfig fills the controls from the object, and GetConfig builds a new
 * object from them. The two methods share only those controls, so the constructor's
 * InitializeComponent call must run before either. When GetConfig returns, it has written all six
 * keys, so a saved object reloads to the same state.
 */
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// Settings of PayMob through its web server (type payMob_Web), as PayMobWebService reads them.
/// The shift-close receipts and the X report are printed unless switched off, the other
/// receipts only when switched on.
/// </summary>
public class PayMobWebControl : BasePaymentControl
{
    private Label label1;
    private TextBox txtUrl;
    private CheckBox chkFullRefunds;
    private CheckBox chkPrintPaymentReceipts;
    private CheckBox chkPrintRefundReceipts;
    private CheckBox chkPrintCloseShiftReceipts;
    private CheckBox chkPrintXReport;
    private System.ComponentModel.IContainer components = null;

    public PayMobWebControl()
    {
        InitializeComponent();
    }

    public override Task SetConfig(JObject config)
    {
        // An empty config keeps the designer defaults.
        if (config.Count == 0) return Task.CompletedTask;
        // A missing key blanks the box rather than keeping earlier text; for example
        // {"fullRefunds":true} leaves the url empty.
        txtUrl.Text = config.ContainsKey("url") ? Helper.getString(config, "url") : string.Empty;
        // The && skips getBool when the key is absent, and the box is then unchecked.
        chkFullRefunds.Checked = config.ContainsKey("fullRefunds") && Helper.getBool(config, "fullRefunds");
        chkPrintPaymentReceipts.Checked = config.ContainsKey("printPaymentReceipts") && Helper.getBool(config, "printPaymentReceipts");
        chkPrintRefundReceipts.Checked = config.ContainsKey("printRefundReceipts") && Helper.getBool(config, "printRefundReceipts");
        // These two default to on when the key is missing, as in the service.
        chkPrintCloseShiftReceipts.Checked = !config.ContainsKey("printCloseShiftReceipts") || Helper.getBool(config, "printCloseShiftReceipts");
        // For example {"printXReport":false} unchecks the box, while {"url":"x"} checks it.
        chkPrintXReport.Checked = !config.ContainsKey("printXReport") || Helper.getBool(config, "printXReport");
        return Task.CompletedTask;
    }

    public override JObject GetConfig()
    {
        // Trimming keeps surrounding spaces out of the saved url.
        var url = txtUrl.Text.Trim();
        if (!string.IsNullOrEmpty(url))
        {
            // The Uri constructor throws UriFormatException for text that is not an absolute URI,
            // such as "server/pay". The exception leaves GetConfig, so nothing is returned; an
            // empty url skips the check and is saved as "".
            new Uri(url); // just for check
        }

        // Unchecked boxes are written as false rather than left out, which matters for the last
        // two keys because SetConfig reads them as on when they are missing.
        return new JObject
        {
            ["url"] = url,
            ["fullRefunds"] = chkFullRefunds.Checked,
            ["printPaymentReceipts"] = chkPrintPaymentReceipts.Checked,
            ["printRefundReceipts"] = chkPrintRefundReceipts.Checked,
            ["printCloseShiftReceipts"] = chkPrintCloseShiftReceipts.Checked,
            ["printXReport"] = chkPrintXReport.Checked,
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

    /// <summary>
    /// The close-shift and X-report boxes start checked, so a new panel matches SetConfig's
    /// defaults.
    /// </summary>
    private void InitializeComponent()
    {
        label1 = new Label();
        txtUrl = new TextBox();
        chkFullRefunds = new CheckBox();
        chkPrintPaymentReceipts = new CheckBox();
        chkPrintRefundReceipts = new CheckBox();
        chkPrintCloseShiftReceipts = new CheckBox();
        chkPrintXReport = new CheckBox();
        SuspendLayout();
        // 
        // label1
        // 
        label1.AutoSize = true;
        label1.Location = new Point(74, 17);
        label1.Name = "label1";
        label1.Size = new Size(94, 15);
        label1.TabIndex = 100;
        label1.Text = "Адрес сервера";
        // 
        // txtUrl
        // 
        txtUrl.Location = new Point(172, 14);
        txtUrl.Name = "txtUrl";
        txtUrl.Size = new Size(190, 23);
        txtUrl.TabIndex = 0;
        // 
        // chkFullRefunds
        // 
        chkFullRefunds.AutoSize = true;
        chkFullRefunds.Location = new Point(172, 45);
        chkFullRefunds.Name = "chkFullRefunds";
        chkFullRefunds.Size = new Size(177, 19);
        chkFullRefunds.TabIndex = 1;
        chkFullRefunds.Text = "Только полные возвраты";
        chkFullRefunds.UseVisualStyleBackColor = true;
        // 
        // chkPrintPaymentReceipts
        // 
        chkPrintPaymentReceipts.AutoSize = true;
        chkPrintPaymentReceipts.Location = new Point(172, 74);
        chkPrintPaymentReceipts.Name = "chkPrintPaymentReceipts";
        chkPrintPaymentReceipts.Size = new Size(163, 19);
        chkPrintPaymentReceipts.TabIndex = 2;
        chkPrintPaymentReceipts.Text = "Печатать чеки оплаты";
        chkPrintPaymentReceipts.UseVisualStyleBackColor = true;
        // 
        // chkPrintRefundReceipts
        // 
        chkPrintRefundReceipts.AutoSize = true;
        chkPrintRefundReceipts.Location = new Point(172, 103);
        chkPrintRefundReceipts.Name = "chkPrintRefundReceipts";
        chkPrintRefundReceipts.Size = new Size(177, 19);
        chkPrintRefundReceipts.TabIndex = 3;
        chkPrintRefundReceipts.Text = "Печатать чеки возврата";
        chkPrintRefundReceipts.UseVisualStyleBackColor = true;
        // 
        // chkPrintCloseShiftReceipts
        // 
        chkPrintCloseShiftReceipts.AutoSize = true;
        chkPrintCloseShiftReceipts.Checked = true;
        chkPrintCloseShiftReceipts.CheckState = CheckState.Checked;
        chkPrintCloseShiftReceipts.Location = new Point(172, 132);
        chkPrintCloseShiftReceipts.Name = "chkPrintCloseShiftReceipts";
        chkPrintCloseShiftReceipts.Size = new Size(212, 19);
        chkPrintCloseShiftReceipts.TabIndex = 4;
        chkPrintCloseShiftReceipts.Text = "Печатать чек закрытия смены";
        chkPrintCloseShiftReceipts.UseVisualStyleBackColor = true;
        // 
        // chkPrintXReport
        // 
        chkPrintXReport.AutoSize = true;
        chkPrintXReport.Checked = true;
        chkPrintXReport.CheckState = CheckState.Checked;
        chkPrintXReport.Location = new Point(172, 161);
        chkPrintXReport.Name = "chkPrintXReport";
        chkPrintXReport.Size = new Size(135, 19);
        chkPrintXReport.TabIndex = 5;
        chkPrintXReport.Text = "Печатать X-отчёт";
        chkPrintXReport.UseVisualStyleBackColor = true;
        // 
        // PayMobWebControl
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(label1);
        Controls.Add(txtUrl);
        Controls.Add(chkFullRefunds);
        Controls.Add(chkPrintPaymentReceipts);
        Controls.Add(chkPrintRefundReceipts);
        Controls.Add(chkPrintCloseShiftReceipts);
        Controls.Add(chkPrintXReport);
        Name = "PayMobWebControl";
        Size = new Size(378, 204);
        ResumeLayout(false);
        PerformLayout();
    }
}
