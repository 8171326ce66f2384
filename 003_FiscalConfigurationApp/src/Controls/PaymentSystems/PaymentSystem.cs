/*
 * Wraps one payment-system entry of a JSON configuration so that a form can edit it and tell
 * whether it has unsaved edits. An instance is built from an existing JObject or from a type and
 * id, and it keeps a JSON snapshot taken at construction or Reset. IsChanged compares that
 * snapshot with a fresh ToJson. While ShowPanel's editor control is attached, ToJson reads Config
 * back from it. Equality and hashing use Id alone.
 */
using System.Threading.Tasks;
using System.Windows.Forms;
using Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FiscalConfigurationApp.Controls.PaymentSystems
{
    public class PaymentSystem
    {

        private JObject originalObject;
        private BasePaymentControl panel;
        private readonly JObject source;

        public PaymentSystem(JObject source)
        {
            this.source = source;

            // Default these keys in the source before the snapshot is taken, so that the snapshot
            // and ToJson agree on them and IsChanged is false right after loading.
            if (!source.ContainsKey("refundsDisabled"))
                source["refundsDisabled"] = false;
            if (!source.ContainsKey("title"))
                source["title"] = Helper.getString(source, "id");
            if (!source.ContainsKey("useIconInQr"))
                source["useIconInQr"] = false;

            // The snapshot is a deep copy, so later edits to the properties show up as a
            // difference between it and ToJson.
            this.originalObject = (JObject) source.DeepClone();
            this.Id = Helper.getString(source, "id");
            this.Type = Helper.getString(source, "type");
            this.Title = source.ContainsKey("title") ? Helper.getString(source, "title") : Id;
            this.Enabled = Helper.getBool(source, "enabled");
            this.PaymentNames = Helper.getString(source, "paymentNames");
            this.PaymentTimeoutInSeconds = Helper.getInt(source, "paymentTimeoutInSeconds");
            this.Config = Helper.getObject(source, "config", true);
            this.RefundsDisabled = Helper.getBool(source, "refundsDisabled");
            this.UseIconInQr = source.ContainsKey("useIconInQr") && Helper.getBool(source, "useIconInQr");
        }

        public PaymentSystem(string type, string id)
        {
            this.Type = type;
            this.Id = id;
            this.Title = string.Empty;
            this.Config = new JObject();
            this.PaymentNames = string.Empty;
            // New entries default to a 300-second timeout. The snapshot is taken after every field
            // is set, and source is null here, so ToJson builds from an empty object and a fresh
            // entry starts unchanged.
            this.PaymentTimeoutInSeconds = 300;
            this.originalObject = ToJson();
        }

        public string Id { get; set; }

        public string DisplayId => Id + " (" + Type + ")";

        public string Type { get; set; }

        public string Title { get; set; }

        public bool Enabled { get; set; }

        public bool RefundsDisabled { get; set; }

        public bool UseIconInQr { get; set; }

        public string PaymentNames { get; set; }

        public int PaymentTimeoutInSeconds { get; set; }

        public JObject Config { get; set; }

        /// <summary>
        /// Compares compact strings, so key order matters. ToJson overwrites existing keys in place
        /// on a clone of source, which keeps the order the same as in the snapshot. Reading this
        /// property also calls ToJson, which refreshes Config from the panel.
        /// </summary>
        public bool IsChanged => !this.originalObject.ToString(Formatting.None)
           .Equals(ToJson().ToString(Formatting.None));

        public void HidePanel(Panel pnlPaymentControl)
        {
            this.panel = null;
            pnlPaymentControl.Controls.Clear();
        }

        public async Task ShowPanel(string platform, Panel pnlPaymentControl)
        {
            // Clearing before the await removes the old editor at once. Clearing again afterwards
            // leaves only the returned control in the host. If GetControl returns null, the host
            // stays empty and Config is kept.
            pnlPaymentControl.Controls.Clear();
            this.panel = await BasePaymentControl.GetControl(platform, Type, Config);
            pnlPaymentControl.Controls.Clear();
            if (panel != null)
            {
                panel.Dock = DockStyle.Fill;
                pnlPaymentControl.Controls.Add(this.panel);
            }
  
        }

        public JObject ToJson()
        {

            // After HidePanel sets panel to null, Config keeps the last value read from the
            // editor.
            if (this.panel != null)
                this.Config = this.panel.GetConfig();

            // Starting from a clone of source carries over keys this class does not model.
            var result = this.source == null ? new JObject() : (JObject) this.source.DeepClone();

            result["id"] = this.Id;
            result["type"] = this.Type;
            result["title"] = this.Title;
            result["enabled"] = this.Enabled;
            result["paymentNames"] = this.PaymentNames;
            result["paymentTimeoutInSeconds"] = this.PaymentTimeoutInSeconds;
            result["config"] = this.Config;
            result["refundsDisabled"] = this.RefundsDisabled;
            result["useIconInQr"] = this.UseIconInQr;

            return result;
        }

        public void Reset()
        {
            try
            {
                // Re-baselines, for example after saving, so IsChanged becomes false. If ToJson
                // throws, the empty snapshot makes IsChanged report true.
                this.originalObject = ToJson();
            }
            catch
            {
                this.originalObject = new JObject();
            }
        }

        /// <summary>
        /// Two entries with the same Id but different settings compare equal, which matches
        /// GetHashCode.
        /// </summary>
        protected bool Equals(PaymentSystem other)
        {
            return Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((PaymentSystem) obj);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
    }

}
