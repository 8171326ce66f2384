global using Tests;
using System.Runtime.CompilerServices;
using FiscalCore.Core;
using FiscalCore.Core.License;
using Xunit;

namespace Tests
{
    /// <summary>
    /// What the fixtures share that run the fiscal service inside the test process (linked into those
    /// test projects only): its folders, and jobs behind the licence check.
    /// </summary>
    internal static class InProcessService
    {
        /// <summary>
        /// FiscalCore fixes its folders (data/, log/, receipts/…) from the runtime's base directory when
        /// its class is first used: that directory points at baseFolder meanwhile.
        /// </summary>
        public static void FixFolders(string baseFolder)
        {
            string ownBase = AppContext.BaseDirectory;
            Directory.CreateDirectory(baseFolder);
            AppDomain.CurrentDomain.SetData("APP_CONTEXT_BASE_DIRECTORY", baseFolder + Path.DirectorySeparatorChar);
            try
            {
                RunFiscalCoreConstructor();
            }
            finally
            {
                AppDomain.CurrentDomain.SetData("APP_CONTEXT_BASE_DIRECTORY", ownBase);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunFiscalCoreConstructor()
        {
            RuntimeHelpers.RunClassConstructor(typeof(FiscalCore.Core.FiscalCore).TypeHandle);
            Assert.StartsWith(Path.GetTempPath(), FiscalCore.Core.FiscalCore.BASE_FOLDER);
        }

        /// <summary>
        /// The real licence check runs first (the licence server is unreachable, so it refuses), then
        /// the module's state is put valid.
        /// </summary>
        public static void PutLicenseValid(BaseFiscalModuleWrapper module)
        {
            // A check the module started in the background (at its start) ends first, or it would
            // put its refusal over the state set here.
            SpinWait.SpinUntil(() => module.GetLicenseServerStatus() is not (LicenseServerStatusEnum.UNKNOWN or LicenseServerStatusEnum.CHECKING), 10000);
            module.ValidateLicense(false);
            Assert.False(module.IsLicenseValid());
            module.SetLicenseState(LicenseStatusEnum.OK, DateTime.Now.AddDays(1), null, null);
        }

        /// <summary>Runs jobs behind the licence check: the module's state is valid for the jobs only.</summary>
        public static T BehindLicenceCheck<T>(BaseFiscalModuleWrapper module, Func<T> jobs)
        {
            PutLicenseValid(module);
            try
            {
                return jobs();
            }
            finally
            {
                module.SetLicenseState(LicenseStatusEnum.ERROR, new DateTime(1970, 1, 1), null, null);
            }
        }
    }
}
