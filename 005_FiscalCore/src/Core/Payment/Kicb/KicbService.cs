/*
 * Drives a card terminal through a single JSON POST endpoint, where the "cmnd" field selects SALE,
 * STATUS, REVERSAL, REFUND, BREAK or SHIFT_CLOSE. Every request goes through ExecuteRequest, which
 * logs the traffic, rejects result codes and records errorMessage. A payment posts SALE and then
 * polls STATUS with the returned id until a reply arrives. It checks the charged amount and stores
 * the rrn as the transaction id. On any failure it reverses the charge through
 * CancelLastPaymentInternal, using the invoice kept by SetLastInvoice. Refunds try REVERSAL
 * against the stored rrn and fall back to REFUND.
 */
using Commons.Payments;
using Commons.Utils;
using FiscalCore.Core.Bills;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Numerics;
using System.Text;
using System.Threading.Tasks;
using static Commons.Utils.Helper;

namespace FiscalCore.Core.Payment.Kicb
{
    public class KicbService : BasePaymentService
    {
        private readonly Uri serviceAddress;
        private readonly bool printSlips;
        /// <summary>
        /// Maps response keys to the labels BuildReceipt prints; keys missing from a response are
        /// skipped, and labels are printed exactly as written here.
        /// </summary>
        private readonly IDictionary<string, string> receiptFields = new Dictionary<string, string>()
        {
            ["rrn"] = "RRN",
            ["terminalId"] = "ID терминала",
            ["aid"] = "AID",
            ["pan"] = "##SMALLER##PAN",
        };

        public KicbService(BaseFiscalModuleWrapper fiscalModule, JObject serviceConfig, JObject specificConfig)
            : base(fiscalModule, serviceConfig, specificConfig, true)
        {
            // Without specific config, serviceAddress stays null and printSlips stays false.
            if (specificConfig == null) return;
            serviceAddress = new Uri(getString(specificConfig, "serviceAddress"));
            printSlips = getBool(specificConfig, "printSlips");
        }

        protected override string DefaultTitle => "KICB";

        /// <summary>
        /// Posts data as JSON and returns the parsed reply when its rc is 0 or -11; any other rc
        /// throws with the reply's rcText. With throwError false, failures that are not a
        /// FiscalCoreException return null instead of throwing, and the STATUS polling loop relies
        /// on that to retry.
        /// </summary>
        private JObject ExecuteRequest(JObject data, bool throwError = true)
        {
            try
            {
                Log($"{serviceAddress}: {ToLog(data)}");

                using (var request = new HttpRequestMessage(HttpMethod.Post, serviceAddress))
                {
                    request.Content = new StringContent(data.ToString(), Encoding.UTF8, "application/json");
                    // The synchronous Send and .Result block the calling thread until the terminal
                    // replies or the client times out.
                    using (var response = httpClient.Send(request))
                    {
                        var r = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                        Log(ToLog(r));
                        var resultCode = parseInt(getString(r, "rc"));
                        if (resultCode != 0 && resultCode != -11) throw new FiscalCoreException(FiscalErrorEnum.OTHER, getString(r, "rcText"));
                        return r;
                    }
                }
            }
            catch (Exception ex)
            {
                ex = Helper.WalkError(ex);
                Log(ex);
                // errorMessage keeps the latest failure text for the base class; a cancelled task,
                // as an HttpClient timeout produces, gets a fixed not-responding message instead
                // of the exception text.
                errorMessage = ex is TaskCanceledException ? "Платёжный сервис не отвечает" : ex.Message;
                // A FiscalCoreException is rethrown even with throwError false, so only other
                // failures turn into null; the rethrown message is prefixed with the title.
                if (throwError || ex is FiscalCoreException)
                    throw new FiscalCoreException(FiscalErrorEnum.OTHER, "Ответ " + Title + ": " + errorMessage);
                return null;
            }
        }

        string ToLog(JObject data) => data.ToString(Formatting.None);

        /// <summary>
        /// Decimal keeps its scale, so 1234.50m is sent as "1234.50" with a dot whatever the
        /// machine culture.
        /// </summary>
        string GetAmount(decimal amount) => amount.ToString(CultureInfo.InvariantCulture).Replace(",", ".");

        /// <summary>
        /// Writes one line (label, colon, tab, value) for each receipt field present in the
        /// response; a reply holding only rrn 123 gives "RRN:" tab "123". The trailing newline is
        /// trimmed, and null is returned when no field is present.
        /// </summary>
        private string BuildReceipt(JObject response)
        {
            var sb = new StringBuilder();
            foreach (var f in receiptFields)
            {
                if (response.ContainsKey(f.Key))
                    sb.Append($"{f.Value}:\t{getString(response, f.Key)}\n");
            }
            return sb.Length > 0 ? sb.ToString().Trim('\n') : null;
        }

