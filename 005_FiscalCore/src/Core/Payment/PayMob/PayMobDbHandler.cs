/*
 * Keeps a local SQLite record of completed payment transactions, keyed by fiscal document number,
 * so that a later refund can find the original transaction. The constructor prepares the table,
 * its date index and the AMOUNT column on every start. AddTransaction writes one row per document,
 * and GetTransaction reads that row back into a PayMobTransaction. Cleanup drops rows older than
 * 21 days.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Commons.Utils;
using ServerCommons.Utils;

namespace FiscalCore.Core.Payment.PayMob;

public class PayMobDbHandler
{
    private readonly BaseFiscalModuleWrapper fiscalModule;
    private readonly SQLiteFacade sqLite;

    public PayMobDbHandler(BaseFiscalModuleWrapper fiscalModule)
    {
        this.fiscalModule = fiscalModule;
        sqLite = fiscalModule.SQLite;
        
        sqLite.ExecuteNonQuery(
            "CREATE TABLE IF NOT EXISTS [PAYMOB_TRANSACTIONS] (DOC_ID INTEGER PRIMARY KEY, DATE INTEGER NOT NULL, TERMINAL_ID NVARCHAR(255) NOT NULL, OPERATION_DAY NVARCHAR(255) NOT NULL, TRANSACTION_NUMBER NVARCHAR(255) NOT NULL);",
            null);
        // CREATE INDEX has no IF NOT EXISTS here, so it throws once the index exists; the empty
        // catch lets every start after the first go on.
        try
        {
            sqLite.ExecuteNonQuery("CREATE INDEX TRANSACTIONS_DATE_IDX ON PAYMOB_TRANSACTIONS(DATE)", null);
        }
        catch { }
        // Adding a column that already exists throws, so in effect this runs once; rows stored
        // without an explicit amount read back as 0.
        try
        {
            sqLite.ExecuteNonQuery("ALTER TABlE [PAYMOB_TRANSACTIONS] ADD AMOUNT INTEGER NOT NULL DEFAULT(0);", null);
        }
        catch { }
    }

    public void AddTransaction(ulong docId, PayMobTransaction transaction)
    {
        var data = new Dictionary<string, object>
        {
            ["docId"] = docId,
            ["date"] = transaction.TransactionDate.toUnixTimestamp(),
            ["terminalId"] = transaction.TerminalId,
            ["operationDay"] = transaction.OperationDay,
            ["transactionNumber"] = transaction.TransactionNumber,
            ["amount"] = (long)transaction.Amount
        };
        // DOC_ID is the primary key, so a second insert for the same document fails instead of
        // replacing the row.
        sqLite.ExecuteNonQuery("INSERT INTO [PAYMOB_TRANSACTIONS] (DOC_ID, DATE, TERMINAL_ID, OPERATION_DAY, TRANSACTION_NUMBER, AMOUNT) VALUES (@docId, @date, @terminalId, @operationDay, @transactionNumber, @amount)", data);
    }
    
    public PayMobTransaction GetTransaction(ulong docId)
    {
        var data = new Dictionary<string, object> {
            ["docId"] = docId
        }; 
        var res = sqLite.ExecuteQuery(
            "SELECT * FROM [PAYMOB_TRANSACTIONS] WHERE DOC_ID = @docId", data).FirstOrDefault();

        if (res != null)
        {
            return new PayMobTransaction(res["TERMINAL_ID"].ToString(), 
                res["OPERATION_DAY"].ToString(),
                res["TRANSACTION_NUMBER"].ToString(), 
                ((uint)(long)res["DATE"]).unixTimestampToDate(),
                (BigInteger)(long)res["AMOUNT"]
                );
        }

        return null;
    }

    public void Cleanup()
    {
        var data = new Dictionary<string, object>
        {
            ["date"] = fiscalModule.FiscalCore.NowUnsafe.AddDays(-21).toUnixTimestamp()
        };
        // For example, a row saved 22 days before a shift close is deleted and one saved 20 days
        // before is kept; refunds of older documents then find no stored transaction.
        sqLite.ExecuteNonQuery("DELETE FROM [PAYMOB_TRANSACTIONS] WHERE DATE <= @date", data);
    }
}
