/*
 * Immutable record of one card operation: transaction number, RRN, time and amount. ToJson and
 * FromJson convert it to and from the JSON kept on payment transactions, so both must use the same
 * key names. Any failure in either direction is rethrown as an INTERNAL_ERROR FiscalCoreException.
 */
using Commons.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Numerics;

namespace FiscalCore.Core.Payment.Optima;

public class OptimaTransaction
{
    private readonly string transactionNumber;
    private readonly string rrn;
    private readonly DateTime transactionDate;
    private readonly BigInteger amount;

    public OptimaTransaction(string transactionNumber, string rrn, DateTime transactionDate, BigInteger amount)
    {
        this.transactionNumber = transactionNumber;
        this.rrn = rrn;
        this.transactionDate = transactionDate;
        this.amount = amount;
    }

    public string TransactionNumber => transactionNumber;

    public string Rrn => rrn;

    public DateTime TransactionDate => transactionDate;

    public BigInteger Amount => amount;

    public JObject ToJson()
    {
        try
        {
            JObject result = new JObject();
            result.put("transactionNumber", transactionNumber);
            result.put("rrn", rrn);
            result.put("transactionDate", transactionDate.dateToString());
            // The explicit BigInteger-to-long cast throws OverflowException for amounts outside
            // the long range, and the catch turns that into INTERNAL_ERROR.
            result.put("amount", (long)amount);
            return result;
        }
        catch (Exception e)
        {
            throw new FiscalCoreException(FiscalErrorEnum.INTERNAL_ERROR, e.Message);
        }
    }

    public static OptimaTransaction FromJson(JObject data)
    {
        try
        {
            // A date string without an offset is read as local time because of AssumeLocal.
            return new OptimaTransaction(data.getString("transactionNumber"), data.getString("rrn"),
                data.getString("transactionDate").parseDate(DateTimeStyles.AssumeLocal), data.getLong("amount"));
        }
        catch (Exception e)
        {
            throw new FiscalCoreException(FiscalErrorEnum.INTERNAL_ERROR, e.Message);
        }
    }
}
