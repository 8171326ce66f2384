/*
 * Runs card payments through a payment service reached by JSON POST requests. ExecuteRequest wraps
 * each task name and its data in one envelope and turns a non-zero result or any transport error
 * into a FiscalCoreException. A purchase is parsed into an OptimaTransaction and kept in memory
 * until FinishPaymentInternal saves it in OptimaDbHandler under the fiscal document id, or
 * CancelLastPaymentInternal reverses it. Refunds find the original transaction either in that
 * database by document number or in the JSON stored on a payment transaction. Shift close clears
 * the database and sends a settle request.
 */
using Commons.Utils;
using FiscalCore.Core.Bills;
using FiscalCore.Core.DTO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace FiscalCore.Core.Payment.Optima;

/// <summary>
/// Службы платежей Оптима Банка
/// </summary>
public class OptimaService : BasePaymentService
{
    private readonly OptimaDbHandler dbHandler;
    private OptimaTransaction lastTransaction;
    private readonly HttpClient serviceClient;
    private readonly Uri serviceAddress;
    /// <summary>
    /// useDecimals and useDecimalPoint choose the amount format in GetAmount; each is false when
    /// its key is missing.
    /// </summary>
    private readonly bool useDecimals;
    private readonly bool useDecimalPoint;
    private static readonly Regex receiptRegex = new("\\s{2,}");

    public OptimaService(BaseFiscalModuleWrapper fiscalModule, JObject serviceConfig, JObject specificConfig) : base(fiscalModule, serviceConfig, specificConfig, true)
    {
        if (specificConfig == null)
            return;

        serviceAddress = new Uri(specificConfig.getString("url"));
        useDecimals = specificConfig.ContainsKey("useDecimals") && specificConfig.getBool("useDecimals");
        useDecimalPoint = specificConfig.ContainsKey("useDecimalPoint") && specificConfig.getBool("useDecimalPoint");

        // Requests through the shared client (purchase, refund, reversal) may last up to the
        // payment timeout; settle uses serviceClient with its fixed 30 seconds.
        httpClient.Timeout = TimeSpan.FromSeconds(paymentTimeoutInSeconds);

        dbHandler = new OptimaDbHandler(fiscalModule);

        serviceClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    protected override string DefaultTitle => "Optima";

    /// <summary>
    /// Выполнить запрос к сервису в формате JSON
    /// </summary>
    /// <param name="command"></param>
    /// <param name="data"></param>
    /// <param name="client"></param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    private JObject ExecuteRequest(string command, JObject data, HttpClient client = null)
    {
        try
        {
            // Every command goes out as {"task": command, "data": data} in one POST to the
            // configured address, sent synchronously.
            JObject request = new JObject
            {
                ["task"] = command,
                ["data"] = data
            };
            fiscalModule.Logger.Log(logTag + "-WEB", $"{serviceAddress}: {ToLog(request)}");
            
            using HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, serviceAddress)
            {
                Content = new StringContent(request.ToString(), Encoding.UTF8, "application/json")
            };
            using HttpResponseMessage response = (client ?? httpClient).Send(message);
            
            JObject result = JObject.Parse(response.Content.ReadAsStringAsync().Result);
            fiscalModule.Logger.Log(logTag + "-WEB", ToLog(result));

            JObject resultData = result.getObject("data");

            // A non-zero result is thrown here and caught below, so the service text reaches the
            // caller. For example, {"data":{"result":5,"msg":"X"}} ends as "Ответ <Title>: X".
            if (resultData.getInt("result") != 0)
                throw new Exception(resultData.getString("msg"));

            return resultData;
        }
        catch (Exception e)
        {
            e = e.WalkError();
            fiscalModule.Logger.Log(logTag + "-WEB", e);
            // Stores the error text for the base class: a stopping message while disposed, a
            // no-answer message for a timeout (HttpClient reports it as TaskCanceledException),
            // otherwise the exception message.
            errorMessage = isDisposed
                    ? "Платёжный сервис останавливается"
                    : e is TaskCanceledException ? "Платёжный сервис не отвечает" : e.Message;
            throw new FiscalCoreException(FiscalErrorEnum.CLIENT_ERROR, "Ответ " + Title + ": " + errorMessage);
        }
    }

    /// <summary>
    /// Подготовить данные для логов
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    private string ToLog(JObject data)
    {
        return data.ToString(Formatting.None);
    }

    /// <summary>
    /// Сохранить последнюю транзакцию
    /// </summary>
    /// <param name="transaction"></param>
    private void SetLastTransaction(OptimaTransaction transaction)
    {
        lastTransaction = transaction;
    }

    /// <summary>
    /// Извлечь последнюю транзакцию
    /// </summary>
    /// <returns></returns>
    private OptimaTransaction GetLastTransaction()
    {
        return lastTransaction;
    }

    /// <summary>
    /// Supports three amount formats. With useDecimals off, the amount is cast to long and the
    /// fraction is dropped, so 150.75 becomes 150. With useDecimals on, createMoney is applied and
    /// the result cast to long. When useDecimalPoint is also on, the money string is sent as text
    /// with commas turned into dots. useDecimalPoint has no effect without useDecimals.
    /// </summary>
    private JValue GetAmount(decimal amount)
    {
        return useDecimals
            ? (useDecimalPoint
                ? new JValue(amount.decimalToMoneyString().Replace(",", "."))
                : new JValue((long)amount.createMoney()))
            : new JValue((long)amount);
    }

