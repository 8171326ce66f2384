/*
 * Edits the Atol printer's part of a JSON config. SetConfig loads the saved driver settings text,
 * the print mode and the QR flag. GetConfig checks them and writes them back. The settings text is
 * filled from the Atol driver's own properties dialog. Each button click makes a driver through
 * InitDriver and releases it through CloseDriver in its finally block, so a driver object lives
 * only for one click.
 */
using Atol.Drivers10.Fptr;
using Commons.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Windows.Forms;

namespace FiscalConfigurationApp.Controls
{
    public partial class AtolPrinterControl : UserControl, IPrinterControl
    {
        /// <summary>
        /// Driver settings kept as JSON text; null until SetConfig finds an "atolConfig" object or
        /// the properties dialog returns OK.
        /// </summary>
        string atolConfig;
        Fptr driver;

        public AtolPrinterControl()
        {
            InitializeComponent();
        }

        public void SetOptions(JObject options)
        {
        }

        public void SetConfig(JObject config)
        {
            // A missing key leaves this null, so GetConfig refuses to save until settings are
            // chosen.
            atolConfig = config.ContainsKey("atolConfig") ? ((JObject)config["atolConfig"]).ToString() : null;
            chkQrOverlay.Checked = config["qrOverlay"].ToObject<bool>();
            // Any other mode string gives -1, which leaves the list empty and makes GetConfig
            // demand a choice.
            cmbMode.SelectedIndex = config.GetValue("mode").ToString() switch
            {
                "text" => 0,
                "graphic" => 1,
                _ => -1,
            };
        }

        public void GetConfig(JObject config)
        {
            if (string.IsNullOrEmpty(atolConfig))
            {
                throw new Exception("Выберите параметры Атол");
            }
            if (cmbMode.SelectedIndex < 0)
            {
                throw new Exception("Выберите режим печати");
            }
            var mode = cmbMode.SelectedIndex switch
            {
                0 => "text",
                1 => "graphic",
                _ => "text",
            };

            // The settings are written back as parsed JSON rather than text, matching the JObject
            // that SetConfig reads.
            config["atolConfig"] = Helper.parseJson(atolConfig);
            config["mode"] = mode;
            config["qrOverlay"] = chkQrOverlay.Checked;
        }

        /// <summary>
        /// Settings are applied only when a new driver is created; an existing driver is reused as
        /// is.
        /// </summary>
        void InitDriver()
        {
            if (driver == null)
            {
                driver = new Fptr();
                if (!string.IsNullOrEmpty(atolConfig))
                {
                    driver.setSettings(atolConfig);
                }
            }
        }

        void CloseDriver()
        {
            // A failed close is reported, not rethrown, and the field is cleared anyway so the
            // next click starts with a fresh driver.
            if (driver != null)
            {
                try
                {
                    driver.close();
                }
                catch (Exception ex)
                {
                    MainForm.ShowError(ex);
                }
                driver = null;
            }
        }

        void btnConfigureAtol_Click(object sender, EventArgs e)
        {
            try
            {
                InitDriver();
                var status = driver.showProperties(0, MainForm.Instance.Handle);
                // If the dialog does not return OK, the earlier settings stay.
                if (status == Fptr.LIBFPTR_OK)
                {
                    atolConfig = driver.getSettings();
                }
            }
            catch (Exception ex)
            {
                MainForm.ShowError(ex);
            }
            finally
            {
                CloseDriver();
            }
        }

        /// <summary>
        /// Turns a non-OK status into an exception, using the driver's description when it has one
        /// and its error code otherwise.
        /// </summary>
        void CheckError(int status)
        {
            if (status != Fptr.LIBFPTR_OK)
            {
                var errorDescription = driver.errorDescription();
                if (!string.IsNullOrEmpty(errorDescription))
                {
                    throw new Exception(errorDescription);
                }
                else
                {
                    throw new Exception("Ошибка запроса " + driver.errorCode());
                }
            }
        }

        void btnDeleteHeaders_Click(object sender, EventArgs e)
        {
            try
            {
                var r = MessageBox.Show(MainForm.Instance,
                    "Это действие приведёт к полной очистке заголовка на ККМ, продолжать?",
                    "Подтверждение", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                if (r != DialogResult.Yes)
                {
                    return;
                }

                InitDriver();

                // Any failed step throws, so later steps are skipped while the finally block still
                // closes the driver.
                CheckError(driver.open());

                CheckError(driver.clearPictures());

                driver.setParam(0x0010000, "");
                CheckError(driver.setHeaderLines());
            }
            catch (Exception ex)
            {
                MainForm.ShowError(ex);
            }
            finally
            {
                CloseDriver();
            }
        }
    }
}
