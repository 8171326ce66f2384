/*
 * Stores PayMob transactions in a SQLite table keyed by fiscal document id, so that
 * PayMobWebService can refund a document by finding its original processId, method and amount. The
 * constructor creates the table and date index. FinishPaymentInternal inserts through
 * AddTransaction, refunds read through GetTransaction, and shift closing calls Cleanup to drop
 * rows older than 21 days.
 */
using Commons.Utils;
using ServerCommons.Utils;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace FiscalCore.Core.Payment.PayMob_Web
{
    public class PayMobWebDbHandler
    {

        private readonly BaseFiscalModuleWrapper fiscalModule;
        private readonly SQLiteFacade sqLite;

        public PayMobWebDbHandler(BaseFiscalModuleWrapper fiscalModule)
        {
            this.fiscalModule = fiscalModule;
            sqLite = fiscalModule.SQLite;
            sqLite.ExecuteNonQuery(
                "CREATE TABLE IF NOT EXISTS [PAYMOB_WEB_TRANSACTIONS] (DOC_ID INTEGER PRIMARY KEY, DATE INTEGER NOT NULL, UUID NVARCHAR(255) NOT NULL, METHOD NVARCHAR(255) NOT NULL, AMOUNT INTEGER NOT NULL DEFAULT(0));");
            // There is no IF NOT EXISTS here, so the statement throws once the index exists; the
            // empty catch lets construction continue on later starts.
            try
            {
                sqLite.ExecuteNonQuery("CREATE INDEX PAYMOB_WEB_TRANSACTIONS_DATE_IDX ON PAYMOB_WEB_TRANSACTIONS(DATE)");
            }
            catch {}
        }

        public void AddTransaction(ulong docId, PayMobWebTransaction transaction)
        {
            Dictionary<string, object> parameters = new()
            {
                { "docId", docId },
                { "uuid", transaction.Uuid },
                { "date", Helper.toUnixTimestamp(transaction.TransactionDate) },
                { "method", transaction.Method },
                { "amount", (long)transaction.Amount }
            };
            // Amount is a BigInteger, so the (long) cast throws OverflowException beyond the Int64
            // range. A duplicate DOC_ID fails the primary-key constraint.
            sqLite.ExecuteNonQuery("INSERT INTO [PAYMOB_WEB_TRANSACTIONS] (DOC_ID, DATE, UUID, METHOD, AMOUNT) VALUES (@docId, @date, @uuid, @method, @amount)",
                parameters);
        }

        public PayMobWebTransaction GetTransaction(ulong docId)
        {
            Dictionary<string, object> parameters = new()
            {
                { "docId", docId }
            };
            var result = sqLite.ExecuteQuery("SELECT * FROM [PAYMOB_WEB_TRANSACTIONS] WHERE DOC_ID = @docId",
                parameters).FirstOrDefault();
            // The stored UUID is the terminal processId from the payment. DATE is unboxed as
            // Int64, then narrowed to uint for the Unix timestamp conversion.
            if (result != null)
                return new(result["UUID"].ToString(),
                    result["METHOD"].ToString(),
                    Helper.unixTimestampToDate((uint)(long)result["DATE"]),
                    (long)result["AMOUNT"]);
            return null;
        }

        public void Cleanup()
        {
            // Example: when the module clock reads the 30th, rows dated on or before the 9th at
            // the same time of day are deleted.
            Dictionary<string, object> parameters = new()
            {
                { "date", Helper.toUnixTimestamp(fiscalModule.FiscalCore.NowUnsafe.AddDays(-21))}
            };
            sqLite.ExecuteNonQuery("DELETE FROM [PAYMOB_WEB_TRANSACTIONS] WHERE DATE <= @date", parameters);
        }
    }
}