    protected override bool ExecutePaymentInternal(global::Commons.Payments.Invoice invoice)
    {
        var amount = invoice.Amount;

        JObject data = new JObject
        {
            ["amount"] = GetAmount(amount),
        };
        JObject result = ExecuteRequest("purchase", data);

        // The transaction is kept as JSON on the invoice so that
        // ExecuteRefundInternal(transaction, amount) can rebuild it later.
        var transaction = ParseResult(result, invoice.AmountInt, out string receipt);
        invoice.AddTransaction(transaction.TransactionNumber, Type, Id, transaction.TransactionDate,
            receipt).TransactionData = transaction.ToJson();

        // Held until FinishPaymentInternal stores it by document id or CancelLastPaymentInternal
        // reverses it.
        SetLastTransaction(transaction);

        return true;
    }

    private OptimaTransaction ProcessResponse(JObject response, BigInteger amountInt, out string receipt)
    {
        var result = ParseResult(response, amountInt, out receipt);

        return result;
    }

    private OptimaTransaction ParseResult(JObject response, BigInteger amount, out string receiptData)
    {
        // The transaction number comes from tagRN, and the RRN from tagRRN with transactionId as
        // the fallback; a missing value becomes an empty string. The time is taken from the local
        // fiscal clock, not from the response.
        OptimaTransaction transaction = new OptimaTransaction(response.ContainsKey("tagRN") ? response.getString("tagRN") : string.Empty,
            response.ContainsKey("tagRRN") ? response.getString("tagRRN")
            : response.ContainsKey("transactionId") ? response.getString("transactionId")
            : string.Empty, fiscalModule.FiscalCore.NowUnsafe, amount);

        // receiptInfo carries escapes as literal text: backslash-r is removed, and backslash-n and
        // backslash-t become a real newline and tab.
        receiptData = response.ContainsKey("receiptInfo")
            ? response.getString("receiptInfo").Replace("\\r", "").Replace("\\n", "\n").Replace("\\t", "\t")
            : string.Empty;
        // Any run of two or more whitespace characters, newlines included, becomes one tab, then
        // ": " becomes ":\t". So "Sum:   100" turns into "Sum:\t100", and two newlines in a row
        // also collapse into a tab.
        receiptData = receiptRegex.Replace(receiptData, "\t").Replace(": ", ":\t");

        return transaction;
    }

    protected override bool ExecuteRefundInternal(string sourceFmNumber, ulong sourceFdNumber, List<BillItem> billItems, List<PayItem> payItems)
    {
        decimal amount = payItems.Sum(x => x.TotalMoney);
        // Only documents of the current fiscal memory can be refunded, because stored transactions
        // are looked up by document number alone.
        if (!sourceFmNumber.Equals(fiscalModule.FiscalMemoryNumber))
            throw new FiscalCoreException(FiscalErrorEnum.CLIENT_ERROR, "Ответ " + Title + ": неизвестный ФН " + sourceFmNumber);

        // Finds the transaction that FinishPaymentInternal saved for the source document.
        OptimaTransaction prevStep = dbHandler.GetTransaction(sourceFdNumber);
        if (prevStep == null)
            throw new FiscalCoreException(FiscalErrorEnum.CLIENT_ERROR, $"Ответ {Title}: не найдена транзакция для ФД {sourceFdNumber}");

        JObject response = RefundInternal(prevStep, amount);

        ProcessResponse(response, payItems.Sum(t => (long)t.Total), out string receipt);

        AddPrintReceiptData(payItems, receipt);
        return true;
    }

    protected override bool ExecuteRefundInternal(global::Commons.Payments.PaymentTransaction transaction, decimal amount)
    {
        OptimaTransaction prevStep = OptimaTransaction.FromJson(transaction.TransactionData);

        JObject response = RefundInternal(prevStep, amount);

        ProcessResponse(response, amount.createMoney(), out string receipt);
        transaction.Receipt = receipt;
        return true;
    }

    private JObject RefundInternal(OptimaTransaction transaction, decimal amount)
    {
        JObject data = new JObject
        {
            ["tagRRN"] = transaction.Rrn,
            ["amount"] = GetAmount(amount)
        };
        // transactionId is added only when the original purchase returned a tagRN.
        if (!string.IsNullOrEmpty(transaction.TransactionNumber))
            data["transactionId"] = transaction.TransactionNumber;

        return ExecuteRequest("refund", data);
    }

    protected override bool FinishPaymentInternal(ulong docId, List<PayItem> payItems)
    {
        OptimaTransaction transaction = GetLastTransaction();
        if (transaction != null)
        {
            dbHandler.AddTransaction(docId, transaction);
            SetLastTransaction(null);
        }

        return true;
    }

    protected override bool CancelLastPaymentInternal()
    {
        OptimaTransaction last = GetLastTransaction();
        if (last != null)
        {
            // The transaction is cleared before the request, so a failing reversal still leaves
            // nothing for FinishPaymentInternal to save.
            SetLastTransaction(null);

            JObject data = new JObject {
                ["tagRRN"] = last.Rrn,
            };

            JObject response = ExecuteRequest("reversal", data);
            return true;
        }

        return false;
    }

    protected override string CloseShiftInternal()
    {
        // When the shift had no payments or refunds, no settle request is sent and the database is
        // kept.
        if (!HadOperations())
        {
            Log("No payments or refunds, skipping shift close");
            return null;
        }

        try
        {
            // A cleanup error is logged and does not block the settle request.
            dbHandler.Cleanup();
        }
        catch (Exception e)
        {
            fiscalModule.Logger.Log(e);
        }

        ExecuteRequest("settle", new JObject(), serviceClient);
        return null;
    }

    public override void DisposeInternal()
    {
        // Base disposal runs first, then the settle client owned by this class is released.
        base.DisposeInternal();
        serviceClient?.Dispose();
    }
}
