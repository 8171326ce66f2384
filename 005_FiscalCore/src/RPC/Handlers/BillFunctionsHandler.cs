/*
 * Serves the "bills" RPC calls that take a fiscal receipt through its life: opening it, adding
 * items, discounts and payments, closing it, and sending the fiscal data back in the response. It
 * also handles standalone text printing, cash deposits and withdrawals, and the payment service
 * config. Most calls get the fiscal module with GetFiscalModule(true) and change the current bill
 * inside a ProcessBill delegate, and most turn a FiscalCoreException into an RPCException. The
 * printBuffer field is shared state, guarded by printLock. printLine, printLineAligned and
 * printRaster fill it when buffering is enabled, GetAdditionalData drains it into the data passed
 * to CloseBill, and opening, voiding or closing a receipt clears it. The usual order is openRec,
 * then the setters and the item, discount and payment calls, then closeRec; openAndCloseRec does
 * the whole sequence in one request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Commons.Fiscal;
using Commons.Payments;
using Commons.Utils;
using FiscalCore.Core;
using FiscalCore.Core.Bills;
using FiscalCore.Core.Commons;
using FiscalCore.Core.DTO;
using FiscalCore.Core.Payment;
using FiscalCore.Core.Printer;
using FiscalCore.Core.Printer.Receipts;
using FiscalCore.RPC.Handlers.Internal;
using FiscalCore.Utils;
using Newtonsoft.Json.Linq;

namespace FiscalCore.RPC.Handlers {
    public class BillFunctionsHandler : BaseFunctionsHandler {
        private readonly IFiscalService mainFiscalService;
        /// <summary>
        /// Every read and write of printBuffer happens under this lock, in AddPrintBuffer,
        /// ClearPrintBuffer and GetAdditionalData, so lines are never added while the buffer is
        /// being cleared or joined.
        /// </summary>
        private readonly object printLock = new object();
        /// <summary>
        /// One renderer instance serves every call and is used only when the request's print
        /// options ask for HTML output.
        /// </summary>
        private readonly HtmlRenderer htmlRenderer = new HtmlRenderer();
        /// <summary>
        /// Used only when a PDF output is requested, and it renders from the bitmaps that CloseBill
        /// returns.
        /// </summary>
        private readonly PdfRenderer pdfRenderer = new PdfRenderer();
        /// <summary>
        /// Holds deferred print lines in arrival order and keeps at most 100 of them. Raster
        /// entries are stored as their base64 text with an "##IMG##" prefix, and aligned lines as
        /// left and right text joined by a tab.
        /// </summary>
        private readonly List<string> printBuffer = new List<string>();

        public BillFunctionsHandler(IFiscalService mainFiscalService, Core.FiscalCore fiscalCore) : base(fiscalCore) {
            this.mainFiscalService = mainFiscalService;
        }

        public override string Path => "bills";

        public override bool RequiresLicense => true;

        public override bool RequiresStatusCheck => true;

        public override Commons.Users.RoleTypeEnum RequiredRole => Commons.Users.RoleTypeEnum.OPERATOR;

        [RPCMethod(
            MethodName = "getRecType"
        )]
        public void GetRecType(RPCRequest request) {
            try {
                // Reads CurrentBill directly instead of going through ProcessBill, so this call
                // never changes the bill.
                Bill bill = GetFiscalModule(true).CurrentBill;
                request.Put("recType", bill.RecType);
            } catch (FiscalCoreException e) {
                throw new RPCException(e);
            }
        }

        [RPCMethod(
            MethodName = "openRec"
        )]
        public void OpenRec(RPCRequest request) {
            int recType = request.GetInt("recType");
            // A request without cashierName falls back to the fixed default name. RegisterDeposit,
            // RegisterWithdrawal and OpenAndCloseRec use the same default.
            string cashierName = request.IsProvided("cashierName") ? request.GetString("cashierName") : "Кассир";
            // A null tax system is passed through as is, leaving the choice to OpenBill.
            byte? taxSystem = request.IsProvided("taxSystem") ? (byte?) request.GetInt("taxSystem") : null;
            try {
                // Clears the buffer before opening, so lines buffered for an earlier receipt are
                // not drained into this receipt's close.
                ClearPrintBuffer();
                GetFiscalModule(true).OpenBill(cashierName, recType, taxSystem, new PrintOptions(request));
            } catch (FiscalCoreException e) {
                throw new RPCException(e);
            }
        }

        [RPCMethod(
            MethodName = "recVoid"
        )]
        public void RecVoid(RPCRequest request) {
            // Clears the buffer first, so lines buffered for the voided receipt are not carried
            // over to the next one.
            ClearPrintBuffer();
            GetFiscalModule(true).VoidBill();
        }

        [RPCMethod(
            MethodName = "setRecSourceData"
        )]
        public void SetRecSourceData(RPCRequest request) {
            // The source document number and fiscal module number are both required, and they are
            // stored on the bill as its original document data.
            uint sourceFDNumber = request.GetUInt("sourceFDNumber");
            string sourceFMNumber = request.GetString("sourceFMNumber");
            try {
                GetFiscalModule(true).ProcessBill(delegate (Bill b) {
                    b.SetOriginalData(sourceFDNumber, sourceFMNumber);
                });
            } catch (FiscalCoreException e) {
                throw new RPCException(e);
            }
        }

        [RPCMethod(
            MethodName = "setBillTaxes"
        )]
        public void SetBillTaxes(RPCRequest request) {
            // The cast keeps only the low byte of the requested int, and that byte is the value
            // checked against the registered tax systems.
            byte taxSystem = (byte) request.GetInt("taxSystem");
            try {
                // Only a tax system listed in the registration data is accepted. Any other value
                // raises FORMAT_OR_LOGIC_ERROR, which the catch below turns into an RPCException,
                // and the bill is left untouched.
                if (!GetFiscalModule(true).RegistrationData.TaxSystems.Contains(taxSystem)) {
                    throw new FiscalCoreException(Commons.Utils.FiscalErrorEnum.FORMAT_OR_LOGIC_ERROR, $"Налоговая система {taxSystem} не разрешена");
                }
                GetFiscalModule(true).ProcessBill(delegate (Bill b) {
                    b.TaxSystem = taxSystem;
                });
            } catch (FiscalCoreException e) {
                throw new RPCException(e);
            }
        }

        [RPCMethod(
            MethodName = "setItemTaxes"
        )]
        public void SetItemTaxes(RPCRequest request) {
            try {
                BaseFiscalModuleWrapper fiscalModule = GetFiscalModule(true);
                fiscalModule.ProcessBill(delegate (Bill b) {
                    TaxRate vatRate = null;
                    TaxRate stRate = null;
                    // A tax number takes precedence over a rate. Unlike printRecItem, the rate
                    // keys are read without an IsProvided check whenever the number is absent.
                    try {
                        if (request.IsProvided("vatNum")) {
                            vatRate = b.FiscalModule.GetTaxRate(TaxType.VAT, (byte) request.GetInt("vatNum"));
                        } else {
                            vatRate = b.FiscalModule.GetTaxRate(TaxType.VAT, request.GetDecimal("vatRate"));
                        }
                        if (request.IsProvided("stNum")) {
                            stRate = b.FiscalModule.GetTaxRate(TaxType.ST, (byte) request.GetInt("stNum"));
                        } else {
                            stRate = b.FiscalModule.GetTaxRate(TaxType.ST, request.GetDecimal("stRate"));
                        }
                    } catch (Exception e) {
                        // For external fiscal modules a failed lookup is only written to the
                        // console and the bill still gets a tax mode, so a rate that was not
                        // resolved stays null. If the VAT lookup succeeds and the ST lookup fails,
                        // only ST is null. Other modules rethrow, and only FiscalCoreException is
                        // wrapped by the outer catch.
                        if (fiscalModule is IExternalFiscalModuleWrapper) {
                            Console.WriteLine(e);
                        } else {
                            throw;
                        }
                    }
                    // Either rate may be null at this point, for example when an external module
                    // failed the lookup.
                    b.SetItemTaxMode(vatRate, stRate);
                });
            } catch (FiscalCoreException e) {
                throw new RPCException(e);
            }
        }

        [RPCMethod(
            MethodName = "setShowTaxes"
        )]
        public void SetShowTaxes(RPCRequest request) {
            bool showTaxes = request.GetBool("showTaxes");
            try {
                GetFiscalModule(true).ProcessBill(delegate (Bill b) {
                    b.ShowTaxes = showTaxes;
                });
            } catch (FiscalCoreException e) {
                throw new RPCException(e);
            }
        }

        [RPCMethod(
            MethodName = "printRecItem"
        )]
        public void PrintRecItem(RPCRequest request) {
            // Count and price stay strings here and are handed unparsed to AddItem.
            string count = request.GetString("count");
            string price = request.GetString("price");
            string itemName = request.GetString("itemName");
            string article = request.IsProvided("article") ? request.GetString("article") : string.Empty;
            // A missing payType becomes 0, and the int is narrowed to a byte.
            byte payType = (byte) (request.IsProvided("payType") ? request.GetInt("payType") : 0);
            string total = request.IsProvided("total") ? request.GetString("total") : null;
            string mark = request.IsProvided("mark") ? request.GetString("mark") : null;
            string unit = request.IsProvided("unit") ? request.GetString("unit") : null;
            string section = request.IsProvided("section") ? request.GetString("section") : string.Empty;
            string barcode = request.IsProvided("barcode") ? request.GetString("barcode") : string.Empty;
            string ntin = request.IsProvided("ntin") ? request.GetString("ntin") : string.Empty;
            try {
                BaseFiscalModuleWrapper fiscalModule = GetFiscalModule(true);
                fiscalModule.ProcessBill(delegate (Bill b) {
                    TaxRate vatRate = null;
                    TaxRate stRate = null;
                    try {
                        // The number wins over the rate. If neither is given for VAT or ST, that
                        // rate stays null and AddItem receives null.
                        if (request.IsProvided("vatNum")) {
                            vatRate = b.FiscalModule.GetTaxRate(TaxType.VAT, (byte) request.GetInt("vatNum"));
                        } else if (request.IsProvided("vatRate")) {
                            vatRate = b.FiscalModule.GetTaxRate(TaxType.VAT, request.GetDecimal("vatRate"));
                        }
                        if (request.IsProvided("stNum")) {
                            stRate = b.FiscalModule.GetTaxRate(TaxType.ST, (byte) request.GetInt("stNum"));
                        } else if (request.IsProvided("stRate")) {
                            stRate = b.FiscalModule.GetTaxRate(TaxType.ST, request.GetDecimal("stRate"));
                        }
                    } catch (Exception e) {
                        // Uses the same rule as setItemTaxes: an external module logs the failure
                        // and adds the item anyway, and any other module aborts the item.
                        if (fiscalModule is IExternalFiscalModuleWrapper) {
                            Console.WriteLine(e);
                        } else {
                            throw;
                        }
                    }
                    // calcType is read inside the delegate and is null when absent.
                    byte? calcType = request.IsProvided("calcType") ? (byte?) request.GetInt("calcType") : null;
                    b.AddItem(article, itemName, price, count, total, vatRate, stRate, calcType, payType, mark, unit, section, barcode);
                });
            } catch (FiscalCoreException e) {
                throw new RPCException(e);
            }
        }

        [RPCMethod(
            MethodName = "printRecTotal"
        )]
        public void PrintRecTotal(RPCRequest request) {
        }

        [RPCMethod(
            MethodName = "printRecDiscount"
        )]
        public void PrintRecDiscount(RPCRequest request) {
            // A discount without a title passes null rather than an empty string.
            string title = request.IsProvided("title") ? request.GetString("title") : null;
            string amount = request.GetString("amount");
            try {
                GetFiscalModule(true).ProcessBill(delegate (Bill b) {
                    // The amount is passed as the raw request string, and the bill does the
                    // parsing.
                    b.AddDiscount(title, amount);
                });
            } catch (FiscalCoreException e) {
                throw new RPCException(e);
            }
        }

        [RPCMethod(
            MethodName = "printRecItemPay"
        )]
        public void PrintRecItemPay(RPCRequest request) {
            int payType = request.GetInt("payType");
            string total = request.GetString("total");
            string title = request.IsProvided("title") ? request.GetString("title") : string.Empty;
            // A missing section is passed as null, not 0.
            int? section = request.IsProvided("section") ? (int?) request.GetInt("section") : null;
            // paid is true only when the key is present and set to true.
            bool paid = request.IsProvided("paid") && request.GetBool("paid");
            try {
                GetFiscalModule(true).ProcessBill(delegate (Bill b) {
                    b.AddPayItem(payType, title, total, section, paid);
                });
            } catch (FiscalCoreException e) {
                throw new RPCException(e);
            }
        }

        [RPCMethod(
            MethodName = "printText"
        )]
        public void PrintText(RPCRequest request) {
            string text = request.GetString("text");
            try {
                PrinterDocumentDTO doc = null;
                // Text that contains both braces is tried as JSON. If parsing fails the exception
                // is swallowed and json stays null, so for example "Total {5}" is printed as plain
                // text.
                if (text.Contains("{") && text.Contains("}")) {
                    // Maybe JSON?
                    JObject json = null;
                    try {
                        json = Helper.parseJson(text);
                    } catch {
                        // not json
                    }
                    if (json != null) {
                        // Only parsed JSON becomes a structured printer document. A result of null
                        // from FromJSON also falls through to the plain-text path.
                        doc = PrinterDocumentDTO.FromJSON(json);
                    }
                }
                if (doc == null) {
                    doc = new PrinterDocumentDTO(0, text);
                }
                // printText always prints at once and never goes through printBuffer.
                GetFiscalModule(true).Printer.Print(doc, new PrintOutput());
            } catch (FiscalCoreException e) {
                throw new RPCException(e);
            }
        }

        /// <summary>
        /// Returns true when the line was queued, in which case the caller must skip printing.
        /// Returns false when the caller should print now. Setting immediatePrint to true always
        /// gives false, whatever the preferences say.
        /// </summary>
        private bool AddPrintBuffer(RPCRequest request, string line) {
            if (request.IsProvided("immediatePrint") && request.GetBool("immediatePrint")) {
                // immediate anyway
                return false;
            }
            BaseFiscalModuleWrapper fiscalModule = GetFiscalModule(true);
            PreferenceStorage deviceStorage = fiscalModule.Preferences;
            // The device preference "usePrintBuffer" wins. The global preference is its default,
            // and false applies when neither is set.
            if (deviceStorage.GetBool("usePrintBuffer", fiscalModule.FiscalCore.GlobalPreferences.GetBool("usePrintBuffer", false))) {
                lock (printLock) {
                    printBuffer.Add(line);
                    // The cap keeps the newest 100 lines. Adding a 101st line drops the oldest, so
                    // the count is back to 100.
                    if (printBuffer.Count > 100) {
                        printBuffer.RemoveAt(0);
                    }
                }
                return true;
            }
            return false;
        }

        private void ClearPrintBuffer() {
            lock (printLock) {
                printBuffer.Clear();
            }
        }

        [RPCMethod(
            MethodName = "printLine"
        )]
        public void PrintLine(RPCRequest request) {
            // Alignment defaults to 0 when the key is absent.
            int align = request.IsProvided("align") ? request.GetInt("align") : 0;
            string line = request.GetString("line");
            try {
                // A buffered line is not printed now. It reaches the printer only through
                // GetAdditionalData when the next receipt closes.
                if (AddPrintBuffer(request, line)) {
                    return;
                }
                GetFiscalModule(true).Printer.PrintStringAligned(align, line);
            } catch (FiscalCoreException e) {
                throw new RPCException(e);
            }
        }

        [RPCMethod(
            MethodName = "printLineAligned"
        )]
        public void PrintLineAligned(RPCRequest request) {
            string left = request.GetString("left");
            string right = request.GetString("right");
            // The pair is buffered as one tab-joined string. The buffer check runs outside the
            // try, so errors from it are not wrapped.
            if (AddPrintBuffer(request, left + "\t" + right)) {
                return;
            }
            try {
                GetFiscalModule(true).Printer.PrintLineAligned(left, right);
            } catch (FiscalCoreException e) {
                throw new RPCException(e);
            }
        }

        [RPCMethod(
            MethodName = "printRaster"
        )]
        public void PrintRaster(RPCRequest request) {
            try {
                string raster = request.GetString("raster");
                // The raster is buffered still base64-encoded, with its marker prefix. Decoding
                // happens only on the direct print path.
                if (AddPrintBuffer(request, "##IMG##" + raster)) {
                    return;
                }
                byte[] bytes = Helper.base64ToBytes(raster);
                GetFiscalModule(true).Printer.PrintRaster(bytes);
            } catch (FiscalCoreException e) {
                throw new RPCException(e);
            }
        }

        [RPCMethod(
            MethodName = "closeRec"
        )]
        public void CloseRec(RPCRequest request) {
            try {
                string logo = request.IsProvided("logo") ? request.GetString("logo") : null;
                // The same PrintOptions object is passed to CloseBill, to the response data and to
                // the bitmap outputs, so all three see the same output selection.
                PrintOptions receiptOptions = new(request);
                // Drains the print buffer before ProcessBill runs. The drained lines travel to
                // CloseBill in additionalData and are not put back if the close throws.
                JObject additionalData = GetAdditionalData(request);
                BaseFiscalModuleWrapper fiscalModule = GetFiscalModule(true);
                fiscalModule.ProcessBill(delegate (Bill b) {
                    ApplyAdditionalRequestData(b, request);
                    // CloseBill calls the delegate with the QR text, the tin and the fiscal
                    // record. The delegate fills the response and returns bitmaps, or null when
                    // there are none.
                    string[] bitmaps = GetFiscalModule(true).CloseBill(b, delegate (string qr, string tin, FnRecord record) {
                        // Clears again inside the callback, which discards any lines buffered
                        // after GetAdditionalData drained the buffer.
                        ClearPrintBuffer();
                        PutReceiptData(request, b, record, qr, tin, fiscalModule, receiptOptions);
                        // The offline notice and printout fire only when the queue size is exactly
                        // 1. With 2 or more queued documents they are not repeated for each later
                        // receipt.
                        if (fiscalModule.GetQueueSize() == 1) {
                            TrayHandler.RequestUserMessage("ККМ перешла в оффлайн-режим.");
                            DocumentTemplates.PrintOfflineMessage(fiscalModule);
                        }
                    }, logo, additionalData, receiptOptions);
                    // When CloseBill returns null, the response gets neither a bitmaps key nor a
                    // pdf key.
                    if (bitmaps != null) {
                        PutReceiptBitmaps(fiscalModule, request, bitmaps, receiptOptions);
                    }
                });
            } catch (FiscalCoreException e) {
                throw new RPCException(e);
            }
        }

        private void ApplyAdditionalRequestData(Bill bill, RPCRequest request) {
        }

        private void PutReceiptBitmaps(BaseFiscalModuleWrapper fiscalModule, RPCRequest request, string[] bitmaps, PrintOptions printOptions) {
            // Bitmaps and PDF are independent outputs, and a request may ask for both, either or
            // neither.
            if (printOptions.ReceiptOutputs.Any(r => r.Type == ReceiptOutputTypeEnum.Bitmaps)) {
                request.Put("bitmaps", bitmaps);
            }
            if (printOptions.ReceiptOutputs.Any(r => r.Type == ReceiptOutputTypeEnum.Pdf)) {
                try {
                    // If PDF rendering fails the error is logged and "pdf" is set to an empty
                    // string, so the RPC still succeeds with the fiscal data already in the
                    // response.
                    request.Put("pdf", Helper.bytesToBase64(pdfRenderer.Render(bitmaps)));
                } catch (Exception e) {
                    fiscalModule.Logger.Log(e);
                    request.Put("pdf", "");
                }
            }
        }

        private void PutReceiptData(RPCRequest request, Bill bill, FnRecord record, string qr, string tin, BaseFiscalModuleWrapper fiscalModule, PrintOptions printOptions) {
            // The document number and fiscal module number are kept in locals so the HTML error
            // message below can quote them.
            object fd = record.GetTLV(FnTag.doc_number).Value;
            object fm = record.GetTLV(FnTag.serialNumber).Value;
            request.Put("qrCode", qr);
            request.Put("tin", tin);
            request.Put("registrationNumber", record.GetTLV(FnTag.regnumber).Value);
            request.Put("fmNumber", fm);
            request.Put("shiftNumber", record.GetTLV(FnTag.shiftNumber).Value);
            request.Put("fdNumber", fd);
            request.Put("dateTime", record.GetTLV(FnTag.time).Value);
            TLVField fiscalSignTLV = record.GetTLV(FnTag.fiscalSign);
            // The fiscal sign TLV may be absent, and in that case "fdSign" is left out of the
            // response.
            if (fiscalSignTLV != null) {
                request.Put("fdSign", Helper.GetFPDString(fiscalSignTLV.ToBytes()));
            }
            // "transactions" appears only when the bill has at least one payment transaction.
            if (bill.PaymentTransactions != null && bill.PaymentTransactions.Count > 0) {
                request.Put("transactions", new JArray(bill.PaymentTransactions.Select(t => t.ToExternalJSON())));
            }
            if (printOptions.ReceiptOutputs.Any(r => r.Type == ReceiptOutputTypeEnum.Html)) {
                try {
                    // The HTML is rendered from the bill's print document, not from the bitmaps.
                    request.Put("html", htmlRenderer.Render(bill.PrintDocumentDTO));
                } catch (Exception e) {
                    fiscalModule.Logger.Log(e);
                    // On failure the "html" value becomes a readable error naming the document and
                    // fiscal module numbers rather than failing the whole close.
                    request.Put("html", $"Ошибка при создании HTML чека для ФД {fd}, ФМ {fm}, обратитесь в поддержку");
                }
            }
        }

        [RPCMethod(
            MethodName = "openAndCloseRec"
        )]
        public void OpenAndCloseRec(RPCRequest request) {
            try {
                BaseFiscalModuleWrapper fiscalModule = GetFiscalModule(true);
                int recType = request.GetInt("recType");
                byte? taxSystem = request.IsProvided("taxSystem") ? (byte?) request.GetInt("taxSystem") : null;
                // These bill-level rates use the same rule as printRecItem: number before rate,
                // null when neither is given. They are resolved before the bill is opened.
                TaxRate vatRate = null;
                TaxRate stRate = null;
                try {
                    if (request.IsProvided("vatNum")) {
                        vatRate = fiscalModule.GetTaxRate(TaxType.VAT, (byte) request.GetInt("vatNum"));
                    } else if (request.IsProvided("vatRate")) {
                        vatRate = fiscalModule.GetTaxRate(TaxType.VAT, request.GetDecimal("vatRate"));
                    }
                    if (request.IsProvided("stNum")) {
                        stRate = fiscalModule.GetTaxRate(TaxType.ST, (byte) request.GetInt("stNum"));
                    } else if (request.IsProvided("stRate")) {
                        stRate = fiscalModule.GetTaxRate(TaxType.ST, request.GetDecimal("stRate"));
                    }
                } catch (Exception e) {
                    if (fiscalModule is IExternalFiscalModuleWrapper) {
                        Console.WriteLine(e);
                    } else {
                        throw;
                    }
                }
                // goods and payItems are required arrays, while discounts is optional and stays
                // null when absent.
                BaseDataStructure[] goods = request.GetArray("goods");
                BaseDataStructure[] discounts = request.IsProvided("discounts") ? request.GetArray("discounts") : null;
                BaseDataStructure[] payItems = request.GetArray("payItems");
                string logo = request.IsProvided("logo") ? request.GetString("logo") : null;
                PrintOptions receiptOptions = new(request);
                string cashierName = request.IsProvided("cashierName") ? request.GetString("cashierName") : "Кассир";
                // As in closeRec, the print buffer is drained here, before the bill is built.
                JObject additionalData = GetAdditionalData(request);
                // The delegate builds the whole receipt in one pass: bill tax mode, goods,
                // discounts, payments, source data and then the close. An exception thrown partway
                // through leaves the close unreached.
                GetFiscalModule(true).VoidAndOpenBill(cashierName, recType, taxSystem, receiptOptions, delegate (Bill b) {
                    // The bill-level tax mode is set first. Each good then resolves its own rates,
                    // which are null when the good gives none, and the bill-level rates are not
                    // copied onto items.
                    b.SetItemTaxMode(vatRate, stRate);
                    foreach (BaseDataStructure good in goods) {
                        string count = good.GetString("count");
                        string price = good.GetString("price");
                        string itemName = good.GetString("itemName");
                        string article = good.IsProvided("article") ? good.GetString("article") : string.Empty;
                        byte payType = (byte) (good.IsProvided("payType") ? good.GetInt("payType") : 0);
                        string total = good.IsProvided("total") ? good.GetString("total") : null;
                        string mark = good.IsProvided("mark") ? good.GetString("mark") : null;
                        string unit = good.IsProvided("unit") ? good.GetString("unit") : null;
                        string section = good.IsProvided("section") ? good.GetString("section") : string.Empty;
                        string barcode = good.IsProvided("barcode") ? good.GetString("barcode") : string.Empty;
                        string ntin = good.IsProvided("ntin") ? good.GetString("ntin") : string.Empty;
                        TaxRate itemVatRate = null;
                        TaxRate itemStRate = null;
                        try {
                            if (good.IsProvided("vatNum")) {
                                itemVatRate = b.FiscalModule.GetTaxRate(TaxType.VAT, (byte) good.GetInt("vatNum"));
                            } else if (good.IsProvided("vatRate")) {
                                itemVatRate = b.FiscalModule.GetTaxRate(TaxType.VAT, good.GetDecimal("vatRate"));
                            }
                            if (good.IsProvided("stNum")) {
                                itemStRate = b.FiscalModule.GetTaxRate(TaxType.ST, (byte) good.GetInt("stNum"));
                            } else if (good.IsProvided("stRate")) {
                                itemStRate = b.FiscalModule.GetTaxRate(TaxType.ST, good.GetDecimal("stRate"));
                            }
                        } catch (Exception e) {
                            if (fiscalModule is IExternalFiscalModuleWrapper) {
                                Console.WriteLine(e);
                            } else {
                                throw;
                            }
                        }
                        byte? calcType = good.IsProvided("calcType") ? (byte?) good.GetInt("calcType") : null;
                        // Items are added in the array order of goods.
                        b.AddItem(article, itemName, price, count, total, itemVatRate, itemStRate, calcType, payType, mark, unit, section, barcode);
                    }
                    if (discounts != null) {
                        foreach (BaseDataStructure discount in discounts) {
                            // Each discount has an optional title (null when absent) and a
                            // required amount, added in array order.
                            b.AddDiscount(discount.IsProvided("title") ? discount.GetString("title") : null, discount.GetString("amount"));
                        }
                    }
                    foreach (BaseDataStructure payItem in payItems) {
                        int payType = payItem.GetInt("payType");
                        string total = payItem.GetString("total");
                        string title = payItem.IsProvided("title") ? payItem.GetString("title") : string.Empty;
                        int? section = payItem.IsProvided("section") ? (int?) payItem.GetInt("section") : null;
                        bool paid = payItem.IsProvided("paid") && payItem.GetBool("paid");
                        // Payment entries use the same defaults as printRecItemPay: an empty
                        // title, a null section and paid set to false.
                        b.AddPayItem(payType, title, total, section, paid);
                    }
                    ApplyAdditionalRequestData(b, request);
                    // Only sourceFDNumber is checked. Once it is present, sourceFMNumber is read
                    // as well.
                    if (request.IsProvided("sourceFDNumber")) {
                        b.SetOriginalData(request.GetUInt("sourceFDNumber"), request.GetString("sourceFMNumber"));
                    }
                    // Unlike closeRec, this callback only fills the response and shows no offline
                    // notice.
                    string[] bitmaps = GetFiscalModule(true).CloseBill(b, delegate (string qr, string tin, FnRecord record) {
                        ClearPrintBuffer();
                        PutReceiptData(request, b, record, qr, tin, fiscalModule, receiptOptions);
                    }, logo, additionalData, receiptOptions);
                    if (bitmaps != null) {
                        PutReceiptBitmaps(fiscalModule, request, bitmaps, receiptOptions);
                    }
                });
            } catch (FiscalCoreException e) {
                throw new RPCException(e);
            }
        }

        /// <summary>
        /// Starts from the caller's additionalData object, or an empty one. Each of headerText,
        /// middleText, bottomText and template that is given overwrites a key of the same name.
        /// </summary>
        private JObject GetAdditionalData(RPCRequest request) {
            JObject additionalData = request.IsProvided("additionalData") ? request.GetJObject("additionalData") : new JObject();
            if (request.IsProvided("headerText")) {
                additionalData["headerText"] = request.GetString("headerText");
            }
            if (request.IsProvided("middleText")) {
                additionalData["middleText"] = request.GetString("middleText");
            }
            if (request.IsProvided("bottomText")) {
                additionalData["bottomText"] = request.GetString("bottomText");
            }
            if (request.IsProvided("template")) {
                additionalData["template"] = request.GetString("template");
            }
            lock (printLock) {
                // Joins and clears the buffer under one lock, so no line is lost or sent twice.
                // For example, the entries "A" and "B\tC" become "A\nB\tC". A caller-supplied
                // "printBuffer" key is overwritten only when the buffer is not empty.
                if (printBuffer.Count > 0) {
                    additionalData["printBuffer"] = string.Join('\n', printBuffer);
                    printBuffer.Clear();
                }
            }
            return additionalData;
        }

        [RPCMethod(
            MethodName = "registerDeposit"
        )]
        public void RegisterDeposit(RPCRequest request) {
            // The amount is parsed into a money BigInteger before the try, so a parse error here
            // is not converted to an RPCException.
            BigInteger amount = Helper.createMoney(request.GetString("amount"));
            string cashierName = request.IsProvided("cashierName") ? request.GetString("cashierName") : "Кассир";
            try {
                GetFiscalModule(true).RegisterDeposit(cashierName, amount);
            } catch (FiscalCoreException e) {
                throw new RPCException(e);
            }
        }

        [RPCMethod(
            MethodName = "registerWithdrawal"
        )]
        public void RegisterWithdrawal(RPCRequest request) {
            string cashierName = request.IsProvided("cashierName") ? request.GetString("cashierName") : "Кассир";
            // The parse happens outside the try, the same as in RegisterDeposit.
            BigInteger amount = Helper.createMoney(request.GetString("amount"));
            // A missing withdrawPos is passed as null, which RegisterWithdrawal receives as
            // distinct from false.
            bool? withdrawPos = request.IsProvided("withdrawPos") ? (bool?) request.GetBool("withdrawPos") : null;
            try {
                GetFiscalModule(true).RegisterWithdrawal(cashierName, amount, withdrawPos);
            } catch (FiscalCoreException e) {
                throw new RPCException(e);
            }
        }

        [RPCMethod(
            MethodName = "abortPosAction"
        )]
        public void AbortPosAction(RPCRequest request) {
            try {
                GetFiscalModule(true).PaymentManager.AbortPosAction();
            } catch (FiscalCoreException e) {
                throw new RPCException(e);
            }
        }

        /// <summary>
        /// The response of this method is excluded from logging.
        /// </summary>
        [RPCMethod(
            MethodName = "getPaymentConfig",
            DoNotLogResponse = true
        )]
        public void GetPaymentConfig(RPCRequest request) {
            try {
                // The config array holds one object per active payment service, in the order
                // GetActiveServices returns them.
                BasePaymentService[] services = GetFiscalModule(true).PaymentManager.GetActiveServices();
                JArray config = new JArray();
                foreach (BasePaymentService service in services) {
                    JObject serviceJson = new JObject {
                        ["id"] = service.Id,
                        ["title"] = service.Title,
                        ["icon"] = service.Icon,
                        ["isDefault"] = service.IsDefault,
                        ["paymentNames"] = new JArray(service.FilteredPaymentNames)
                    };
                    // timeout is set after the initializer and holds the service's payment timeout
                    // in seconds.
                    serviceJson["timeout"] = service.PaymentTimeoutInSeconds;
                    config.Add(serviceJson);
                }
                request.Put("config", config);
            } catch (FiscalCoreException e) {
                throw new RPCException(e);
            }
        }
    }
}
