using Newtonsoft.Json.Linq;

namespace FiscalCore.Core.Payment.DemirQR
{
    /// <summary>
    /// QR payments of Demir Bank (type demir_qr). Like the other external QR systems, the invoice,
    /// its status checks and cancellation go through the external payments service, which gets
    /// this system's type and its "config" object with every QR request.
    /// </summary>
    public class DemirQRService : BaseExternalPaymentService
    {
        public DemirQRService(BaseFiscalModuleWrapper fiscalModule, JObject serviceConfig, JObject specificConfig)
            : base(fiscalModule, serviceConfig, specificConfig)
        {
        }

        protected override string DefaultTitle => "Демир Банк";
    }
}
