/*
 * Edits the server's list of integrations. The list is loaded from config/getIntegrationSettings,
 * shown in a list box, and the whole list is written back to config/setIntegrationSettings.
 * Selecting an item swaps its settings panel into pnlContainer and binds the Enabled checkbox to
 * it. Before any switch or reload, unsaved changes to the current item can be saved after a
 * prompt. The ignoreNextChange flag stops that prompt during changes the dialog makes itself. The
 * flag is cleared through BeginInvoke, after the selection events already queued have run.
 */
using Commons;
using Commons.Utils;
using FiscalConfigurationApp.Controls.Integrations;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FiscalConfigurationApp.Dialogs
{
    public class IntegrationsEditorDialog : Form
    {
        /// <summary>
        /// Bound to lstIntegrations as its DataSource, so adding or removing items updates the list
        /// box.
        /// </summary>
        private readonly BindingList<Integration> integrations = new BindingList<Integration>();
        /// <summary>
        /// When set, CheckIntegration skips the save prompt and RefreshIntegration skips Reset on
        /// the item being left.
        /// </summary>
        private bool ignoreNextChange = false;
        /// <summary>
        /// The item whose panel is currently shown; the checkbox state is copied into it before
        /// each save or switch.
        /// </summary>
        private Integration currentIntegration;

        private IContainer components = null;
        private Panel pnlPaymentSystem;
        private Panel pnlContainer;
        private CheckBox chkEnabled;
        private Button btnLoad;
        private Button btnSet;
        private Button btnDelete;
        private Button btnAdd;
        private ListBox lstIntegrations;

        public IntegrationsEditorDialog()
        {
            InitializeComponent();
        }

        private async void DocumentEditorDialog_Load(object sender, EventArgs e)
        {
            await LoadIntegrationSettings();
        }

        private async Task LoadIntegrationSettings()
        {
            try
            {
                // Offers to save pending edits before the reload replaces them.
                await CheckIntegration();

                JObject response = await RequestHelper.MakeRequest(this, "config/getIntegrationSettings/");

                if (response == null)
                    return;

                JArray data = response.getArray("integrations");


                // Clearing the list raises selection changes for items that are being replaced.
                ignoreNextChange = true;
                integrations.Clear();
                data.OfType<JObject>().Select(t => new Integration(t)).ToList().ForEach(t => integrations.Add(t));

                lstIntegrations.DataSource = integrations;

                if (integrations.Count > 0)
                {
                    // If a selection already exists, the refresh is run directly. Otherwise
                    // setting index 0 raises SelectedIndexChanged, which refreshes.
                    ignoreNextChange = true;

                    if (lstIntegrations.SelectedIndex >= 0)
                        await RefreshIntegration();
                    else
                        lstIntegrations.SelectedIndex = 0;
                }
            }
            catch (Exception e)
            {
                MainForm.ShowError(e, this);
            }
        }

        private async Task SaveIntegrationSettings()
        {
            try
            {
                // Copies the checkbox into the current item first so the sent JSON includes it.
                UpdateIntegrationFields();

                JObject data = new JObject
                {
                    ["integrations"] = new JArray(integrations.Select(t => t.ToJson()).ToArray())
                };

                await RequestHelper.MakeRequest(this, "config/setIntegrationSettings/", data);

                currentIntegration?.Reset();

            }
            catch (Exception e)
            {
                MainForm.ShowError(e, this);
            }
        }

        private void UpdateIntegrationFields()
        {
            if (currentIntegration != null)
            {
                currentIntegration.Enabled = chkEnabled.Checked;
            }
        }

        private async Task CheckIntegration()
        {
            UpdateIntegrationFields();

            // The prompt appears only for a real user switch of an edited item, not while the flag
            // is set.
            if (!ignoreNextChange && currentIntegration != null && currentIntegration.IsChanged)
            {
                if (MessageBox.Show(this, "Вы хотите сохранить изменения в интеграции?", "Внимание", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    await SaveIntegrationSettings();
                }
            }

            // The flag is cleared after the events already posted to the message queue, so
            // selection changes raised by the same operation still see it set.
            BeginInvoke(new Action(() =>
            {
                ignoreNextChange = false;

            }));
        }

        private async Task RefreshIntegration()
        {
            try
            {
                await CheckIntegration();

                // An unsaved item is reset when the user leaves it, whether or not they chose to
                // save.
                if (!ignoreNextChange)
                {
                    currentIntegration?.Reset();
                }

                // The old panel is hidden before the selection is read, so only one panel occupies
                // pnlContainer.
                currentIntegration?.HidePanel(pnlContainer);

                currentIntegration = (Integration)lstIntegrations.SelectedItem;

                if (currentIntegration != null)
                {
                    chkEnabled.Checked = currentIntegration.Enabled;
                    await currentIntegration.ShowPanel(MainForm.Instance.Platform, pnlContainer);
                }
                else
                {
                    chkEnabled.Checked = false;
                }
            }
            catch (Exception e)
            {
                MainForm.ShowError(e, this);
            }
        }

        private async void lstIntegrations_SelectedIndexChanged(object sender, EventArgs e)
        {
            await RefreshIntegration();
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            try
            {
                AddIntegrationDialog addIntegrationDialog = new AddIntegrationDialog(MainForm.Instance.Platform);

                if (addIntegrationDialog.ShowDialog(this) == DialogResult.OK)
                {
                    Integration newItem = new Integration(addIntegrationDialog.IntegrationType, addIntegrationDialog.IntegrationName);

                    // IDs are compared without case, so "Bank" and "bank" count as duplicates.
                    if (integrations.Any(p => p.Id.Equals(newItem.Id, StringComparison.InvariantCultureIgnoreCase)))
                        throw new Exception("Интеграция с таким идентификатором уже существует.");

                    integrations.Add(newItem);
                    lstIntegrations.SelectedItem = newItem;

                    // The refresh is deferred and the flag is set, so switching to the new item
                    // does not prompt about the item just left.
                    BeginInvoke(new Action(async () =>
                    {
                        ignoreNextChange = true;
                        await RefreshIntegration();
                    }));

                }
            }
            catch (Exception ex)
            {
                MainForm.ShowError(ex, this);
            }
        }

        private async void btnDelete_Click(object sender, EventArgs e)
        {
            if (lstIntegrations.SelectedItem != null && MessageBox.Show(this, "Вы точно хотите удалить эту интеграцию?", "Внимание", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                // Set before the removal so the deleted item's edits are neither prompted for nor
                // reset.
                ignoreNextChange = true;

                integrations.Remove((Integration)lstIntegrations.SelectedItem);

                // Picks up whatever item the list box now selects, or clears the checkbox if the
                // list is empty.
                await RefreshIntegration();
            }
        }

        private async void btnSet_Click(object sender, EventArgs e)
        {
            await SaveIntegrationSettings();
        }

        private async void btnLoad_Click(object sender, EventArgs e)
        {
            await LoadIntegrationSettings();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            pnlPaymentSystem = new Panel();
            pnlContainer = new Panel();
            chkEnabled = new CheckBox();
            btnLoad = new Button();
            btnSet = new Button();
            btnDelete = new Button();
            btnAdd = new Button();
            lstIntegrations = new ListBox();
            pnlPaymentSystem.SuspendLayout();
            SuspendLayout();
            // 
            // pnlPaymentSystem
            // 
            pnlPaymentSystem.BorderStyle = BorderStyle.FixedSingle;
            pnlPaymentSystem.Controls.Add(pnlContainer);
            pnlPaymentSystem.Controls.Add(chkEnabled);
            pnlPaymentSystem.Location = new Point(237, 39);
            pnlPaymentSystem.Name = "pnlPaymentSystem";
            pnlPaymentSystem.Size = new Size(515, 339);
            pnlPaymentSystem.TabIndex = 41;
            // 
            // pnlContainer
            // 
            pnlContainer.Location = new Point(1, 40);
            pnlContainer.Name = "pnlContainer";
            pnlContainer.Size = new Size(513, 296);
            pnlContainer.TabIndex = 5;
            // 
            // chkEnabled
            // 
            chkEnabled.AutoSize = true;
            chkEnabled.Location = new Point(15, 15);
            chkEnabled.Name = "chkEnabled";
            chkEnabled.Size = new Size(83, 19);
            chkEnabled.TabIndex = 0;
            chkEnabled.Text = "Включено";
            chkEnabled.UseVisualStyleBackColor = true;
            // 
            // btnLoad
            // 
            btnLoad.Location = new Point(673, 9);
            btnLoad.Name = "btnLoad";
            btnLoad.Size = new Size(79, 23);
            btnLoad.TabIndex = 40;
            btnLoad.Text = "Обновить";
            btnLoad.UseVisualStyleBackColor = true;
            btnLoad.Click += btnLoad_Click;
            // 
            // btnSet
            // 
            btnSet.Location = new Point(588, 9);
            btnSet.Name = "btnSet";
            btnSet.Size = new Size(79, 23);
            btnSet.TabIndex = 39;
            btnSet.Text = "Установить";
            btnSet.UseVisualStyleBackColor = true;
            btnSet.Click += btnSet_Click;
            // 
            // btnDelete
            // 
            btnDelete.Location = new Point(93, 9);
            btnDelete.Name = "btnDelete";
            btnDelete.Size = new Size(75, 23);
            btnDelete.TabIndex = 37;
            btnDelete.Text = "Удалить";
            btnDelete.UseVisualStyleBackColor = true;
            btnDelete.Click += btnDelete_Click;
            // 
            // btnAdd
            // 
            btnAdd.Location = new Point(12, 9);
            btnAdd.Name = "btnAdd";
            btnAdd.Size = new Size(75, 23);
            btnAdd.TabIndex = 38;
            btnAdd.Text = "Добавить";
            btnAdd.UseVisualStyleBackColor = true;
            btnAdd.Click += btnAdd_Click;
            // 
            // lstIntegrations
            // 
            lstIntegrations.DisplayMember = "Id";
            lstIntegrations.FormattingEnabled = true;
            lstIntegrations.ItemHeight = 15;
            lstIntegrations.Location = new Point(12, 39);
            lstIntegrations.Name = "lstIntegrations";
            lstIntegrations.Size = new Size(219, 334);
            lstIntegrations.TabIndex = 36;
            lstIntegrations.ValueMember = "Id";
            lstIntegrations.SelectedIndexChanged += lstIntegrations_SelectedIndexChanged;
            // 
            // IntegrationsEditorDialog
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(760, 387);
            Controls.Add(pnlPaymentSystem);
            Controls.Add(btnLoad);
            Controls.Add(btnSet);
            Controls.Add(btnDelete);
            Controls.Add(btnAdd);
            Controls.Add(lstIntegrations);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Name = "IntegrationsEditorDialog";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Редактор интеграций";
            Load += DocumentEditorDialog_Load;
            pnlPaymentSystem.ResumeLayout(false);
            pnlPaymentSystem.PerformLayout();
            ResumeLayout(false);
        }
    }
}
