/*
 * Answers archive queries. getDocuments lists stored documents in a date range, optionally of one
 * type, and the other three methods fetch a single document and show, print or send it. A single
 * document is looked up by its docId when that field is present and otherwise by its integer id,
 * and a miss is a PROCESS_ERROR. Its printable form is rebuilt from the JSON stored in
 * PrintDocument and handed to the printer, the renderers or the sender service. Fiscal errors are
 * wrapped with their own data, and any other exception becomes UNEXPECTED_ERROR.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;
using FiscalCore.Core;
using FiscalCore.Core.DTO;
using FiscalCore.Core.Printer;
using FiscalCore.Core.Printer.Receipts;
using FiscalCore.Core.Reports;

namespace FiscalCore.RPC.Handlers
{
    public class ReportFunctionsHandler : BaseFunctionsHandler
    {
        /// <summary>
        /// The renderer instances are created once per handler and reused by every printDocument
        /// call.
        /// </summary>
        private readonly HtmlRenderer htmlRenderer = new HtmlRenderer();

        private readonly PdfRenderer pdfRenderer = new PdfRenderer();

        public ReportFunctionsHandler(Core.FiscalCore fiscalCore) : base(fiscalCore)
        {
        }

        public override string Path
        {
            get { return "reports"; }
        }

        public override bool RequiresLicense => false;

        public override bool RequiresStatusCheck => false;

        public override Commons.Users.RoleTypeEnum RequiredRole => Commons.Users.RoleTypeEnum.Cashier;

        [RPCMethod(MethodName = "getDocuments", DoNotLogResponse = true)]
        public void GetDocuments(RPCRequest request)
        {
            try
            {
                var dateFrom = Commons.Utils.Helper.parseDate(request.GetString("dateFrom"),
                                                              DateTimeStyles.AssumeLocal);
                var dateTo = Commons.Utils.Helper.parseDate(request.GetString("dateTo"),
                                                            DateTimeStyles.AssumeLocal);
                // The type filter is left null when "type" is absent; otherwise ToEnum converts
                // the string to HistoricalDocumentType.
                var type = request.IsProvided("type") ? Commons.Utils.Helper.ToEnum<HistoricalDocumentType>(request.GetString("type")) : (HistoricalDocumentType?)null;
                var documents = GetFiscalModule(true).ReportsDbHandler.GetDocuments(dateFrom, dateTo, type);
                // Each document becomes one JSON object, with its date in the URL-style format
                // that includes seconds.
                var json = new JArray();
                foreach (var doc in documents)
                {
                    // Both sums pass through toMoneyDecimal before the subtraction, and cashless
                    // is derived rather than stored; for example, amount 1000 with cash 300 gives
                    // cashless 700.
                    var amount = Commons.Utils.Helper.toMoneyDecimal(doc.Amount);
                    var cash = Commons.Utils.Helper.toMoneyDecimal(doc.CashAmount);
                    var obj = new JObject();
                    Commons.Utils.Helper.put(obj, "id", doc.Id);
                    Commons.Utils.Helper.put(obj, "docId", doc.DocId);
                    Commons.Utils.Helper.put(obj, "type", doc.Type.ToString());
                    Commons.Utils.Helper.put(obj, "date", Commons.Utils.Helper.dateToUrlStringWithSeconds(doc.Date));
                    Commons.Utils.Helper.put(obj, "amount", amount);
                    Commons.Utils.Helper.put(obj, "cash", cash);
                    Commons.Utils.Helper.put(obj, "cashless", amount - cash);
                    // shiftNumber is emitted only when it is positive, so a document with 0 has no
                    // such key.
                    if (doc.ShiftNumber > 0)
                    {
                        Commons.Utils.Helper.put(obj, "shiftNumber", doc.ShiftNumber);
                    }
                    json.Add(obj);
                }
                request.Put("documents", json);
            }
            catch (Commons.Utils.FiscalCoreException fe)
            {
                throw new Utils.RPCException(fe);
            }
            catch (Exception ex)
            {
                throw new Utils.RPCException(Commons.Utils.FiscalErrorEnum.UNEXPECTED_ERROR, ex.Message);
            }
        }

        /// <summary>
        /// Returns one archived document's fields plus its receipt images.
        /// </summary>
        [RPCMethod(MethodName = "getDocument", DoNotLogResponse = true, DoNotCheckRights = true)]
        public void GetDocument(RPCRequest request)
        {
            // The module is fetched outside the try so that the general catch can log through
            // bfm.Logger. An exception from GetFiscalModule itself is therefore not converted to
            // an RPC error here.
            var bfm = GetFiscalModule(true);
            try
            {
                HistoricalDocument? document;
                // docId takes precedence, so when both fields are given, id is ignored.
                if (request.IsProvided("docId"))
                {
                    var docId = request.GetULong("docId");
                    document = bfm.ReportsDbHandler.GetDocumentByDocId(docId);
                }
                else 
                {
                    var id = request.GetInt("id");
                    document = bfm.ReportsDbHandler.GetDocument(id);
                }
                // A null result from either lookup path ends the call before any fields are
                // stored.
                if (document == null)
                {
                    throw new Commons.Utils.FiscalCoreException(Commons.Utils.FiscalErrorEnum.PROCESS_ERROR, "Документ не найден в архиве");
                }
                var amount = Commons.Utils.Helper.toMoneyDecimal(document.Amount);
                var cash = Commons.Utils.Helper.toMoneyDecimal(document.CashAmount);
                request.Put("id", document.Id);
                request.Put("docId", document.DocId);
                request.Put("type", document.Type.ToString());
                request.Put("date", Commons.Utils.Helper.dateToUrlStringWithSeconds(document.Date));
                request.Put("amount", amount);
                request.Put("cash", cash);
                request.Put("cashless", amount - cash);
                if (document.ShiftNumber > 0)
                {
                    request.Put("shiftNumber", document.ShiftNumber);
                }
                // bill is stored only when the document has one.
                if (document.Bill != null)
                {
                    request.Put("bill", document.Bill);
                }
                var printDocument = PrinterDocumentDTO.FromJSON(Commons.Utils.Helper.parseJson(document.PrintDocument));
                // The printer re-renders the stored print form into bitmaps, which are returned
                // under "receiptBitmaps".
                var bitmaps = bfm.FiscalCore.Printer.Print(printDocument, new PrintOutput { Type = ReceiptOutputTypeEnum.Bitmaps });
                request.Put("receiptBitmaps", new JArray(bitmaps));
            }
            catch(Commons.Utils.FiscalCoreException fe)
            {
                throw new Utils.RPCException(fe);
            }
            catch (Exception ex)
            {
                bfm.Logger.Log(ex);
                throw new Utils.RPCException(Commons.Utils.FiscalErrorEnum.UNEXPECTED_ERROR, ex.Message);
            }
        }

        /// <summary>
        /// Reprints or re-renders an archived document, with the header override applied before any
        /// output is produced.
        /// </summary>
        [RPCMethod(MethodName = "printDocument", DoNotLogResponse = true, DoNotCheckRights = true)]
        public void PrintDocument(RPCRequest request)
        {
            try
            {
                // A missing "header" uses a fixed tab-framed header. An explicitly empty header
                // skips the override below, so the stored document keeps its own header.
                var headerText = request.IsProvided("header") ? request.GetString("header") : "\tДубликат\t";
                // PrintOptions reads the requested outputs from the request, and the switch below
                // handles each one in turn.
                var printOptions = new PrintOptions(request);
                var bfm = GetFiscalModule(true);
                HistoricalDocument? document;
                if (request.IsProvided("docId"))
                {
                    var docId = request.GetULong("docId");
                    document = bfm.ReportsDbHandler.GetDocumentByDocId(docId);
                }
                else
                {
                    var id = request.GetInt("id");
                    document = bfm.ReportsDbHandler.GetDocument(id);
                }
                if (document == null)
                {
                    throw new Commons.Utils.FiscalCoreException(Commons.Utils.FiscalErrorEnum.PROCESS_ERROR, "Документ не найден в архиве");
                }
                var printDocument = PrinterDocumentDTO.FromJSON(Commons.Utils.Helper.parseJson(document.PrintDocument));
                if (!string.IsNullOrEmpty(headerText))
                {
                    printDocument.Header = headerText;
                }
                // Paper only prints, and Bitmaps stores the printer output. Pdf runs the printer
                // output through pdfRenderer and stores the result as base64, while Html renders
                // from the document itself rather than from printer output. Output types outside
                // these four are skipped, and two outputs of the same type overwrite the same key.
                foreach (var receiptOutput in printOptions.ReceiptOutputs)
                {
                    switch (receiptOutput.Type)
                    {
                        case ReceiptOutputTypeEnum.Paper:
                            bfm.Printer.Print(printDocument, receiptOutput);
                            break;
                        case ReceiptOutputTypeEnum.Bitmaps:
                            request.Put("bitmaps", bfm.Printer.Print(printDocument, receiptOutput));
                            break;
                        case ReceiptOutputTypeEnum.Pdf:
                            request.Put("pdf", Commons.Utils.Helper.bytesToBase64(pdfRenderer.Render(bfm.Printer.Print(printDocument, receiptOutput))));
                            break;
                        case ReceiptOutputTypeEnum.Html:
                            request.Put("html", htmlRenderer.Render(printDocument));
                            break;
                    }
                }
            }
            catch (Commons.Utils.FiscalCoreException fe)
            {
                throw new Utils.RPCException(fe);
            }
            catch (Exception ex)
            {
                throw new Utils.RPCException(Commons.Utils.FiscalErrorEnum.UNEXPECTED_ERROR, ex.Message);
            }
        }

        /// <summary>
        /// Sends the archived document's print form to the given email and/or phone through the
        /// sender service. Each contact is optional and is passed as null when absent.
        /// </summary>
        [RPCMethod(MethodName = "sendDocument", DoNotCheckRights = true)]
        public void SendDocument(RPCRequest request)
        {
            try
            {
                var email = request.IsProvided("email") ? request.GetString("email") : null;
                var phone = request.IsProvided("phone") ? request.GetString("phone") : null;
                var bfm = GetFiscalModule(true);
                // Contacts are validated before the archive lookup, so a bad email or phone fails
                // without touching the reports store.
                bfm.SenderService.Validate(email, phone);
                HistoricalDocument? document;
                if (request.IsProvided("docId"))
                {
                    var docId = request.GetULong("docId");
                    document = bfm.ReportsDbHandler.GetDocumentByDocId(docId);
                }
                else
                {
                    var id = request.GetInt("id");
                    document = bfm.ReportsDbHandler.GetDocument(id);
                }
                if (document == null)
                {
                    throw new Commons.Utils.FiscalCoreException(Commons.Utils.FiscalErrorEnum.PROCESS_ERROR, "Документ не найден в архиве");
                }
                // Of the three single-document methods, only this one guards against FromJSON
                // returning null, with its own PROCESS_ERROR.
                var printDocument = PrinterDocumentDTO.FromJSON(Commons.Utils.Helper.parseJson(document.PrintDocument))
                    ?? throw new Commons.Utils.FiscalCoreException(Commons.Utils.FiscalErrorEnum.PROCESS_ERROR, "Документ не содержит печатной формы");
                // The message subject combines the registration's Place with the document's docId.
                bfm.SenderService.Send(printDocument, email, $"{bfm.RegistrationData.Place}: чек #{document.DocId}", phone);
            }
            catch (Commons.Utils.FiscalCoreException fe)
            {
                throw new Utils.RPCException(fe);
            }
            catch (Exception ex)
            {
                throw new Utils.RPCException(Commons.Utils.FiscalErrorEnum.UNEXPECTED_ERROR, ex.Message);
            }
        }
    }
}
