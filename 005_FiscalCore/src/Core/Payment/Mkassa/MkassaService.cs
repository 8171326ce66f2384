/*
 * Connects the fiscal core to a remote payment service over HTTP: card payments, reversals,
 * cash-out and the end-of-shift report, each as a JSON request built from fiscal module data. A
 * payment is created and then polled until the service reports a final status. The receipt text is
 * reformatted and the result is kept as the last transaction. A later FinishPaymentInternal stores
 * that transaction in the local database under the fiscal document number, or
 * CancelLastPaymentInternal reverses it. Refunds look up the stored transaction and send a
 * reversal. MkassaTransaction carries the transaction data between these steps and to and from its
 * JSON form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Commons.Utils;
using Commons.Utils.Graphics;
using FiscalCore.Core.DTO;
using FiscalCore.Core.Bills;
using Newtonsoft.Json.Linq;
using Commons.Payments;

namespace FiscalCore.Core.Payment.Mkassa
{
    /// <summary>
    /// Payment service whose calls run in a set order: ExecutePaymentInternal, then
    /// FinishPaymentInternal or CancelLastPaymentInternal, with lastTransaction shared between
    /// them.
    /// </summary>
    public class MkassaService : BasePaymentService
    {
        /// <summary>
        /// Base64 text of the embedded bank image, built once by the static constructor and
        /// returned by DefaultIcon.
        /// </summary>
        private static readonly string defaultIcon;

        static MkassaService()
        {
            using (var bitmap = Helper.getResourceImage(System.Reflection.Assembly.GetExecutingAssembly(), "Resources.Images.mbank.png"))
            {
                defaultIcon = Helper.bitmapToBase64(bitmap, true);
            }
        }

        private readonly MkassaDbHandler dbHandler;
        private readonly Uri serviceAddress;
        private readonly bool usePayouts;
        private readonly string branch;
        private readonly long branchNumber;
        private readonly long cashboxNumber;
        /// <summary>
        /// Receipt labels, compared after trimming and lowercasing, whose rows ParseResult drops
        /// from the printed receipt text.
        /// </summary>
        private readonly HashSet<string> receiptIgnoreFields = new HashSet<string>
        {
            "ответ хоста", "описание хоста", "дата и время", "sn", "сумма", "статус платежа"
        };
        /// <summary>
        /// Maps cash-out response keys to printed labels; WithdrawCash looks up each key in the
        /// nested receipt object first and then in the top-level response.
        /// </summary>
        private readonly IDictionary<string, string> withdrawalFields = new Dictionary<string, string>
        {
            {"commission", "Комиссия"},
            {"total_amount", "Итоговая сумма"},

            {"organization_id", "ID организации"},
            {"terminal_id", "ID терминала"},
            {"serial_number", "Серийный номер"},

            {"mbank_id", "##SMALLER##Транзакция"},
            {"acquiring_id", "##SMALLER##Транзакция"},

            {"card_number", "Карта"},
            {"j_number", "ID терминала"},
            {"rrn", "RRN"},
            {"aid", "AID"},
            {"app", "APP"},
            {"tvr", "TVR"},
            {"kvr", "KVR"},
        };

        /// <summary>
        /// With a null specificConfig the constructor returns early, which leaves serviceAddress,
        /// dbHandler and the other settings unset.
        /// </summary>
        public MkassaService(BaseFiscalModuleWrapper fiscalModule, JObject serviceConfig, JObject specificConfig) : base(fiscalModule, serviceConfig, specificConfig, true)
        {
            if (specificConfig == null)
            {
                return;
            }

            this.serviceAddress = new Uri(specificConfig.getString("url"));
            this.usePayouts = specificConfig.ContainsKey("usePayouts") && specificConfig.getBool("usePayouts");
            if(specificConfig.ContainsKey("branch"))
            {
                branch = specificConfig.getString("branch");
            }
            if(specificConfig.ContainsKey("branchNumber"))
            {
                // A branchNumber that fails to parse leaves the field at 0, and 0 means the number
                // is never sent.
                long.TryParse(specificConfig.getString("branchNumber"), out branchNumber);
            }
            // Falls back to the numeric branch for printing; for example branchNumber "42" with no
            // branch gives branch "42".
            if(string.IsNullOrEmpty(branch) && branchNumber != 0)
            {
                branch = branchNumber.ToString();
            }
            if(specificConfig.ContainsKey("cashboxNumber"))
            {
                cashboxNumber = specificConfig.getLong("cashboxNumber");
            }

            // Every request made by this service shares this timeout; when it expires,
            // ExecuteRequest reports the service as not responding.
            httpClient.Timeout = TimeSpan.FromSeconds(paymentTimeoutInSeconds);
            dbHandler = new MkassaDbHandler(fiscalModule);
        }

        protected override string DefaultTitle { get => "МБанк"; }

        protected override string DefaultIcon { get => defaultIcon; }

        /// <summary>
        /// Sends one command relative to serviceAddress and returns the parsed JSON body. Any
        /// failure (transport, timeout, invalid JSON or an error code in the body) is logged and
        /// stored in errorMessage. It is then rethrown as a FiscalCoreException with FR_FAIL, so
        /// callers see a single error type.
        /// </summary>
        private JObject ExecuteRequest(string command, JObject request)
        {
            try
            {
                Uri uri = new Uri(serviceAddress, command);
                if (request != null)
                {
                    Log($"{uri}: {request.ToString(Newtonsoft.Json.Formatting.None)}");
                }
                else
                {
                    Log($"{uri}");
                }
                // A null request means GET, used by status polling; any other request, even an
                // empty object, is sent as a JSON POST.
                using (HttpRequestMessage httpRequest = new HttpRequestMessage(request == null ? HttpMethod.Get : HttpMethod.Post, uri))
                {
                    if (request != null)
                    {
                        httpRequest.Content = new StringContent(request.ToString(), Encoding.UTF8, "application/json");
                    }
                    using (HttpResponseMessage httpResponseMessage = httpClient.Send(httpRequest))
                    {
                        // The body is parsed whatever the HTTP status, so errors are detected from
                        // the body's own "code" field instead.
                        JObject result = JObject.Parse(httpResponseMessage.Content.ReadAsStringAsync().Result);
                        if (request != null)
                        {
                            // Only POST responses are logged, which keeps repeated status polls
                            // out of the log.
                            Log(ToLog(result));
                        }
                        // A body without "code" counts as success; a code such as 400 throws with
                        // the body's "message" as the error text.
                        if (result.ContainsKey("code") && result.getInt("code") != 200)
                        {
                            throw new Exception(result.getString("message"));
                        }
                        return result;
                    }
                }
            }
            catch (Exception exception)
            {
                exception = exception.WalkError();
                Log(exception);
                // A TaskCanceledException here comes from the HttpClient timeout and is shown as
                // the service not responding.
                errorMessage = exception is TaskCanceledException ? "Платёжный сервис не отвечает" : exception.Message;
                throw new FiscalCoreException(FiscalErrorEnum.FR_FAIL, $"Ответ {Title}: {errorMessage}");
            }
        }

        private string ToLog(JObject data)
        {
            return data.ToString(Newtonsoft.Json.Formatting.None);
        }

        private void SetLastTransaction(MkassaTransaction transaction)
        {
            this.lastTransaction = transaction;
        }
        private MkassaTransaction GetLastTransaction()
        {
            return this.lastTransaction;
        }

        /// <summary>
        /// Holds the transaction of the last successful payment until FinishPaymentInternal saves
        /// it or CancelLastPaymentInternal reverses it.
        /// </summary>
        private MkassaTransaction lastTransaction;

        /// <summary>
        /// Pays the invoice and waits for the final outcome. Returns true on success and throws
        /// FR_FAIL on cancellation, an unknown status or shutdown.
        /// </summary>
        protected override bool ExecutePaymentInternal(Invoice invoice)
        {
            string requestId = invoice.CacheId;
            string requestTransactionId = GetCachedTransactionId(requestId);

            JObject transactionResponse = null;
            // If a transaction id is already cached for this invoice and that transaction
            // succeeded, it is reused, so a repeated call does not charge twice.
            if (!string.IsNullOrEmpty(requestTransactionId) && GetTransactionStatus(requestTransactionId, out transactionResponse) == PaymentOperationStatus.Success)
            {
                MkassaTransaction transaction = ParseResult(transactionResponse, invoice.AmountInt, out string receiptDataReturn);
                invoice.AddTransaction(transaction.TransactionNumber, Type, Id, transaction.TransactionDate, receiptDataReturn).TransactionData = transaction.ToJson();
                SetLastTransaction(transaction);
                return true;
            }

            decimal amount = invoice.Amount;
            RegistrationData registrationData = fiscalModule.RegistrationData;
            JObject jObject = new JObject
            {
                { "fiscal_module", fiscalModule.FiscalMemoryNumber },
                { "kkm_reg_number", registrationData.RegistrationNumber },
                { "amount", amount },
            };
            // Branch and cashbox numbers are optional fields and are sent only when set to a
            // non-zero value.
            if(branchNumber != 0)
            {
                jObject["branch_number"] = branchNumber;
            }
            if(cashboxNumber != 0)
            {
                jObject["cashbox_number"] = cashboxNumber;
            }
            transactionResponse = ExecuteRequest("create-payment", jObject);
            string transactionId = transactionResponse.getString("id");
            PaymentOperationStatus status = PaymentOperationStatus.Wait;
            // Polls every 1.5 seconds while the status is Wait. Failed status checks also return
            // Wait, so the loop continues through network errors until disposal or an abort.
            while (!isDisposed && status == PaymentOperationStatus.Wait)
            {
                Thread.Sleep(1500);
                status = GetTransactionStatus(transactionId, out transactionResponse);
                CheckAbort();
            }
            switch (status)
            {
                case PaymentOperationStatus.Success:
                    {
                        MkassaTransaction transaction = ParseResult(transactionResponse, invoice.AmountInt, out string receiptDataReturn);
                        invoice.AddTransaction(transaction.TransactionNumber, Type, Id, transaction.TransactionDate, receiptDataReturn).TransactionData = transaction.ToJson();
                        SetLastTransaction(transaction);
                        return status == PaymentOperationStatus.Success;
                    }
            }
            // Reached for Cancel status or after disposal; the message field of the last status
            // response becomes the error text.
            throw new FiscalCoreException(FiscalErrorEnum.FR_FAIL, isDisposed ? "Платёжное ядро останавливается" : $"{Title}: {transactionResponse.getString("message")}");
        }

        /// <summary>
        /// Maps the remote status to a PaymentOperationStatus. INITED or LOADING gives Wait,
        /// SUCCESS gives Success, and any other value gives Cancel. The comparison ignores case.
        /// </summary>
        private PaymentOperationStatus GetTransactionStatus(string transactionId, out JObject response)
        {
            try
            {
                response = ExecuteRequest($"check_payment_status?id={transactionId}", null);
                switch (response.getString("status").ToUpper())
                {
                    case "INITED":
                    case "LOADING":
                        return PaymentOperationStatus.Wait;
                    case "SUCCESS":
                        return PaymentOperationStatus.Success;
                }
                return PaymentOperationStatus.Cancel;
            }
            catch { };
            // Any failure in the request or in reading the status gives Wait with a null response,
            // so callers treat it as still pending.
            response = null;
            return PaymentOperationStatus.Wait;
        }

        /// <summary>
        /// Rebuilds the printable receipt from receipt_in_string and creates the transaction
        /// record. The record uses the response's transaction_id, the fiscal core's current time
        /// and the given amount. Terminal and card ids are left empty.
        /// </summary>
        private MkassaTransaction ParseResult(JObject response, BigInteger amount, out string receiptData)
        {
            StringBuilder stringBuilder = new StringBuilder();
            String[] data = response.getString("receipt_in_string").Split('\n', StringSplitOptions.RemoveEmptyEntries);
            foreach (String row in data)
            {
                // Splits only at the first colon, so a value that contains colons stays whole; for
                // example "RRN: 12:34" becomes "RRN:\t12:34". A row without a colon is kept as
                // trimmed text.
                String[] items = row.Split(':', 2);
                if (receiptIgnoreFields.Contains(items[0].Trim().ToLowerInvariant()))
                {
                    continue;
                }
                if (items.Length > 1)
                {
                    stringBuilder.AppendLine($"{items[0].Trim()}:\t{items[1].Trim()}");
                }
                else
                {
                    stringBuilder.AppendLine(items[0].Trim());
                }
            }
            receiptData = stringBuilder.ToString();
            return new MkassaTransaction(String.Empty, response.getString("transaction_id"), string.Empty, fiscalModule.FiscalCore.NowUnsafe, amount);
        }

        /// <summary>
        /// Refunds against a fiscal document. The source fiscal memory must be this module's, and
        /// the document number is used to find the transaction saved by FinishPaymentInternal. The
        /// reversal amount is the sum of the pay items' TotalMoney. The reformatted receipt is
        /// attached to the pay items for printing.
        /// </summary>
        protected override bool ExecuteRefundInternal(string sourceFmNumber, ulong sourceFdNumber, List<BillItem> billItems, List<PayItem> payItems)
        {
            decimal amount = payItems.Sum(x => x.TotalMoney);
            if (!sourceFmNumber.Equals(fiscalModule.FiscalMemoryNumber))
            {
                throw new FiscalCoreException(FiscalErrorEnum.FR_FAIL, $"Ответ {Title}: неизвестный ФН {sourceFmNumber}");
            }
            // The document number is narrowed to uint for the lookup; no stored transaction means
            // FR_FAIL.
            MkassaTransaction transaction = this.dbHandler.GetTransaction((uint)sourceFdNumber);
            if (transaction == null)
            {
                throw new FiscalCoreException(FiscalErrorEnum.FR_FAIL, $"Ответ {Title}: не найдена транзакция для ФД {sourceFdNumber}");
            }

            JObject transactionResponse = ExecuteReversal(transaction, amount);
            ParseResult(transactionResponse, payItems.Sum(t => (long)t.Total), out string receiptData);
            AddPrintReceiptData(payItems, receiptData);
            return true;
        }

        /// <summary>
        /// Refund for a transaction that already exists: the MkassaTransaction is rebuilt from its
        /// stored JSON, then the reversal receipt is written back to the transaction.
        /// </summary>
        protected override bool ExecuteRefundInternal(PaymentTransaction transaction, decimal amount)
        {
            MkassaTransaction mkassaTransaction = MkassaTransaction.FromJson(transaction.TransactionData);
            JObject transactionResponse = ExecuteReversal(mkassaTransaction, amount);
            ParseResult(transactionResponse, Helper.createMoney(amount), out string receiptData);
            transaction.Receipt = receiptData;
            return true;
        }

        /// <summary>
        /// Sends a reversal for the given amount, unless one already cached under the same
        /// transaction and amount has succeeded; in that case its status response is returned.
        /// </summary>
        private JObject ExecuteReversal(MkassaTransaction transaction, decimal amount)
        {
            // Cache key per transaction and amount; for example transaction "T1" and amount 150
            // give "r-T1_150".
            string refundTransactionId = $"r-{transaction.TransactionNumber}_{amount}";
            string transactionId = GetCachedTransactionId(refundTransactionId);
            JObject response = null;

            if (!string.IsNullOrEmpty(transactionId) && GetTransactionStatus(transactionId, out response) == PaymentOperationStatus.Success)
            {
                return response;
            }

            JObject request = new JObject
            {
                { "fiscal_module", fiscalModule.FiscalMemoryNumber },
                { "mbank_transaction_id", transaction.TransactionNumber },
                { "get_last_status_transaction", false },
                { "amount", amount }
            };
            if (branchNumber != 0)
            {
                request["branch_number"] = branchNumber;
            }
            if (cashboxNumber != 0)
            {
                request["cashbox_number"] = cashboxNumber;
            }
            return ExecuteRequest("reversal", request);
        }

        /// <summary>
        /// Saves the pending transaction under the fiscal document id so that refunds can find it
        /// later, then clears it; with nothing pending it still returns true.
        /// </summary>
        protected override bool FinishPaymentInternal(ulong docId, List<PayItem> payItems)
        {
            MkassaTransaction transaction = GetLastTransaction();
            if (transaction != null)
            {
                this.dbHandler.AddTransaction(docId, transaction);
                SetLastTransaction(null);
            }
            return true;
        }

        /// <summary>
        /// Reverses the full amount of the pending payment. Returns false when no payment is
        /// pending.
        /// </summary>
        protected override bool CancelLastPaymentInternal()
        {
            MkassaTransaction transaction = GetLastTransaction();
            if (transaction != null)
            {
                // Cleared before the reversal, so the transaction is no longer held even if the
                // reversal throws.
                SetLastTransaction(null);
                ExecuteReversal(transaction, transaction.Amount.toMoneyDecimal());
                return true;
            }
            return false;
        }

        public override bool IsWithdrawalSupported()
        {
            return usePayouts;
        }

        /// <summary>
        /// Requests a cash-out and builds the text to print. Returns false with null printData when
        /// payouts are disabled in the config.
        /// </summary>
        public override bool WithdrawCash(BigInteger amount, out string printData)
        {
            printData = null;

            if (!usePayouts)
            {
                return false;
            }

            // A fresh GUID per call, so unlike payments and reversals a repeated cash-out is never
            // matched to an earlier one.
            string requestId = Guid.NewGuid().ToString();
            decimal decimalAmount = amount.toMoneyDecimal();
            RegistrationData registrationData = fiscalModule.RegistrationData;
            // The amount is sent as whole units because the decimal is cast to long, which
            // truncates; for example 150.75 becomes 150.
            JObject jObject = new JObject
            {
                { "id", requestId },
                { "amount", (long)decimalAmount },
                { "get_last_status_transaction", false }
            };
            fiscalModule.Logger.Log(logTag, $"Starting withdraw {amount.toMoneyDecimal()}");
            JObject transactionResponse = ExecuteRequest("cash_out", jObject);

            // A missing cash_out_receipt object becomes empty, so every field is then looked up in
            // the top-level response.
            JObject response = transactionResponse.getObject("cash_out_receipt", false) ?? new JObject();
            printData = string.Empty;
            foreach (KeyValuePair<string, string> pair in withdrawalFields)
            {
                if (response.ContainsKey(pair.Key))
                {
                    // Each field found adds one "label:\tvalue" line; a key that is in neither
                    // object is skipped.
                    printData += pair.Value + ":\t" + ToPrintItem(pair.Key, response[pair.Key]) + "\n";
                    continue;
                }
                if (transactionResponse.ContainsKey(pair.Key))
                {
                    printData += pair.Value + ":\t" + ToPrintItem(pair.Key, transactionResponse[pair.Key]) + "\n";
                }
            }
            // The last line has no trailing newline; the branch line, when present, adds its own
            // leading newline.
            printData += $"Тип списания\tQR Наличные";
            if (!string.IsNullOrEmpty(branch))
            {
                printData += $"\nМаркет №{branch}\t{registrationData.Address}";
            }
            return true;
        }

        /// <summary>
        /// Formats a cash-out value. serial_number is left-padded with zeros to 11 characters, for
        /// example "12345" becomes "00000012345". Any other value is read as a decimal and printed
        /// as money after "=". If that conversion throws, the raw token text is printed.
        /// </summary>
        private string ToPrintItem(string id, JToken jToken)
        {
            try
            {
                switch (id)
                {
                    case "serial_number":
                        return jToken.ToString().PadLeft(11, '0');
                    default:
                        return "=" + jToken.Value<decimal>().decimalToMoneyString();
                }
            }
            catch (Exception)
            {
                return jToken.ToString();
            }
        }

        public override bool CanAbort()
        {
            return true;
        }

        /// <summary>
        /// Adds payment and return lines for one payment type, reading "{type}_count"/"{type}_sum"
        /// and "return_{type}_count"/"return_{type}_sum". A missing or zero count adds nothing. For
        /// example, qr_count 3 with qr_sum 450 adds the pay title, then "3\t=" and 450 formatted as
        /// money.
        /// </summary>
        private void AppendShiftData(JObject response, StringBuilder result, string type, string titlePay, string titleReturn)
        {
            if (response.ContainsKey($"{type}_count"))
            {
                int countQr = response.getInt($"{type}_count");
                if (countQr > 0)
                {
                    result.Append($"{titlePay}\n{countQr}\t={response.getDecimal($"{type}_sum").decimalToMoneyString()}\n");
                }
            }
            if (response.ContainsKey($"return_{type}_count"))
            {
                int countQrReturn = response.getInt($"return_{type}_count");
                if (countQrReturn > 0)
                {
                    result.Append($"{titleReturn}\n{countQrReturn}\t={response.getDecimal($"return_{type}_sum").decimalToMoneyString()}\n");
                }
            }
        }

        /// <summary>
        /// Ends the shift on the remote service and returns the QR and card totals as report text.
        /// Returns null without any request if the shift had no operations.
        /// </summary>
        protected override string CloseShiftInternal()
        {
            if (!HadOperations())
            {
                return null;
            }
            // Database cleanup errors are only logged, so the end_work request is still sent.
            try
            {
                this.dbHandler.Cleanup();
            }
            catch (Exception exception)
            {
                fiscalModule.Logger.Log(exception);
            }
            // An empty object rather than null, so end_work goes out as POST.
            JObject request = new JObject();
            JObject response = ExecuteRequest("end_work", request);
            StringBuilder result = new StringBuilder();
            AppendShiftData(response, result, "qr", "Оплаты QR", "Возвраты QR");
            AppendShiftData(response, result, "card", "Оплаты картой", "Возвраты картой");
            return result.ToString();
        }
    }
}
