/*
 * Declares a QR payment service whose behavior comes entirely from BaseExternalPaymentService; it
 * only sets the default title "Optima".
 */
using Commons.Payments;
using Commons.Utils;
using FiscalCore.Core.Bills;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using System.Net.Http;

namespace FiscalCore.Core.Payment.OptimaQR;

/// <summary>
/// Служба платежей Оптимы по QR
/// </summary>
public class OptimaQrService : BaseExternalPaymentService
{
    public OptimaQrService(BaseFiscalModuleWrapper fiscalModule, JObject serviceConfig, JObject specificConfig) : base(fiscalModule, serviceConfig, specificConfig)
    {
    }

    protected override string DefaultTitle => "Optima";
}
