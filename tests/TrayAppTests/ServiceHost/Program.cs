using System.Runtime.InteropServices;
using Commons.Utils;
using FiscalCore.Core.License;
using Microsoft.Extensions.Configuration;

namespace TrayAppTests.ServiceHost;

/// <summary>
/// The fiscal service as 006 Program.cs runs it, in its program folder, for the tray app's tests.
/// The licence server is unreachable, so every module's real licence check refuses; once it has
/// refused, the module's licence state is put valid for the test run (as the service tests do),
/// so that the jobs behind the check can raise their tray prompts.
/// </summary>
public static class Program
{
    public static void Main()
    {
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        var logger = new Logger(null, "FiscalService");
        var config = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json", optional: true).Build();
        var stopped = new ManualResetEventSlim();
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stopped.Set(); });
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stopped.Set(); });

        using var service = new FiscalCore.FiscalService(logger, config);
        service.StartFN();
        // A restart makes new modules, so they are looked at again until the service stops.
        while (!stopped.Wait(200))
        {
            try
            {
                foreach (var module in service.GetCores().SelectMany(c => c.FiscalModules).Where(m => m.RegistrationData != null && !m.IsLicenseValid()))
                {
                    module.ValidateLicense(false);
                    if (!module.IsLicenseValid())
                        module.SetLicenseState(LicenseStatusEnum.OK, DateTime.Now.AddDays(1), null, null);
                }
            }
            catch (Exception ex)
            {
                // A core in the middle of a restart; looked at again on the next round.
                logger.Log(ex);
            }
        }
    }
}
