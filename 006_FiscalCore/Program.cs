using System.Runtime.InteropServices;
using Commons.Utils;
using Microsoft.Extensions.Configuration;

namespace FiscalCore;

/// <summary>
/// The service's start: everything hangs off the program's folder (data/, settings/, log/).
/// </summary>
public static class Program
{
    public static void Main()
    {
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        var logger = new Logger();
        // The only key read is backupSection:allowTestBackups (BackupManager).
        var config = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .Build();

        var stopped = new ManualResetEventSlim();
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stopped.Set(); });
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stopped.Set(); });

        using (var service = new FiscalService(logger, config))
        {
            // Without a started engine the service still runs, so commons/restart can recover.
            if (!service.StartFN())
                logger.Log("Ни одно ядро не запущено, ожидается перезапуск");
            stopped.Wait();
        }
    }
}
