using System;
using System.IO;
using FiscalCore.Core;

namespace FiscalCore.Utils.Update
{
    /// <summary>
    /// Service updates and the data migrations that go with them. The update check and download
    /// are not part of this version: no update server is configured, so Start only records that.
    /// </summary>
    public class UpdateManager : IDisposable
    {
        private const string LOG_TAG = "Update";

        private readonly IFiscalService fiscalService;
        private bool isStarted;

        public UpdateManager(IFiscalService fiscalService)
        {
            this.fiscalService = fiscalService;
        }

        public void Start()
        {
            if (isStarted)
                return;
            isStarted = true;
            fiscalService.Logger?.Log(LOG_TAG, "Автоматическое обновление не настроено");
        }

        /// <summary>
        /// Brings a core's data to the layout of this version before the core reads it. The
        /// present layout needs only the core's data folder.
        /// </summary>
        public static void PerformDataUpdate(Core.FiscalCore fiscalCore)
        {
            Directory.CreateDirectory(fiscalCore.DataFolder);
        }

        public void Dispose()
        {
            isStarted = false;
        }
    }
}
