/*
 * Stores terminal transaction details in a local SQLite table keyed by fiscal document id, so a
 * later operation on that document can find the original transaction. The constructor creates the
 * table and a date index. AddTransaction writes one row per document, GetTransaction reads it back
 * or returns null, and Cleanup prunes rows older than 21 days.
 */
using Commons.Utils;
using ServerCommons.Utils;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace FiscalCore.Core.Payment.Optima
{
    public class OptimaDbHandler
    {

        private readonly BaseFiscalModuleWrapper fiscalModule;
        private readonly SQLiteFacade sqLite;

        public OptimaDbHandler(BaseFiscalModuleWrapper fiscalModule)
        {
            this.fiscalModule = fiscalModule;
            sqLite = fiscalModule.SQLite;
            sqLite.ExecuteNonQuery(
                "CREATE TABLE IF NOT EXISTS [OPTIMA_TRANSACTIONS] (DOC_ID INTEGER PRIMARY KEY, DATE INTEGER NOT NULL, TRANSACTION_NUMBER NVARCHAR(255) NOT NULL, RRN NVARCHAR(255) NOT NULL, AMOUNT INTEGER NOT NULL DEFAULT(0));");
            // The index statement has no IF NOT EXISTS, so on every start after the first it fails
            // because the index already exists; the empty catch absorbs that error and any other
            // one.
            try
            {
                sqLite.ExecuteNonQuery("CREATE INDEX OPTIMA_TRANSACTIONS_DATE_IDX ON OPTIMA_TRANSACTIONS(DATE)");
            }
            catch { }
        }

        public void AddTransaction(ulong docId, OptimaTransaction transaction)
        {
            Dictionary<string, object> parameters = new()
            {
                { "docId", docId },
                { "date", Helper.toUnixTimestamp(transaction.TransactionDate) },
                { "rrn", transaction.Rrn },
                { "transactionNumber", transaction.TransactionNumber },
                { "amount", (long)transaction.Amount }
            };
            // DOC_ID is the primary key, so a second insert for the same document id violates the
            // constraint instead of replacing the row. The date is stored as a Unix timestamp so
            // Cleanup can compare it numerically.
            sqLite.ExecuteNonQuery("INSERT INTO [OPTIMA_TRANSACTIONS] (DOC_ID, DATE, TRANSACTION_NUMBER, RRN, AMOUNT) VALUES (@docId, @date, @transactionNumber, @rrn, @amount)",
                parameters);
        }

        public OptimaTransaction GetTransaction(ulong docId)
        {
            Dictionary<string, object> parameters = new()
            {
                { "docId", docId }
            };
            var result = sqLite.ExecuteQuery("SELECT * FROM [OPTIMA_TRANSACTIONS] WHERE DOC_ID = @docId",
                parameters).FirstOrDefault();
            // The (long) casts unbox, so they need SQLite integers to come back as Int64; DATE is
            // then narrowed to uint for the timestamp conversion.
            if (result != null)
                return new(result["TRANSACTION_NUMBER"].ToString(),
                    result["RRN"].ToString(),
                    Helper.unixTimestampToDate((uint)(long)result["DATE"]),
                    (long)result["AMOUNT"]);
            return null;
        }

        public void Cleanup()
        {
            // The cutoff is 21 days before the fiscal module's clock. Because the delete uses DATE
            // <= cutoff, a row stamped exactly at the cutoff is removed too.
            Dictionary<string, object> parameters = new()
            {
                { "date", Helper.toUnixTimestamp(fiscalModule.FiscalCore.NowUnsafe.AddDays(-21))}
            };
            sqLite.ExecuteNonQuery("DELETE FROM [OPTIMA_TRANSACTIONS] WHERE DATE <= @date", parameters);
        }
    }
}
