/*
 * Shows a dialog that chooses how to reach a fiscal core: a network address, or a USB Android
 * device plus a core mode. The constructor restores the last choices through RegistryHelper and
 * starts mDNS discovery. Discovered cores are merged into the address list on the UI thread.
 * Connecting asks the core for its info and fills CoreMode, Platform and SerialNumber. On a reply
 * it saves the choice and closes with DialogResult.OK. A "connect <url>" command-line argument
 * does the same without user input.
 */
using Commons.Utils;
using Makaretu.Dns;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FiscalConfigurationApp
{
    public class ConnectForm : Form
    {
        private readonly ServiceDiscovery mdns;
        private Button btnConnect;
        private ComboBox cmbUsbDevice;
        private RadioButton optNetwork;
        private RadioButton optUSB;
        private Label label2;
        private Label label1;
        private Label label3;
        private ComboBox cmbUsbMode;
        private Button btnRefreshUsb;
        private ComboBox cmbUrl;
        /// <summary>
        /// Maps "address:port" to the shown text "address:port [name]"; cmbUrl binds Key as its
        /// value and Value as its display, and RefreshDNS empties it before each new query.
        /// </summary>
        private readonly IDictionary<string, string> serviceMap = new Dictionary<string, string>();
        private IContainer components = null;

        public ConnectForm()
        {
            InitializeComponent();

            cmbUrl.Text = RegistryHelper.GetSetting("LastUrl", "http://localhost:4445");

            LoadUsbDevices();
            cmbUsbMode.SelectedItem = RegistryHelper.GetSetting("LastUsbCore", "CLOUD");

            // With no saved setting this is false, so the network option starts checked.
            optNetwork.Checked = !RegistryHelper.GetSetting("UseUsb", false);
            optUSB.Checked = !optNetwork.Checked;
                        
            mdns = new ServiceDiscovery();
            // Makaretu listens only on interfaces that are Up, and Mono reports the loopback's
            // state as Unknown: where it is the only interface, Makaretu gets a client on it.
            if (!MulticastService.GetNetworkInterfaces().Any())
                UseLoopback(mdns.Mdns);
            // Only instances whose first label starts with this prefix are listed; for a label
            // "FiscalCore_Till.2" the shown name is "Till", the text after the prefix and before
            // the first dot.
            var prefix = "FiscalCore_";
            mdns.ServiceInstanceDiscovered += (s, e) =>
            {
                // Other HTTP services on the network answer the same query; only cores are listed.
                if (!e.ServiceInstanceName.Labels[0].StartsWith(prefix))
                    return;
                // "address:port" from the A and SRV records (their text layout varies with the TTL).
                string url = e.Message.AdditionalRecords.OfType<ARecord>().First().Address + ":" +
                       e.Message.AdditionalRecords.OfType<SRVRecord>().First().Port;
                // Discovery events arrive off the UI thread, so the combo box is only touched
                // through BeginInvoke.
                BeginInvoke(new Action(() =>
                {
                    // Repeated answers from a core already in the map change nothing.
                    if (!serviceMap.ContainsKey(url))
                    {
                        // Resetting DataSource replaces the selection and the typed text, so both
                        // are saved here and put back after the rebind.
                        var selectedValue = cmbUrl.SelectedValue;
                        var selStart = cmbUrl.SelectionStart;
                        var selLength = cmbUrl.SelectionLength;
                        var urlText = cmbUrl.Text;
                        serviceMap[url] = url + " [" + e.ServiceInstanceName.Labels[0].Substring(prefix.Length).Split('.').First() + "]";
                        // A fresh sorted list is bound each time; ordering by key sorts entries by
                        // address text.
                        cmbUrl.DataSource = serviceMap.OrderBy(m => m.Key).ToList();
                        if (!string.IsNullOrEmpty(selectedValue?.ToString()))
                        {
                            cmbUrl.SelectedValue = selectedValue;
                        }
                        cmbUrl.Text = urlText;
                        cmbUrl.SelectionStart = selStart;
                        cmbUrl.SelectionLength = selLength;
                    }
                }));
            };
        }

        /// <summary>
        /// Builds the library's internal MulticastClient by reflection on the loopback interfaces,
        /// routes its MessageReceived event to the service's OnDnsMessage and puts it in the
        /// service's private client field. A rename of any of these internal members makes this
        /// throw at run time.
        /// </summary>
        private static void UseLoopback(MulticastService service)
        {
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            var loopback = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback);
            var client = Activator.CreateInstance(typeof(MulticastService).Assembly.GetType("Makaretu.Dns.MulticastClient"), flags, null, new object[] { true, false, loopback }, null);
            client.GetType().GetEvent("MessageReceived").AddEventHandler(client, Delegate.CreateDelegate(typeof(EventHandler<System.Net.Sockets.UdpReceiveResult>), service, "OnDnsMessage"));
            typeof(MulticastService).GetField("client", flags).SetValue(service, client);
        }

        private async void ConnectForm_Load(object sender, EventArgs e)
        {
            if (optUSB.Checked)
            {
                cmbUsbDevice.Focus();
            }
            else
            {
                cmbUrl.Focus();
            }
            var commandLine = Environment.GetCommandLineArgs();
            for (int i = 0; i < commandLine.Length; i++)
            {
                // Case and leading dashes are ignored, so "--CONNECT" and "-connect" both become
                // "connect"; the next argument is taken as the URL.
                string arg = commandLine[i].ToLower().TrimStart('-');
                if (arg.Equals("connect"))
                {
                    if (commandLine.Length > i + 1)
                    {
                        optNetwork.Checked = true;
                        cmbUrl.Text = commandLine[i + 1];
                        // The click is queued rather than run inline, so it runs after Load
                        // returns; each "connect" argument followed by a value queues its own
                        // click.
                        BeginInvoke(new Action(() => 
                        {
                            btnConnect.PerformClick();
                        }));
                    }
                }
            }
            // A first query at load fills the list before the user opens the drop-down.
            mdns.QueryAllServices();
        }
        public string CoreMode { get; set; }
        public string Platform { get; set; }
        public string SerialNumber { get; set; }
        private void btnRefreshUsb_Click(object sender, EventArgs e)
        {
            LoadUsbDevices();
        }

        /// <summary>
        /// Reselects the saved device; when it is not in the list the first device is chosen, and
        /// an empty list leaves nothing selected.
        /// </summary>
        private void LoadUsbDevices()
        {
            cmbUsbDevice.DataSource = UsbAndroidDevice.GetUsbDevices(false).ToList();
            cmbUsbDevice.SelectedValue = Settings.Default.lastUsbDevice;
            if (cmbUsbDevice.SelectedIndex < 0 && cmbUsbDevice.Items.Count > 0)
            {
                cmbUsbDevice.SelectedIndex = 0;
            }
        }

        private async void btnConnect_Click(object sender, EventArgs e)
        {
            if (optUSB.Checked)
            {
                // With no device or no mode chosen the click does nothing.
                if (cmbUsbDevice.SelectedIndex < 0 || cmbUsbMode.SelectedIndex < 0)
                    return;
                RequestHelper.Init(new UsbAndroidDevice(null, cmbUsbDevice.SelectedValue.ToString(), cmbUsbDevice.Text, cmbUsbMode.SelectedItem.ToString()));
            }
            else
            {
                string url = cmbUrl.Text.Trim();
                // A chosen list entry gives its key "address:port", not the display text with the
                // bracketed name.
                if (cmbUrl.SelectedIndex >= 0)
                {
                    url =cmbUrl.SelectedValue.ToString();
                }
                RequestHelper.Init(url);
            }
            JObject response;
            response = await RequestHelper.MakeRequest(this, "config/getCoreInfo/");

            // A null reply keeps the dialog open so the user can try again.
            if (response != null)
            {
                CoreMode = response.GetValue("coreMode").ToString();
                // A reply without "platform" is taken as "windows"; one without "serialNumber"
                // gives an empty string.
                Platform = (response.GetValue("platform"))?.ToString() ?? "windows";
                SerialNumber = (response.GetValue("serialNumber"))?.ToString() ?? string.Empty;

                if (optUSB.Checked)
                {
                    RegistryHelper.SaveSetting("LastUsbDevice", cmbUsbDevice.SelectedValue.ToString());
                    RegistryHelper.SaveSetting("LastUsbCore", cmbUsbMode.SelectedItem.ToString());
                    RegistryHelper.SaveSetting("UseUsb", true);
                }
                else
                {
                    // The address stored is whatever RequestHelper kept after Init, not the raw
                    // combo box text.
                    RegistryHelper.SaveSetting("LastUrl", RequestHelper.ServerURL);
                    RegistryHelper.SaveSetting("UseUsb", false);
                }

                this.DialogResult = DialogResult.OK;
                this.Close();
            }
        }

        private void cmbUrl_DropDown(object sender, EventArgs e)
        {
            RefreshDNS();
        }

        /// <summary>
        /// Puts a single "(загрузка)" placeholder with an empty key in the list while keeping the
        /// typed text and caret, then clears the map and queries "_http._tcp". Later answers
        /// replace the placeholder through the discovery handler. Any exception is swallowed, which
        /// can leave the placeholder showing.
        /// </summary>
        private void RefreshDNS()
        {
            try
            {
                string value = cmbUrl.Text;
                int selStart = cmbUrl.SelectionStart;
                int selLength = cmbUrl.SelectionLength;
                cmbUrl.DataSource = new[]{ new KeyValuePair<string, string>(string.Empty, "(загрузка)") };
                cmbUrl.Text = value;
                cmbUrl.SelectionStart = selStart;
                cmbUrl.SelectionLength = selLength;
                serviceMap.Clear();
                mdns.QueryServiceInstances("_http._tcp");
            }
            catch
            {

            }
        }

        private void ConnectForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Disposing the discovery service on close ends the mDNS listening the constructor
            // started.
            mdns?.Dispose();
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
        /// Lays out the controls. The two device combo boxes bind Key as the value and Value as the
        /// display text. cmbUsbMode offers a fixed list of core modes, and AcceptButton makes Enter
        /// run btnConnect_Click.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnConnect = new Button();
            this.cmbUsbDevice = new ComboBox();
            this.optNetwork = new RadioButton();
            this.optUSB = new RadioButton();
            this.label2 = new Label();
            this.label1 = new Label();
            this.label3 = new Label();
            this.cmbUsbMode = new ComboBox();
            this.btnRefreshUsb = new Button();
            this.cmbUrl = new ComboBox();
            this.SuspendLayout();
            // 
            // btnConnect
            // 
            this.btnConnect.Location = new Point(271, 183);
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.Size = new Size(112, 23);
            this.btnConnect.TabIndex = 6;
            this.btnConnect.Text = "Соединение";
            this.btnConnect.UseVisualStyleBackColor = true;
            this.btnConnect.Click += new EventHandler(this.btnConnect_Click);
            // 
            // cmbUsbDevice
            // 
            this.cmbUsbDevice.DisplayMember = "Value";
            this.cmbUsbDevice.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbUsbDevice.FormattingEnabled = true;
            this.cmbUsbDevice.Location = new Point(126, 90);
            this.cmbUsbDevice.Name = "cmbUsbDevice";
            this.cmbUsbDevice.Size = new Size(257, 23);
            this.cmbUsbDevice.TabIndex = 3;
            this.cmbUsbDevice.ValueMember = "Key";
            // 
            // optNetwork
            // 
            this.optNetwork.AutoSize = true;
            this.optNetwork.Location = new Point(15, 14);
            this.optNetwork.Name = "optNetwork";
            this.optNetwork.Size = new Size(68, 19);
            this.optNetwork.TabIndex = 0;
            this.optNetwork.TabStop = true;
            this.optNetwork.Text = "По сети";
            this.optNetwork.UseVisualStyleBackColor = true;
            // 
            // optUSB
            // 
            this.optUSB.AutoSize = true;
            this.optUSB.Location = new Point(15, 72);
            this.optUSB.Name = "optUSB";
            this.optUSB.Size = new Size(65, 19);
            this.optUSB.TabIndex = 2;
            this.optUSB.TabStop = true;
            this.optUSB.Text = "По USB";
            this.optUSB.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(47, 94);
            this.label2.Name = "label2";
            this.label2.Size = new Size(73, 15);
            this.label2.TabIndex = 1;
            this.label2.Text = "Устройство:";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(30, 44);
            this.label1.Name = "label1";
            this.label1.Size = new Size(90, 15);
            this.label1.TabIndex = 1;
            this.label1.Text = "Адрес сервера:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(83, 153);
            this.label3.Name = "label3";
            this.label3.Size = new Size(37, 15);
            this.label3.TabIndex = 1;
            this.label3.Text = "Ядро:";
            // 
            // cmbUsbMode
            // 
            this.cmbUsbMode.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbUsbMode.FormattingEnabled = true;
            this.cmbUsbMode.Items.AddRange(new object[] { "CLOUD", "SOFTWARE_FISCAL", "SMART_CARD", "BLANK", "ESEP" });
            this.cmbUsbMode.Location = new Point(126, 150);
            this.cmbUsbMode.Name = "cmbUsbMode";
            this.cmbUsbMode.Size = new Size(257, 23);
            this.cmbUsbMode.TabIndex = 5;
            // 
            // btnRefreshUsb
            // 
            this.btnRefreshUsb.Location = new Point(271, 119);
            this.btnRefreshUsb.Name = "btnRefreshUsb";
            this.btnRefreshUsb.Size = new Size(112, 23);
            this.btnRefreshUsb.TabIndex = 4;
            this.btnRefreshUsb.Text = "Обновить";
            this.btnRefreshUsb.UseVisualStyleBackColor = true;
            this.btnRefreshUsb.Click += new EventHandler(this.btnRefreshUsb_Click);
            // 
            // cmbUrl
            // 
            this.cmbUrl.DisplayMember = "Value";
            this.cmbUrl.FormattingEnabled = true;
            this.cmbUrl.Location = new Point(126, 42);
            this.cmbUrl.Name = "cmbUrl";
            this.cmbUrl.Size = new Size(257, 23);
            this.cmbUrl.TabIndex = 1;
            this.cmbUrl.ValueMember = "Key";
            this.cmbUrl.DropDown += new EventHandler(this.cmbUrl_DropDown);
            // 
            // ConnectForm
            // 
            this.AcceptButton = this.btnConnect;
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(391, 215);
            this.Controls.Add(this.cmbUrl);
            this.Controls.Add(this.optUSB);
            this.Controls.Add(this.optNetwork);
            this.Controls.Add(this.cmbUsbMode);
            this.Controls.Add(this.cmbUsbDevice);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.btnRefreshUsb);
            this.Controls.Add(this.btnConnect);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.Name = "ConnectForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Соединение к сервису";
            this.FormClosing += new FormClosingEventHandler(this.ConnectForm_FormClosing);
            this.Load += new EventHandler(this.ConnectForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
