/*
 * Defines a payment service titled "Finik" that adds nothing to BaseExternalPaymentService; its
 * constructor hands the fiscal module and both configs straight to the base class.
 */
using Commons.Payments;
using Commons.Utils;
using FiscalCore.Core.Bills;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace FiscalCore.Core.Payment.Finik
{
    public class FinikService : BaseExternalPaymentService
    {
        public FinikService(BaseFiscalModuleWrapper fiscalModule, JObject serviceConfig, JObject specificConfig)
            : base(fiscalModule, serviceConfig, specificConfig)
        {
        }

        protected override string DefaultTitle => "Finik";
    }
}
