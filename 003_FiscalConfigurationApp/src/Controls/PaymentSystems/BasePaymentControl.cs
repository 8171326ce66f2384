/*
 * A base user control for payment-system settings panels, plus a factory that builds the right
 * panel for a payment type and target platform. GetControl maps the type string, and for some
 * types the platform, to a concrete subclass, then awaits SetConfig on it with the given JSON
 * settings. Subclasses are expected to override SetConfig and GetConfig, since the base versions
 * throw. Any failure during creation or configuration is reported through MainForm.ShowError
 * instead of being thrown to the caller.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls.PaymentSystems;

public class BasePaymentControl : UserControl
{
    /// <summary>
    /// Loads a JSON settings object into the control; GetControl awaits this right after
    /// construction, and the base version throws NotSupportedException.
    /// </summary>
    public virtual Task SetConfig(JObject config)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Returns the control's current settings as JSON, the counterpart of SetConfig; the base
    /// version throws NotSupportedException.
    /// </summary>
    public virtual JObject GetConfig()
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Type matching is exact and case-sensitive, which is why some spellings such as "cct" and
    /// "CCT" are listed separately.
    /// </summary>
    public static async Task<BasePaymentControl> GetControl(string platform, string type, JObject config)
    {
        // A null config is replaced by an empty JObject, so SetConfig never receives null.
        config ??= new JObject();

        BasePaymentControl result = null;

        try
        {
            switch (type)
            {
                case "payMob":
                case "cct":
                case "CCT":
                    // Only the exact lowercase "android" picks the Android variant; a null
                    // platform throws NullReferenceException, which the catch handles, leaving
                    // result null.
                    result = platform.Equals("android") ? new AndroidPayMobControl() : new PayMobControl();
                    break;

                case "mkassa":
                    result = new MkassaControl();
                    break;

                case "mkassa_QR":
                    result = new MkassaQrControl();
                    break;

                case "cPos":
                    result = new CPosControl();
                    break;

                case "posSoft":
                    result = platform.Equals("android") ? new AndroidPosSoftControl() : new PosSoftControl();
                    break;

                case "unifiedPos":
                    result = new UnifiedPosControl();
                    break;

                case "optima":
                    result = new OptimaControl();
                    break;

                case "optima_QR":
                    result = new OptimaQrControl();
                    break;

                case "optima_QR2":
                    result = new OptimaQr2Control();
                    break;

                case "oDengi":
                case "ODengi":
                    result = new ODengiControl();
                    break;

                case "payMob_Web":
                case "cct_Web":
                case "CCT_Web":
                    result = new PayMobWebControl();
                    break;

                case "vendotek":
                    result = new VendotekControl();
                    break;

                case "demir_QR":
                    result = new DemirQrControl();
                    break;

                case "token":
                case "demir":
                    result = new TokenControl();
                    break;

                case "kicb":
                    // Here "android" selects KicbControl and every other platform selects
                    // KicbWinControl.
                    result = platform.Equals("android") ? new KicbControl() : new KicbWinControl();
                    break;

                case "RenvoNex":
                    result = new RenvoNexControl();
                    break;

                case "finik":
                    result = new FinikControl();
                    break;

                case "minu_QR":
                    result = new MinuQrControl();
                    break;

                case "minu":
                    result = new MinuControl();
                    break;

                case "zeroPay":
                    result = new ZeroPayControl();
                    break;

                case "slk":
                    result = new SlkPaymentControl();
                    break;

                case "kozen":
                    result = new KozenControl();
                    break;

                default:
                    // Thrown inside the try, so an unknown type is shown as an error and the
                    // method returns null.
                    throw new Exception($"Неизвестный тип платежной системы: {type}");
            }

            // If SetConfig throws, the control already created is still returned after the error
            // is shown.
            await result.SetConfig(config);
        }
        catch (Exception e)
        {
            // Errors are shown, not rethrown, so callers must check the result for null.
            MainForm.ShowError(e, null);
        }

        return result;
    }


    #region Windows Form Designer generated code

    /// <summary>
    /// Designer layout that names the control and sets its default size to 388 by 150.
    /// </summary>
    private void InitializeComponent()
    {
        SuspendLayout();
        // 
        // BasePaymentControl
        // 
        Name = "BasePaymentControl";
        Size = new Size(388, 150);
        ResumeLayout(false);
    }

    #endregion
}