        protected override bool ExecutePaymentInternal(Invoice invoice)
        {
            decimal amount = invoice.Amount;
            var data = new JObject()
            {
                ["cmnd"] = "SALE",
                ["amount"] = GetAmount(amount),
                ["slip"] = printSlips ? "on" : "off"
            };

            JObject response;
            // A failed first SALE request is sent once more with the same data; if that also
            // fails, the exception leaves the method before any transaction or last invoice is
            // recorded.
            try
            {
                response = ExecuteRequest(data, true);
            }
            catch (Exception)
            {
                response = ExecuteRequest(data, true);
            }

            string id = getString(response, "id");

            try
            {
                // Polls STATUS for the sale id. A null reply (a transport failure) repeats the
                // poll after CheckAbort, while a rejected rc throws into the catch below and
                // triggers a reversal. Disposal ends the loop.
                while (!isDisposed)
                {
                    data = new JObject() { ["cmnd"] = "STATUS", ["id"] = id };
                    response = ExecuteRequest(data, false);
                    if (response != null) break;
                    CheckAbort();
                }
                decimal receiptAmount = parseDecimal(getString(response, "amount"));
                // Decimal equality ignores scale, so 100 and 100.00 match. Example: for an invoice
                // of 100.00 and a terminal amount of 90, a 90 transaction is recorded, the method
                // throws, and the catch reverses that 90.
                if (amount != receiptAmount)
                {
                    // The charge is recorded, so the reversal below cancels what the terminal took.
                    invoice.AddTransaction(getString(response, "rrn"), Type, Id, fiscalModule.FiscalCore.NowUnsafe, receiptAmount);
                    throw new FiscalCoreException(FiscalErrorEnum.OTHER, $"Ответ {Title}: сумма платежа не совпадает {amount}/{receiptAmount}");
                }

                // The rrn becomes the transaction id that later reversals and refunds send back to
                // the terminal.
                invoice.AddTransaction(getString(response, "rrn"), Type, Id, fiscalModule.FiscalCore.NowUnsafe,
                    BuildReceipt(response));
                SetLastInvoice(invoice);
                return true;
            }
            catch (Exception)
            {
                // Making this invoice the last one lets CancelLastPayment reverse any transaction
                // already added before the original exception is rethrown.
                SetLastInvoice(invoice);
                CancelLastPayment();
                throw;
            }
        }

        protected override bool FinishPaymentInternal(ulong docId, List<PayItem> payItems)
        {
            return FinishPaymentInternalWithDb(docId, payItems);
        }

        /// <summary>
        /// Reverses the first transaction of the last invoice by its rrn and AmountPaid, without a
        /// slip. Terminal errors are only logged, the last invoice is cleared either way, and false
        /// means there was nothing to cancel.
        /// </summary>
        protected override bool CancelLastPaymentInternal()
        {
            var invoice = GetLastInvoice();
            if (invoice != null)
            {
                try
                {
                    ExecuteRequest(new JObject()
                    {
                        ["cmnd"] = "REVERSAL",
                        ["amount"] = GetAmount(invoice.Transactions[0].AmountPaid),
                        ["rrn"] = invoice.Transactions[0].Id,
                        ["mode"] = "sync",
                        ["slip"] = "off"
                    });
                } catch (Exception ex) { Log(ex); }
                SetLastInvoice(null);
                return true;
            }
            return false;
        }

        protected override bool ExecuteRefundInternal(string sourceFmNumber, ulong sourceFdNumber,
            List<BillItem> billItems, List<PayItem> payItems)
        {
            // Only documents of this fiscal module can be refunded, because the source transaction
            // is looked up in Db by document number.
            if (!sourceFmNumber.Equals(fiscalModule.FiscalMemoryNumber))
                throw new FiscalCoreException(FiscalErrorEnum.OTHER, "Ответ " + Title + ": неизвестный ФН " + sourceFmNumber);

            var sourceTransaction = Db.GetTransaction(sourceFdNumber);
            if (sourceTransaction == null)
                throw new FiscalCoreException(FiscalErrorEnum.OTHER, $"Ответ {Title}: не найдена транзакция для ФД {sourceFdNumber}");

            string receipt;
            // Refunds the pay items' total, as the other terminal services do.
            RefundInternal(payItems.Sum(t => (long)t.Total), sourceTransaction.Id, out receipt);
            // The receipt text is attached for printing along with the pay items; it is null when
            // the reply carried no receipt fields.
            AddPrintReceiptData(payItems, receipt);

            return true;
        }

        protected override bool ExecuteRefundInternal(PaymentTransaction transaction, decimal amount)
        {
            string receipt;
            // createMoney turns the decimal into the BigInteger that RefundInternal converts back
            // with toMoneyDecimal for the request.
            RefundInternal(createMoney(amount), transaction.Id, out receipt);
            transaction.Receipt = receipt;
            return true;
        }

        /// <summary>
        /// Tries a REVERSAL of the original rrn first; if that throws for any reason, it sends a
        /// REFUND with the same amount and rrn, and a failing REFUND propagates. The receipt comes
        /// from whichever reply succeeded.
        /// </summary>
        private void RefundInternal(BigInteger amount, string transactionId, out string receipt)
        {
            JObject response;
            try
            {
                response = ExecuteRequest(new JObject()
                {
                    ["cmnd"] = "REVERSAL",
                    ["amount"] = GetAmount(toMoneyDecimal(amount)),
                    ["rrn"] = transactionId,
                    ["mode"] = "sync",
                    ["slip"] = printSlips ? "on" : "off"
                });
            }
            catch (Exception)
            {
                response = ExecuteRequest(new JObject()
                {
                    ["cmnd"] = "REFUND",
                    ["amount"] = GetAmount(toMoneyDecimal(amount)),
                    ["rrn"] = transactionId,
                    ["mode"] = "sync",
                    ["slip"] = printSlips ? "on" : "off"
                });
            }
            receipt = BuildReceipt(response);
        }

        public override bool CanAbort() => true;

        protected override void AbortInternal()
        {
            // BREAK goes through ExecuteRequest with throwError on, so an unreachable terminal or
            // a rejected rc reaches the abort caller as an exception.
            ExecuteRequest(new JObject()
            {
                ["cmnd"] = "BREAK"
            });
        }

        protected override string CloseShiftInternal()
        {
            // SHIFT_CLOSE always asks for a slip whatever printSlips says, and returning null
            // gives the caller no shift-close text.
            ExecuteRequest(new JObject()
            {
                ["cmnd"] = "SHIFT_CLOSE",
                ["slip"] = "on"
            });
            return null;
        }
    }
}
