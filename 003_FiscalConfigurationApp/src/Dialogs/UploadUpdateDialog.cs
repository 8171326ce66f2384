/*
 * A file must be picked first, since only the picker enables the upload button. The upload then
 * checks the file again, asks for confirmation, reads the whole file into memory and posts it. The
 * dialog closes with OK only when a reply comes back.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Dialogs
{
    /// <summary>
    /// Sends an update package to the service, which installs it and restarts. The platform of
    /// the connected service decides the package kind: an APK for Android, an archive otherwise.
    /// </summary>
    public partial class UploadUpdateDialog : Form
    {
        /// <summary>
        /// Set once by the caller and compared only with the exact string "android".
        /// </summary>
        private readonly string platform;

        public UploadUpdateDialog(string platform)
        {
            this.platform = platform;

            InitializeComponent();
        }

        /// <summary>
        /// Calling Equals on the literal means a null platform gives false instead of throwing. Any
        /// other value, such as "Android", gets the zip filter.
        /// </summary>
        private bool IsAndroid => "android".Equals(platform);

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            using (var dlg = new OpenFileDialog()
            {
                Title = "Выберите пакет обновления",
                CheckFileExists = true,
                CheckPathExists = true,
                Filter = IsAndroid ? "*.apk|*.apk" : "*.zip|*.zip",
            })
            {
                // Cancelling the picker keeps the previous file and button state.
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    txtFile.Text = dlg.FileName;
                    btnUpload.Enabled = true;
                }
            }
        }

        private async void btnUpload_Click(object sender, EventArgs e)
        {
            try
            {
                var fileName = txtFile.Text;
                // The file may have been moved or deleted after it was picked, so its existence is
                // checked again here.
                if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
                    throw new Exception("Выберите файл обновления");

                if (MessageBox.Show(this, "После загрузки обновления сервис будет перезапущен. Продолжать?", "Внимание",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;

                // The whole package goes in one request as base64; the long timeout covers the
                // transfer of a large file.
                var response = await RequestHelper.MakeRequest(this, "config/uploadUpdate/", new JObject
                {
                    ["fileName"] = Path.GetFileName(fileName),
                    ["data"] = Convert.ToBase64String(File.ReadAllBytes(fileName)),
                }, true, true, true, false);

                // A null reply leaves the dialog open, so the user can try again.
                if (response != null)
                {
                    MainForm.ShowInfo("Обновление загружено. Сервис будет перезапущен.", this);
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
            catch (Exception ex)
            {
                // Failures while reading or encoding the file also end up here.
                MainForm.ShowError(ex, this);
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }
}
