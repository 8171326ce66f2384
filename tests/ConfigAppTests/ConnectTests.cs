/*
 * Tests the connection window against the live service in four ways: an address typed without a
 * scheme, an engine chosen from the mDNS list, the executable started in its own process with
 * --connect, and an address that refuses the connection. Each test builds its own form through the
 * shared App instance, sets controls and fires handlers by name, then checks the process-wide
 * RequestHelper.ServerURL and the LastUrl registry setting. Both are shared by every test in the
 * "app" collection. So the refused-connection test points RequestHelper back at App.Url when it
 * finishes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Commons.Utils;
using FiscalConfigurationApp;
using Makaretu.Dns;
using Xunit;

namespace ConfigAppTests
{
    /// <summary>The connection window: a typed address, --connect, a service found by mDNS.</summary>
    [Collection("app")]
    public class ConnectTests
    {
        private readonly App app;

        /// <summary>
        /// xUnit passes in the "app" collection's shared App instance, so every test class in that
        /// collection works through the same object.
        /// </summary>
        public ConnectTests(App app)
        {
            this.app = app;
        }

        [Fact]
        public void TypedAddressWithoutSchemeConnects()
        {
            var form = app.Show(() => new ConnectForm());
            // The address has no scheme, yet the assertions below expect App.Url both in
            // RequestHelper and in the saved LastUrl setting.
            app.Set(form, "cmbUrl", "Text", "127.0.0.1:4449");
            app.Fire(form, "btnConnect_Click", true);
            app.WaitUi(() => form.DialogResult == DialogResult.OK, "the connection");
            // A single tuple comparison checks the core mode and the global URL together, so a
            // failure shows both values.
            Assert.Equal(("BLANK", App.Url), (form.CoreMode, RequestHelper.ServerURL));
            Assert.Equal(App.Url, RegistryHelper.GetSetting("LastUrl", string.Empty));
        }

        [Fact]
        public void DiscoveredServiceConnects()
        {
            var form = app.Show(() => new ConnectForm());
            var cmbUrl = app.Get<ComboBox>(form, "cmbUrl");
            // Opening the drop-down starts discovery. The items are key/value pairs whose keys are
            // host:port, and they are sorted before comparing because answers arrive in no fixed
            // order.
            app.Fire(form, "cmbUrl_DropDown", true);
            // Each engine advertises its port; the list settles once all three answered.
            app.WaitUi(() => cmbUrl.Items.OfType<KeyValuePair<string, string>>().Select(t => t.Key).OrderBy(t => t)
                .SequenceEqual(new[] { "127.0.0.1:4445", "127.0.0.1:4447", "127.0.0.1:4449" }), "the service's engines by mDNS");
            // The engine on port 4449 is selected, the one the final assertion expects App.Url to
            // reach.
            app.Set(form, "cmbUrl", "SelectedValue", "127.0.0.1:4449");

            // Other HTTP services answer the same query, with names shorter or longer than a core's prefix.
            var discovered = (MulticastDelegate)App.Member(App.Member(form, "mdns"), "ServiceInstanceDiscovered");
            foreach (string name in new[] { "Printer", "LabelPrinter_Office" })
            {
                // Each fake answer has an A record for the host and an SRV record for the instance
                // on port 8080, which is the shape of a discovered HTTP service.
                var answer = new Makaretu.Dns.Message();
                answer.AdditionalRecords.Add(new ARecord { Name = name + ".local", Address = System.Net.IPAddress.Loopback });
                answer.AdditionalRecords.Add(new SRVRecord { Name = name + "._http._tcp.local", Target = name + ".local", Port = 8080 });
                // The null first argument is the event's sender.
                discovered.DynamicInvoke(null, new ServiceInstanceDiscoveryEventArgs { ServiceInstanceName = new DomainName(name + "._http._tcp.local"), Message = answer });
            }
            app.Ui(() => { });
            // The count is still three, so neither foreign service was added, and no message box
            // starting with "exception" appeared while they were handled.
            Assert.Equal(3, app.Ui(() => cmbUrl.Items.Count));
            Assert.DoesNotContain(app.Boxes, b => b.StartsWith("exception"));

            app.Fire(form, "btnConnect_Click", true);
            app.WaitUi(() => form.DialogResult == DialogResult.OK, "the connection");
            Assert.Equal(App.Url, RequestHelper.ServerURL);
        }

        [Fact]
        public void CommandLineConnectsAndOpensTheMainWindow()
        {
            // A fresh HOME for each run gives the child process its own registry under
            // .mono/registry, so the saved address can be read from values.xml without touching
            // the test runner's settings.
            string home = Path.Combine(Path.GetTempPath(), "configapp-home-" + Guid.NewGuid().ToString("N"));
            string values = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "fiscalconfigurationapp", "values.xml");
            // UseShellExecute must be false for the EnvironmentVariables set below to reach the
            // child process.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(App.Bin, "FiscalConfigurationApp.exe") + "\" --connect http://localhost:4449") { UseShellExecute = false };
            info.EnvironmentVariables["HOME"] = home;
            using (var process = Process.Start(info))
            {
                try
                {
                    // The address is saved only after the service answered config/getCoreInfo.
                    App.WaitUntil(() => File.Exists(values) && File.ReadAllText(values).Contains("http://localhost:4449"), "the saved address");
                    // The process is still running after the address was saved, so the app did not
                    // quit after connecting.
                    Assert.False(process.HasExited);
                }
                finally
                {
                    // Killing the process and deleting the temporary home run even when the wait
                    // times out, so neither is left behind.
                    process.Kill();
                    Directory.Delete(home, true);
                }
            }
        }

        [Fact]
        public void RefusedConnectionKeepsTheWindowOpen()
        {
            // LastUrl is set to the good address first, so the final check can show that a failed
            // connection does not overwrite it.
            RegistryHelper.SaveSetting("LastUrl", App.Url);
            var form = app.Show(() => new ConnectForm());
            // Port 1 on loopback has no listener, so the connection is refused.
            app.Set(form, "cmbUrl", "Text", "http://127.0.0.1:1");
            Assert.StartsWith("Ошибка связи с сервисом http://127.0.0.1:1", app.Fire(form, "btnConnect_Click"));
            Assert.Equal((DialogResult.None, true), app.Ui(() => (form.DialogResult, form.Visible)));
            Assert.Equal(App.Url, RegistryHelper.GetSetting("LastUrl", string.Empty));
            // The form is disposed and RequestHelper is pointed back at App.Url, in case the
            // refused attempt left the global URL on port 1.
            app.Ui(() => form.Dispose());
            RequestHelper.Init(App.Url);
        }
    }
}
