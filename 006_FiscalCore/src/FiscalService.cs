/*
 * Starts the fiscal cores this service exposes, each wrapped in a FiscalCore and served by its own
 * web server on a fixed port, and decides whether a new registration is allowed. The preference
 * enableEsepCore chooses the module wrapper behind ports 4445 and 4447, and enableBlankCore adds a
 * third core on 4449.
 */
using System;
using System.Linq;
using FiscalCore.Core;
using FiscalCore.Core.Cores.Blank;
using FiscalCore.Core.Cores.Cloud;
using FiscalCore.Core.Cores.Esep;
using FiscalCore.Core.Cores.SmartCard;
using FiscalCore.Core.DTO;
using FiscalCore.Utils;

namespace FiscalCore;

public class FiscalService : BaseFiscalService
{
    public FiscalService(Commons.Utils.ILogger logger, Microsoft.Extensions.Configuration.IConfigurationRoot config) : base(logger, config) { }

    /// <summary>
    /// Each core starts in its own try block, so one failure does not stop the others; result
    /// becomes true once any web server is created and stays false only if every attempted core
    /// fails.
    /// </summary>
    protected override bool InitCores()
    {
        bool result = false;
        try
        {
            // With enableEsepCore set, an Esep wrapper serves port 4445; otherwise the cloud
            // wrapper does, and the log tag stays "CloudFiscal" either way.
            if (PreferenceStorage.GlobalPreference.GetBool("enableEsepCore"))
            {
                var fiscalCore = new FiscalCore.Core.FiscalCore(this, new EsepFiscalModuleWrapper());
                CreateWebServer(fiscalCore, 4445);
            }
            else
            {
                var fiscalCore = new FiscalCore.Core.FiscalCore(this, new CloudFiscalModuleWrapper());
                CreateWebServer(fiscalCore, 4445);
            }
            result = true;
        }
        catch (Exception ex)
        {
            logger.Log("CloudFiscal", ex);
        }
        try
        {
            // The same preference also replaces the smart card core on 4447 with a second Esep
            // wrapper, so two separate Esep cores then run.
            if (PreferenceStorage.GlobalPreference.GetBool("enableEsepCore"))
            {
                var fiscalCore = new FiscalCore.Core.FiscalCore(this, new EsepFiscalModuleWrapper());
                CreateWebServer(fiscalCore, 4447);
            }
            else
            {
                var fiscalCore = new FiscalCore.Core.FiscalCore(this, new SmartCardFiscalModuleWrapper());
                CreateWebServer(fiscalCore, 4447);
            }
            result = true;
        }
        catch (Exception ex)
        {
            logger.Log("SmartCardFiscal", ex);
        }
        // The blank core is optional and is tried only when enableBlankCore is set.
        if (PreferenceStorage.GlobalPreference.GetBool("enableBlankCore"))
        {
            try
            {
                var fiscalCore = new FiscalCore.Core.FiscalCore(this, new BlankFiscalModuleWrapper());
                CreateWebServer(fiscalCore, 4449);
                result = true;
            }
            catch (Exception ex)
            {
                logger.Log("Blank", ex);
            }
        }
        return result;
    }

    protected override bool GetCanRegister()
    {
        // Registration is allowed only when no core has any fiscal module and the smart card query
        // finds no fiscal memory numbers.
        if (supportedCores.All(f => f.FiscalModules.Length == 0))
        {
            // FirstOrDefault yields null when no listed core uses the smart card wrapper, and that
            // null is passed on as is.
            var scard = supportedCores.FirstOrDefault(c => c.BaseFiscalModule is SmartCardFiscalModuleWrapper);
            var result = SmartCardFiscalModuleWrapper.GetAllFiscalMemoryNumbers(scard);
            return result.Length == 0;
        }
        return false;
    }

    /// <summary>
    /// Delegates to the smart card wrapper's static lookup for the given core.
    /// </summary>
    public override SmartCardInfoDTO[] GetSmartCardInfo(FiscalCore.Core.FiscalCore fiscalCore)
    {
        return SmartCardFiscalModuleWrapper.GetSmartCardInfo(fiscalCore);
    }
}
