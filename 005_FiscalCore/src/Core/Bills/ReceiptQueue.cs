/*
 * ReceiptQueue sets up the base queue with a receiptQueue folder and a URL template containing
 * {TIN}, {FmNumber} and {RegNumber}. ReceiptQueueItem is one queued entry stored as a compact JSON
 * file: Save writes it, the filename constructor reads it back, ToJSON builds the upload body, and
 * Delete removes the file.
 */
using System;
using System.IO;
using System.Text;
using Commons.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalCore.Core.Bills {
  public class ReceiptQueue : BaseReceiptQueue {
    public const string DEFAULT_UPLOAD_SERVER = "https://sales.example/BackSLK/hs/Sales/Put/{TIN}/{FmNumber}/{RegNumber}";

    public ReceiptQueue(BaseFiscalModuleWrapper fiscalModule) : base(fiscalModule) {
      queueFolder = Path.Combine(fiscalModule.DataFolder, "receiptQueue");
      logTag = fiscalModule.FiscalMemoryNumber + " Receipt Queue";
      serverUrl = fiscalModule.Preferences.GetString("receiptUploadServer", fiscalModule.FiscalCore.GlobalPreferences.GetString("receiptUploadServer", DEFAULT_UPLOAD_SERVER));
      // Off by default: the module setting is used, falling back to the global one, and then to
      // false.
      isEnabled = fiscalModule.Preferences.GetBool("receiptUploadEnabled", fiscalModule.FiscalCore.GlobalPreferences.GetBool("receiptUploadEnabled", false));
      Console.WriteLine($"{logTag}: isEnabled = {isEnabled}, {serverUrl}");
    }
  }

  public enum ReceiptQueueItemType {
    Bill,
    Registration,
    UpdateRegistration,
    CloseFN
  }

  public class ReceiptQueueItem {
    public ReceiptQueueItem(ReceiptQueueItemType type, long id, JObject requestData, JObject responseData, JObject receipt, DateTime date) {
      this.Type = type;
      this.Id = id;
      this.RequestData = requestData;
      this.ResponseData = responseData;
      this.Receipt = receipt;
      this.Date = date;
    }

    /// <summary>
    /// A file without "type" loads as Bill.
    /// </summary>
    public ReceiptQueueItem(string filename) {
      JObject json = Helper.parseJson(File.ReadAllText(filename));
      Type = json.ContainsKey("type") ? Helper.getString(json, "type").ToEnum<ReceiptQueueItemType>() : ReceiptQueueItemType.Bill;
      Id = Helper.getLong(json, "id");
      RequestData = json.getObject("request", true);
      ResponseData = json.getObject("response", true);
      Receipt = json.getObject("receipt", false);
      Date = Helper.getDateTime(json, "date");
      FileName = filename;
    }

    public ReceiptQueueItemType Type { get; }
    public long Id { get; }
    public JObject RequestData { get; }
    public JObject ResponseData { get; }
    public JObject Receipt { get; }
    public DateTime Date { get; }
    public string FileName { get; set; }

    /// <summary>
    /// Type is written as its enum name, which the file constructor turns back with ToEnum.
    /// FileName changes only if the write returns without throwing.
    /// </summary>
    public void Save(string filename) {
      JObject json = new JObject {
        { "type", Type.ToString() },
        { "id", Id },
        { "request", RequestData },
        { "response", ResponseData },
        { "receipt", Receipt },
        { "date", Date.dateToString() }
      };

      Helper.WriteToFileWithCheck(filename, json.ToString(Newtonsoft.Json.Formatting.None));
      FileName = filename;
    }

    /// <summary>
    /// The request is deep-cloned so that adding date, response and receipt leaves RequestData
    /// untouched. Type and id are not included, and the date uses a format with seconds.
    /// </summary>
    public string ToJSON() {
      var json = RequestData.DeepClone();
      json["date"] = Date.dateToUrlStringWithSeconds();
      json["response"] = ResponseData;
      json["receipt"] = Receipt;
      return json.ToString(Newtonsoft.Json.Formatting.None);
    }

    /// <summary>
    /// Does nothing when FileName is null or the file is already gone.
    /// </summary>
    public void Delete() {
      if (File.Exists(FileName))
        File.Delete(FileName);
    }

  }
}
