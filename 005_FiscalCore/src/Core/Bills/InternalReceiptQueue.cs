/*
 * Points the base receipt queue at an internalReceiptQueue subfolder of the module's data folder.
 * The upload URL comes from the module preference, then the global preference, then
 * DEFAULT_UPLOAD_SERVER.
 */
using System;
using System.IO;

namespace FiscalCore.Core.Bills {
  public class InternalReceiptQueue : BaseReceiptQueue {
    public const string DEFAULT_UPLOAD_SERVER = "http://api.receipts.example/v1/receipts";

    public InternalReceiptQueue(BaseFiscalModuleWrapper fiscalModule) : base(fiscalModule) {
      queueFolder = Path.Combine(fiscalModule.DataFolder, "internalReceiptQueue");
      logTag = fiscalModule.FiscalMemoryNumber + " Internal Receipt Queue";
      serverUrl = fiscalModule.Preferences.GetString("internalReceiptUploadServer", fiscalModule.FiscalCore.GlobalPreferences.GetString("internalReceiptUploadServer", DEFAULT_UPLOAD_SERVER));
      // Enabled unless internalReceiptUploadEnabled is false, and only with a non-empty URL, off the
      // test network and for non-external modules.
      isEnabled = fiscalModule.Preferences.GetBool("internalReceiptUploadEnabled", true) && !string.IsNullOrEmpty(serverUrl) && !fiscalModule.IsTestNetwork && !(fiscalModule is IExternalFiscalModuleWrapper);
      // Logs the enabled flag and URL once per construction, tagged with the fiscal memory number.
      Console.WriteLine($"{logTag}: isEnabled = {isEnabled}, {serverUrl}");
    }
  }
}
