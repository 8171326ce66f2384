/*
 * Extends the API account panel with three sale point boxes for the Optima QR config. ReadAccount
 * and WriteAccount override base steps, the reading one still running the base first, and AddRows
 * builds the extra rows. On save, a typed sale point code makes all three sale point values
 * required numbers and replaces accountId; an empty code saves accountId and ignores the other two
 * boxes.
 */
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls.PaymentSystems;

/// <summary>
/// Settings of Optima QR payments, second version (type optima_QR2), as OptimaApi reads them:
/// apiKey, then either the sale point (salePointCode, cashCode, legalPartyId) or accountId, and
/// the optional apiUrl.
/// </summary>
public class OptimaQr2Control : ApiAccountControl
{
    private Label label3;
    private TextBox txtSalePointCode;
    private Label label4;
    private TextBox txtCashCode;
    private Label label5;
    private TextBox txtLegalPartyId;

    public OptimaQr2Control() : base(3)
    {
    }

    protected override void ReadAccount(JObject config)
    {
        // The base reading runs first, then each missing sale point key clears its box.
        base.ReadAccount(config);
        txtSalePointCode.Text = config.ContainsKey("salePointCode") ? Helper.getString(config, "salePointCode") : string.Empty;
        txtCashCode.Text = config.ContainsKey("cashCode") ? Helper.getString(config, "cashCode") : string.Empty;
        txtLegalPartyId.Text = config.ContainsKey("legalPartyId") ? Helper.getString(config, "legalPartyId") : string.Empty;
    }

    protected override void WriteAccount(JObject result)
    {
        // The service reads the sale point when salePointCode is present, and accountId otherwise,
        // so only one of the two sets is saved.
        var salePointCode = txtSalePointCode.Text.Trim();
        // A filled sale point code wins even when the account box is filled too, so accountId is
        // then left out.
        if (!string.IsNullOrEmpty(salePointCode))
        {
            if (!long.TryParse(salePointCode, out long salePointCodeValue))
                throw new Exception("Код точки продаж должен быть числом");
            // Once a sale point code is typed, the other two boxes must parse as well: code "15"
            // with an empty cash code throws the cash code message.
            if (!long.TryParse(txtCashCode.Text.Trim(), out long cashCodeValue))
                throw new Exception("Код кассы должен быть числом");
            if (!long.TryParse(txtLegalPartyId.Text.Trim(), out long legalPartyIdValue))
                throw new Exception("ID юр. лица должен быть числом");
            // Nothing is written until all three values parse, so a throw leaves result untouched;
            // the three are saved as numbers.
            result["salePointCode"] = salePointCodeValue;
            result["cashCode"] = cashCodeValue;
            result["legalPartyId"] = legalPartyIdValue;
        }
        else
        {
            // accountId is saved as trimmed text, and any cash code or legal party ID still in
            // their boxes is ignored.
            result["accountId"] = txtAccountId.Text.Trim();
        }
    }

    /// <summary>
    /// The sale point rows, between the account and the address rows.
    /// </summary>
    protected override void AddRows()
    {
        label3 = new Label();
        txtSalePointCode = new TextBox();
        label4 = new Label();
        txtCashCode = new TextBox();
        label5 = new Label();
        txtLegalPartyId = new TextBox();
        // 
        // label3
        // 
        label3.AutoSize = true;
        // Each label ends at x 168, four pixels left of the boxes at 172 (53 + 115 = 168), and the
        // rows step 29 pixels from y 72 to 130, labels 3 below their boxes.
        label3.Location = new Point(53, 75);
        label3.Name = "label3";
        label3.Size = new Size(115, 15);
        label3.TabIndex = 102;
        label3.Text = "Код точки продаж";
        // 
        // txtSalePointCode
        // 
        txtSalePointCode.Location = new Point(172, 72);
        txtSalePointCode.Name = "txtSalePointCode";
        txtSalePointCode.Size = new Size(190, 23);
        txtSalePointCode.TabIndex = 2;
        // 
        // label4
        // 
        label4.AutoSize = true;
        label4.Location = new Point(102, 104);
        label4.Name = "label4";
        label4.Size = new Size(66, 15);
        label4.TabIndex = 103;
        label4.Text = "Код кассы";
        // 
        // txtCashCode
        // 
        txtCashCode.Location = new Point(172, 101);
        txtCashCode.Name = "txtCashCode";
        txtCashCode.Size = new Size(190, 23);
        txtCashCode.TabIndex = 3;
        // 
        // label5
        // 
        label5.AutoSize = true;
        label5.Location = new Point(88, 133);
        label5.Name = "label5";
        label5.Size = new Size(80, 15);
        label5.TabIndex = 104;
        label5.Text = "ID юр. лица";
        // 
        // txtLegalPartyId
        // 
        txtLegalPartyId.Location = new Point(172, 130);
        txtLegalPartyId.Name = "txtLegalPartyId";
        txtLegalPartyId.Size = new Size(190, 23);
        txtLegalPartyId.TabIndex = 4;
        Controls.Add(label3);
        Controls.Add(txtSalePointCode);
        Controls.Add(label4);
        Controls.Add(txtCashCode);
        Controls.Add(label5);
        Controls.Add(txtLegalPartyId);
    }
}
