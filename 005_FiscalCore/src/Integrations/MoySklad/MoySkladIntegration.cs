/*
 * Turns MoySklad retail sales, returns and shift open or close requests into fiscal documents on
 * the fiscal module. The reply carries the fiscal attributes and a zipped PDF copy of the receipt.
 * Requests arrive either as HTTP calls through Serve or as typed messages through ProcessMessage,
 * and both routes go to the same four handlers. Sales and returns share ProcessOpenCloseRec, which
 * checks a response cache, validates the store and VAT mode, builds and closes a bill, and caches
 * the reply. Fiscalized sales are kept in a per-instance SQLite table so a later return can
 * reference them, and a background thread deletes rows older than 30 days. StartInternal starts
 * the cache, the Belvaza subscription and that thread.
 */
using Commons;
using Commons.Fiscal;
using Commons.Utils;
using FiscalCore.Core;
using FiscalCore.Core.Bills;
using FiscalCore.Core.Commons;
using FiscalCore.Core.Printer;
using FiscalCore.Core.Printer.Receipts;
using FiscalCore.Integrations.Belvaza;
using FiscalCore.Web;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace FiscalCore.Integrations.MoySklad
{
    public class MoySkladIntegration : BaseWebServiceIntegration, IConnectedIntegration
    {
        /// <summary>
        /// Target server id for the login message that OnConnected sends through the Belvaza
        /// client.
        /// </summary>
        private const string MOYSKLAD_SERVER_ID = "Moy_Sklad";
        /// <summary>
        /// HTTP path prefix, compared case-sensitively after the leading slash is removed; requests
        /// outside it get 404.
        /// </summary>
        private const string BASE_PATH = "moy_sklad/";
        /// <summary>
        /// Format for the "time" field of every reply, for example 2024-01-31 18:05:00 style values
        /// with a 24-hour clock.
        /// </summary>
        private const string DATE_FORMAT = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// Stays null when the integration manager has no Belvaza client, so every use is
        /// null-checked except OnConnected, which is only called back after Subscribe.
        /// </summary>
        private BelvazaClientIntegration belvazaClientIntegration;

        /// <summary>
        /// Name of the per-instance SQLite table holding fiscalized sales by document id, so that
        /// returns can find the original fnNumber and fiscalDocNumber.
        /// </summary>
        private readonly string saleTableName;
        private readonly string storeId;
        /// <summary>
        /// Sales tax rate from the "st" config key, applied to every position regardless of its own
        /// data.
        /// </summary>
        private readonly Decimal salesTaxRate;
        private readonly bool disablePrintReceipts;
        private readonly PdfRenderer pdfRenderer = new PdfRenderer();

        /// <summary>
        /// Reads config and creates the sales table. The required keys are storeId and st, and
        /// disablePrintReceipts is optional and defaults to false.
        /// </summary>
        public MoySkladIntegration(BaseFiscalModuleWrapper fiscalModule, JObject baseConfig)
            : base(fiscalModule, baseConfig, false)
        {
            LogRequests = true;
            storeId = specificConfig.getString("storeId");
            salesTaxRate = specificConfig.getDecimal("st");
            disablePrintReceipts = specificConfig.ContainsKey("disablePrintReceipts") && specificConfig.getBool("disablePrintReceipts");
            // The instance Id makes the table unique per integration, so two MoySklad integrations
            // never share stored sales.
            saleTableName = "MoySklad_" + this.Id + "_SALES";
            saleTableName = saleTableName.ToTableName();
            fiscalModule.SQLite.ExecuteNonQuery($"CREATE TABLE IF NOT EXISTS {saleTableName} (ID TEXT PRIMARY KEY, DATE NUMBER, SALE_DATA TEXT)");
            // The DATE index serves the hourly cleanup delete in BackgroundThread.
            fiscalModule.SQLite.ExecuteNonQuery($"CREATE INDEX IF NOT EXISTS IDX_{saleTableName}_DATE ON {saleTableName} (DATE)");
        }

        protected override bool CheckLicense => false;

        public BaseFiscalModuleWrapper FiscalModule => this.fiscalModule;

        /// <summary>
        /// The order matters: the response cache must exist before ProcessOpenCloseRec can be
        /// reached, and the Belvaza subscription only happens if that integration is present.
        /// </summary>
        protected override void StartInternal()
        {
            base.StartInternal();
            StartCache();
            belvazaClientIntegration = fiscalModule.IntegrationManager.GetIntegration<BelvazaClientIntegration>();
            if (belvazaClientIntegration != null)
            {
                belvazaClientIntegration.Subscribe(this);
            }

            // A dedicated thread runs the sales cleanup loop. It ends once isDisposed is set by
            // disposal.
            var thread = new Thread(new ThreadStart(BackgroundThread))
            {
                Name = "MoySklad " + this.Id + " Background thread"
            };
            thread.Start();
        }

        /// <summary>
        /// Loops every 500 ms until disposal. About once an hour it deletes stored sales whose DATE
        /// is more than 30 days before the fiscal core clock, so returns of older sales find no
        /// original data.
        /// </summary>
        private void BackgroundThread()
        {
            long lastSaleCleanup = Environment.TickCount64;

            while (!this.isDisposed)
            {
                try
                {
                    // Cleanup old sales
                    if (Math.Abs(lastSaleCleanup - Environment.TickCount64) > (3600 * 1000))
                    {
                        lastSaleCleanup = Environment.TickCount64;
                        fiscalModule.SQLite.ExecuteNonQuery($"DELETE FROM {saleTableName} WHERE DATE < @date", new Dictionary<string, object>()
                        {
                            {"date", fiscalModule.FiscalCore.NowUnsafe.AddDays(-30).toUnixTimestamp() }
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and the loop keeps running, so one failed cleanup does not
                    // stop later ones.
                    this.Log(ex, false);
                }
                finally
                {
                    // Sleeping in finally paces the loop on both success and failure and keeps the
                    // isDisposed check at roughly twice a second.
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Message-based entry point with the same four operations as Serve. Here the type must
        /// match exactly in lower case, and an unknown type throws instead of answering 404.
        /// </summary>
        public override JObject ProcessMessage(string type, JObject data)
        {
            switch (type)
            {
                case "retaildemand":
                    return ProcessRetailDemand(data);

                case "retailsalesreturn":
                    return ProcessRetailSalesReturn(data);

                case "openshift":
                    return ProcessShiftOpen(data);

                case "closeshift":
                    return ProcessShiftClose(data);

                default:
                    throw new FiscalCoreException(FiscalErrorEnum.GENERAL_ERROR, "Unknown message type " + type);
            }
        }

        /// <summary>
        /// HTTP entry point. It strips the moy_sklad/ prefix, answers the "api/" status protocol
        /// directly, and otherwise dispatches POST or PUT bodies by the last path segment. Any
        /// exception becomes a 500 with the exception message as body.
        /// </summary>
        protected override HttpResponse Serve(HttpRequest request)
        {
            try
            {
                var localPath = request.LocalPath.TrimStart('/');
                if (!localPath.StartsWith(BASE_PATH))
                {
                    return new HttpResponse(404, "NOT_FOUND");
                }

                // For example, "/moy_sklad/v2/retaildemand/" becomes "v2/retaildemand" here, and
                // the last segment "retaildemand" selects the handler below.
                localPath = localPath.Substring(BASE_PATH.Length).Trim('/');
                // Status calls under api/ do no fiscal work. GET and PUT always report
                // "Activated", DELETE returns an empty object, and other verbs get 404.
                if (localPath.StartsWith("api/", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Advanced mode protocol
                    switch (request.RequestMethod.ToUpper())
                    {
                        case "GET":
                        case "PUT":
                            {
                                return new HttpResponse(200, new JObject()
                                {
                                    { "status", "Activated" }
                                });
                            }

                        case "DELETE":
                            {
                                return new HttpResponse(200, new JObject());
                            }

                        default:
                            {
                                return new HttpResponse(404, "NOT_FOUND");
                            }
                    }
                }

                // This is a case-sensitive comparison, so a lower-case "post" is rejected with
                // 405.
                if (request.RequestMethod != "POST" && request.RequestMethod != "PUT")
                {
                    return new HttpResponse(405, "METHOD_NOT_ALLOWED");
                }

                // Only the final segment chooses the operation, so any intermediate path parts are
                // ignored; the comparison below is case-insensitive.
                var opType = localPath.Split('/').Last();
                var data = request.Data.parseJson();
                switch (opType.ToLower())
                {
                    case "retaildemand":
                        var demandResult = ProcessRetailDemand(data);
                        return new HttpResponse(200, demandResult);

                    case "retailsalesreturn":
                        var refundResult = ProcessRetailSalesReturn(data);
                        return new HttpResponse(200, refundResult);

                    case "openshift":
                        var openShiftResult = ProcessShiftOpen(data);
                        return new HttpResponse(200, openShiftResult);

                    case "closeshift":
                        var closeShiftResult = ProcessShiftClose(data);
                        return new HttpResponse(200, closeShiftResult);

                    default:
                        return new HttpResponse(404, "NOT_FOUND");
                }
            }
            catch (Exception ex)
            {
                this.Log(ex, false);
                return new HttpResponse(500, ex.Message);
            }
        }

        /// <summary>
        /// Opens a shift under the cashier's name and returns the shift record's fiscal attributes
        /// with the receipt attached.
        /// </summary>
        private JObject ProcessShiftOpen(JObject data)
        {
            this.Log("Processing shift open: " + data.ToString(Newtonsoft.Json.Formatting.None));
            var cashierFirstName = data.SelectToken("cashier.firstName")?.Value<string>();
            var cashierLastName = data.SelectToken("cashier.lastName")?.Value<string>();
            // With both names missing the concatenation gives " ", which trims to empty and falls
            // back to the default cashier title.
            var cashierName = (cashierFirstName + " " + cashierLastName).Trim();
            if (string.IsNullOrEmpty(cashierName))
            {
                cashierName = "Кассир";
            }

            // Force output
            var printOptions = new PrintOptions();
            // The PDF output is added so that OpenShift returns images for AppendReceipt to
            // render.
            printOptions.ReceiptOutputs.Add(new PrintOutput() { Type = ReceiptOutputTypeEnum.Pdf });

            var images = fiscalModule.OpenShift(cashierName, false, printOptions, out var shiftRec);
            var result = new JObject()
            {
                { "fnNumber", shiftRec.GetTLV((FnTag)TLVTagEnum.FnNumber_1041).Value.ToString() },
                { "kktRegNumber", shiftRec.GetTLV((FnTag)TLVTagEnum.KktRegNumber_1037).Value.ToString() },
                { "fiscalDocNumber", shiftRec.GetTLV((FnTag)TLVTagEnum.OperationNumber_1040).Value.ToString() },
                { "fiscalDocSign", Helper.GetFPDString(shiftRec.GetTLV((FnTag)TLVTagEnum.FPD_1077).ToBytes()) },
                { "shiftNumber", shiftRec.GetTLV((FnTag)TLVTagEnum.ShiftNumber_1038).Value.ToString() },
                { "time", ((DateTime)shiftRec.GetTLV((FnTag)TLVTagEnum.OperationTime_1012).Value).ToString(DATE_FORMAT) }
            };

            AppendReceipt(result, images);

            return result;
        }

        /// <summary>
        /// Mirrors ProcessShiftOpen for closing a shift, and also returns the cheque and document
        /// totals.
        /// </summary>
        private JObject ProcessShiftClose(JObject data)
        {
            this.Log("Processing shift close: " + data.ToString(Newtonsoft.Json.Formatting.None));
            var cashierFirstName = data.SelectToken("cashier.firstName")?.Value<string>();
            var cashierLastName = data.SelectToken("cashier.lastName")?.Value<string>();
            var cashierName = (cashierFirstName + " " + cashierLastName).Trim();
            if (string.IsNullOrEmpty(cashierName))
            {
                cashierName = "Кассир";
            }

            // Force output
            var printOptions = new PrintOptions();
            // The PDF output is added so that CloseShift returns receipt images for AppendReceipt.
            printOptions.ReceiptOutputs.Add(new PrintOutput() { Type = ReceiptOutputTypeEnum.Pdf });

            var images = fiscalModule.CloseShift(cashierName, false, printOptions, out var shiftRec);
            var result = new JObject()
            {
                { "fnNumber", shiftRec.GetTLV((FnTag)TLVTagEnum.FnNumber_1041).Value.ToString() },
                { "kktRegNumber", shiftRec.GetTLV((FnTag)TLVTagEnum.KktRegNumber_1037).Value.ToString() },
                { "fiscalDocNumber", shiftRec.GetTLV((FnTag)TLVTagEnum.OperationNumber_1040).Value.ToString() },
                { "fiscalDocSign", Helper.GetFPDString(shiftRec.GetTLV((FnTag)TLVTagEnum.FPD_1077).ToBytes()) },
                { "shiftNumber", shiftRec.GetTLV((FnTag)TLVTagEnum.ShiftNumber_1038).Value.ToString() },
                { "time", ((DateTime)shiftRec.GetTLV((FnTag)TLVTagEnum.OperationTime_1012).Value).ToString(DATE_FORMAT) },
                { "chequesTotal", new JValue(shiftRec.GetTLV((FnTag)TLVTagEnum.TOTAL_CHEQUES).Value) },
                { "fiscalDocsTotal", new JValue(shiftRec.GetTLV((FnTag)TLVTagEnum.TOTAL_DOCUMENTS).Value) }
            };

            AppendReceipt(result, images);

            return result;
        }

        private JObject ProcessRetailDemand(JObject data)
        {
            this.Log("Processing retail demand: " + data.ToString(Newtonsoft.Json.Formatting.None));
            return ProcessOpenCloseRec(data, null);
        }

        /// <summary>
        /// Looks up the sale named in demand.meta.id in the sales table. If it is not found, an
        /// empty object is passed, which still marks the bill as a return but with original
        /// document number 0 and an empty FN number.
        /// </summary>
        private JObject ProcessRetailSalesReturn(JObject data)
        {
            this.Log("Processing retail return: " + data.ToString(Newtonsoft.Json.Formatting.None));
            var docId = data.SelectToken("demand.meta.id").Value<string>();
            var demandData = fiscalModule.SQLite.ExecuteScalar<string>($"SELECT SALE_DATA FROM {saleTableName} WHERE ID = @id", new Dictionary<string, object>()
            {
                {"id", docId }
            });

            var refundData = string.IsNullOrEmpty(demandData) ? new JObject() : demandData.parseJson();
            return ProcessOpenCloseRec(data, refundData);
        }

        /// <summary>
        /// Fiscalizes a sale when refundData is null and a return otherwise. A repeated request
        /// with the same key returns the cached reply without printing again. The reply is cached
        /// only after the bill closes, because exceptions propagate before AddCacheEntry.
        /// </summary>
        private JObject ProcessOpenCloseRec(JObject data, JObject refundData)
        {
            var opId = data.SelectToken("meta.id")!.Value<string>();
            // The key combines operation type, document id and the "moment" field, so resending
            // the same document at the same moment hits the cache, while a changed moment
            // fiscalizes again.
            var cacheKey = $"{(refundData == null ? "retaildemand" : "retaisalesreturn")}_{opId}_{data.getString("moment")}";

            // Check in cache
            var existing = GetCacheEntry(cacheKey);
            if (existing != null)
            {
                var result1 = existing!.GetResponse().parseJson();
                this.Log("Cached result: " + result1.ToString(Newtonsoft.Json.Formatting.None));
                return result1;
            }

            var actStoreId = data.SelectToken("retailStore.meta.id")?.Value<string>();
            if (actStoreId == null)
            {
                actStoreId = string.Empty;
            }

            var retailStoreId = actStoreId;

            // A document whose retailStore id differs from the configured storeId, compared
            // case-insensitively, is rejected before any fiscal work; a missing id compares as an
            // empty string.
            if (!retailStoreId.Equals(storeId, StringComparison.InvariantCultureIgnoreCase))
            {
                throw new FiscalCoreException(FiscalErrorEnum.GENERAL_ERROR, "Документ не относится к этому магазину: " + retailStoreId + " != " + storeId);
            }

            var result = new JObject();
            var cashierData = data.getObject("cashier", true);
            var cashierName = cashierData!.getString("firstName") + " " + cashierData!.getString("lastName");

            fiscalModule.CheckLicenseBackground();
            var regData = fiscalModule.RegistrationData;

            // A missing vatIncluded counts as VAT included. Only an explicit false is refused.
            if (data!.ContainsKey("vatIncluded") && !data!.getBool("vatIncluded"))
            {
                throw new FiscalCoreException(FiscalErrorEnum.UNSUPPORTED, "Не поддерживается работа с НДС не включенным в цену");
            }

            // An expired shift is closed before the bill is opened. The next bill then runs on a
            // new shift, since this path never opens one explicitly.
            if (fiscalModule.GetState().ShiftExpired)
            {
                // Close shift automatically
                fiscalModule.CloseShift(cashierName, true, new PrintOptions(), out var crec);
            }

            // The callback fills the bill and closes it inside VoidAndOpenBill, and result is
            // filled from the fiscal record inside that callback.
            fiscalModule.VoidAndOpenBill(cashierName, refundData == null ? (int)BillTypeEnum.INCOME : (int)BillTypeEnum.INCOME_RETURN, null, new PrintOptions(),
                (Bill bill) =>
                {
                    // Original bill data

                    if (refundData != null)
                    {
                        // Links the return to the original sale using the fiscalDocNumber and
                        // fnNumber saved from that sale's reply.
                        bill.SetOriginalData(
                            refundData!.ContainsKey("fiscalDocNumber") ? refundData!.getUInt("fiscalDocNumber") : 0,
                            refundData!.ContainsKey("fnNumber") ? refundData!.getString("fnNumber") : string.Empty
                        );
                    }

                    var positions = data!.getArray("positions");
                    foreach (JObject pos in positions!)
                    {
                        // Quantity is used as given, while price arrives in hundredths and
                        // GetMoney scales it, for example 15050 becomes 150.50.
                        var posQuantity = (Decimal)pos!.getDecimal("quantity");
                        var posPrice = (Decimal)GetMoney(pos!.getDecimal("price"));
                        var assortmentId = pos.SelectToken("assortment.meta.id")?.Value<string>();
                        if (assortmentId == null)
                        {
                            assortmentId = string.Empty;
                        }

                        var assortmentType = pos.SelectToken("assortment.meta.type")?.Value<string>();
                        if (assortmentType == null)
                        {
                            assortmentType = "good";
                        }

                        var assortmentKind = pos.SelectToken("assortment.meta.section")?.Value<string>();
                        if (assortmentKind == null)
                        {
                            assortmentKind = "goods";
                        }

                        var assortmentTitle = pos.SelectToken("assortment.name")?.Value<string>();
                        if (assortmentTitle == null)
                        {
                            assortmentTitle = pos.getString("name");
                        }

                        var assortmentCode = pos.SelectToken("assortment.code")?.Value<string>();
                        if (assortmentCode == null)
                        {
                            assortmentCode = string.Empty;
                        }

                        var assortmentNTIN = pos.SelectToken("assortment.ntin")?.Value<string>();
                        if (assortmentNTIN == null)
                        {
                            assortmentNTIN = string.Empty;
                        }

                        // Only the first mark's "cis" value is sent with the position, and
                        // positions without marks get an empty string.
                        var marks = !Helper.isNull(pos["marks"]) ? pos.getArray("marks").OfType<JObject>().ToArray() : Array.Empty<JObject>();
                        var posMark = marks.Length == 0 ? string.Empty : (marks.First()!.getString("cis") ?? string.Empty);

                        // Only an assortment type of "good", ignoring case, gives a commodity; any
                        // other type is sent as a service.
                        var kind = (byte)(assortmentType.Equals("good", StringComparison.InvariantCultureIgnoreCase) ? ItemKindEnum.COMMODITY : ItemKindEnum.SERVICE);
                        var spec = (byte)0;

                        // The position sum is taken from the unadjusted price before the discount
                        // changes posPrice. For example, price 100, quantity 2 and discount 10
                        // give a sum of 200 and a price of 100 / 0.9 ≈ 111.11, while a discount of
                        // -10 gives price 100 × 0.9 = 90.
                        var posDiscount = pos.ContainsKey("discount") ? pos!.getString("discount")!.parseDecimal() : decimal.Zero;
                        var posSum = posQuantity * posPrice;
                        // Discounts with an absolute value under 0.01 are treated as none and
                        // leave the price unchanged.
                        if (Math.Abs(posDiscount) >= 0.01M)
                        {
                            if (posDiscount < decimal.Zero)
                            {
                                // Увеличение на процент
                                posPrice = posPrice * (decimal.One + posDiscount / 100);
                            }
                            else
                            {
                                // Уменьшение на процент
                                posPrice = posPrice / (decimal.One - posDiscount / 100);
                            }
                        }

                        // A missing vat gives rate 0, and vatEnabled set to false forces 0 even
                        // when a rate is present.
                        var posVat = !Helper.isNull(pos["vat"]) ? (Decimal)pos!.getDecimal("vat") : decimal.Zero;
                        if (pos.ContainsKey("vatEnabled") && !pos.getBool("vatEnabled"))
                        {
                            posVat = 0;
                        }

                        var posUnit = pos.SelectToken("uom.name")?.Value<string>();
                        if (posUnit == null)
                        {
                            posUnit = string.Empty;
                        }

                        bill.AddItem(
                            assortmentId,
                            assortmentTitle,
                            posPrice.ToString(),
                            posQuantity.ToString(),
                            posSum.ToString(),
                            fiscalModule.GetTaxRate(TaxType.VAT, posVat),
                            fiscalModule.GetTaxRate(TaxType.ST, salesTaxRate),
                            kind,
                            spec,
                            posMark,
                            posUnit,
                            assortmentKind,
                            string.Empty
                            );
                    }

                    // A non-empty comment is trimmed and stored as middleText in the bill's
                    // additional data.
                    if (data.ContainsKey("comment"))
                    {
                        var orderComment = ((JToken)data).Value<string>("comment");
                        if (!string.IsNullOrEmpty(orderComment))
                        {
                            bill.AdditionalData["middleText"] = (orderComment?.Trim() ?? string.Empty);
                        }
                    }

                    // Payments
                    var payments = data.getObject("payments", true);

                    // Each payment key is in hundredths. Cash and card map directly, QR counts as
                    // card, and all prepayment and advance sums use the ADVANCE type with their
                    // own titles.
                    TryAddPayItem(bill, payments, "cashSum", (int)PayTypeEnum.CASH, string.Empty);
                    TryAddPayItem(bill, payments, "cardSum", (int)PayTypeEnum.CARD, "Картой");
                    TryAddPayItem(bill, payments, "qrSum", (int)PayTypeEnum.CARD, "QR");
                    TryAddPayItem(bill, payments, "prepaymentCashSum", (int)PayTypeEnum.ADVANCE, "Предоплата наличными");
                    TryAddPayItem(bill, payments, "prepaymentCardSum", (int)PayTypeEnum.ADVANCE, "Предоплата картой");
                    TryAddPayItem(bill, payments, "prepaymentQrSum", (int)PayTypeEnum.ADVANCE, "Предоплата QR");
                    TryAddPayItem(bill, payments, "advanceSum", (int)PayTypeEnum.ADVANCE, "Аванс");

                    var printOptions = new PrintOptions();
                    // The defaults are cleared so paper printing depends only on
                    // disablePrintReceipts. PDF is always added so AppendReceipt has images.
                    printOptions.ReceiptOutputs.Clear(); // Remove default
                    if (!this.disablePrintReceipts)
                    {
                        printOptions.ReceiptOutputs.Add(new PrintOutput() { Type = ReceiptOutputTypeEnum.Paper });
                    }

                    printOptions.ReceiptOutputs.Add(new PrintOutput() { Type = ReceiptOutputTypeEnum.Pdf });

                    // The record callback copies the fiscal attributes into result before
                    // CloseBill returns its images.
                    var images = fiscalModule.CloseBill(bill, (string qr, string tin, FnRecord record) =>
                    {
                        result["fnNumber"] = record.GetTLV((FnTag)TLVTagEnum.FnNumber_1041).Value.ToString();
                        result["kktRegNumber"] = record.GetTLV((FnTag)TLVTagEnum.KktRegNumber_1037).Value.ToString();
                        result["fiscalDocNumber"] = record.GetTLV((FnTag)TLVTagEnum.OperationNumber_1040).Value.ToString();
                        result["fiscalDocSign"] = Helper.GetFPDString(record.GetTLV((FnTag)TLVTagEnum.FPD_1077).ToBytes());
                        result["shiftNumber"] = record.GetTLV((FnTag)TLVTagEnum.ShiftNumber_1038).Value.ToString();
                        result["time"] = ((DateTime)record.GetTLV((FnTag)TLVTagEnum.OperationTime_1012).Value).ToString(DATE_FORMAT);

                        // Only sales are stored, keyed by the document id, so a later return can
                        // read their fnNumber and fiscalDocNumber. ID is the primary key, so a
                        // repeated sale id replaces the stored row with the latest receipt.
                        if (refundData == null)
                        {
                            var saleTableEntry = new Dictionary<string, object>()
                            {
                                {"id", opId },
                                {"date", fiscalModule.FiscalCore.NowUnsafe.toUnixTimestamp() },
                                {"data", result.ToString(Newtonsoft.Json.Formatting.None) }
                            };
                            fiscalModule.SQLite.ExecuteNonQuery("INSERT OR REPLACE INTO " + saleTableName + " (ID, DATE, SALE_DATA) VALUES (@id, @date, @data)", saleTableEntry);
                        }
                    }, null, new JObject(), printOptions);
                    AppendReceipt(result, images);
                }
            );

            // The serialized reply, including the base64 receipt, is what a repeated request
            // receives from the cache.
            AddCacheEntry(cacheKey, result.ToString(Newtonsoft.Json.Formatting.None));

            this.Log(result.ToString(Newtonsoft.Json.Formatting.None));

            return result;
        }

        /// <summary>
        /// Renders the receipt images to PDF, zips it as receipt.pdf and stores the archive as
        /// base64 under "receipt". On failure it only logs, so the reply is returned without a
        /// receipt.
        /// </summary>
        private void AppendReceipt(JObject result, string[] images)
        {
            try
            {
                using (var outputStream = new MemoryStream())
                {
                    // The leaveOpen argument is true, so the memory stream survives when the
                    // archive is disposed. Disposing the archive writes the zip directory, which
                    // is why the bytes are read after this block.
                    using (var archive = new ZipArchive(outputStream, ZipArchiveMode.Create, true))
                    {
                        var entry = archive.CreateEntry("receipt.pdf", CompressionLevel.Fastest);
                        using (var entryStream = entry.Open())
                        {
                            entryStream.Write(pdfRenderer.Render(images));
                        }
                    }

                    result["receipt"] = Helper.bytesToBase64(outputStream.ToArray());
                }
            }
            catch (Exception ex)
            {
                this.Log(ex, false);
            }
        }

        /// <summary>
        /// Adds a payment only when the key exists and the amount after scaling is at least 0.01.
        /// The last argument is true for every type except card.
        /// </summary>
        private void TryAddPayItem(Bill bill, JObject payments, string type, int payType, string title)
        {
            if (payments.ContainsKey(type))
            {
                var amount = GetMoney(payments.getDecimal(type));
                if (amount >= 0.01M)
                {
                    bill.AddPayItem(payType, title, amount.ToString(), null, (payType != (int)PayTypeEnum.CARD));
                }
            }
        }

        /// <summary>
        /// Converts hundredths to units, for example 12345 becomes 123.45.
        /// </summary>
        private Decimal GetMoney(Decimal amount)
        {
            return amount / 100M;
        }

        /// <summary>
        /// Called back by the Belvaza client after connecting, and sends a login message carrying
        /// the configured storeId to the MoySklad server id.
        /// </summary>
        public void OnConnected()
        {
            var json = new JObject();
            json.put("type", "login");
            json.put("storeId", this.storeId);
            this.belvazaClientIntegration.SendIntegrationMessage(MOYSKLAD_SERVER_ID, json, null, false);
        }

        public void OnDisconnected()
        {
        }

        /// <summary>
        /// Unsubscribes from the Belvaza client, if one was found; the background thread exits on
        /// its own through isDisposed.
        /// </summary>
        protected override void DisposeIntegration()
        {
            base.DisposeIntegration();

            belvazaClientIntegration?.Unsubscribe(this);
        }
    }
}
