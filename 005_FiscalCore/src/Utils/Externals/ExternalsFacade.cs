using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace FiscalCore.Utils.Externals
{
    /// <summary>
    /// Starts external desktop programs (the Esep connector) for the users of this machine. Only
    /// Windows has such programs; elsewhere a launch is logged and skipped.
    /// </summary>
    public static class ExternalsFacade
    {
        private const string LOG_TAG = "Externals";

        private static bool isSupported;

        public static void Init()
        {
            isSupported = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            Console.WriteLine(LOG_TAG + ": external desktop programs " + (isSupported ? "enabled" : "not supported on this platform"));
        }

        /// <summary>
        /// Starts the program in the service's own session; the user sessions see it when the
        /// service runs in one of them (a console run), not from the isolated session of a Windows
        /// service.
        /// </summary>
        public static void StartAppInAllDesktopSession(string fileName, string args, string workingDirectory)
        {
            if (!isSupported)
            {
                Console.WriteLine(LOG_TAG + ": skipped " + fileName + " " + args);
                return;
            }

            Console.WriteLine(LOG_TAG + ": starting " + fileName + " " + args);
            Process.Start(new ProcessStartInfo(fileName, args)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
            });
        }
    }
}
