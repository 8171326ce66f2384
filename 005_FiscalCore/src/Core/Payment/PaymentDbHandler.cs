/*
 * Keeps a per-service SQLite table of payment transactions keyed by fiscal document number, so a
 * transaction stored when a document is made can be read back later by that number. The
 * constructor derives the table name and creates the table and its date index. AddTransaction and
 * GetTransaction write and read one row each, storing the transaction as JSON and its date as a
 * Unix timestamp. Cleanup drops rows dated 30 or more days before the module's clock.
 */
using Commons.Payments;
using Commons.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ServerCommons.Utils;
using System.Collections.Generic;
using System.Linq;

namespace FiscalCore.Core.Payment {
    public class PaymentDbHandler {
    
        private readonly BasePaymentService paymentService;
        private readonly BaseFiscalModuleWrapper fiscalModule; // Need this for cleanup logic (FiscalCore.NowUnsafe)
        private readonly SQLiteFacade sqLite;
        private readonly string tableName;

        public PaymentDbHandler(BasePaymentService paymentService) {
            this.paymentService = paymentService;
            this.fiscalModule = paymentService.FiscalModule; // Get it from the service
            this.sqLite = fiscalModule.SQLite;
            // Each service and fiscal memory get their own table: for example, Id "kicb" with
            // memory number 123 gives KICB_123_TRANSACTIONS.
            this.tableName = paymentService.Id.ToUpper() + "_" + fiscalModule.FiscalMemoryNumber + "_TRANSACTIONS";

            sqLite.ExecuteNonQuery($"CREATE TABLE IF NOT EXISTS [{tableName}] (DOC_ID INTEGER PRIMARY KEY, DATE INTEGER NOT NULL, DATA TEXT NOT NULL, AMOUNT INTEGER NOT NULL DEFAULT(0));");
            try {
                 sqLite.ExecuteNonQuery($"CREATE INDEX {tableName}_DATE_IDX ON {tableName}(DATE)");
            }
            catch {
                // Ignored - index already exists
            }
        }

        /// <summary>
        /// DOC_ID is the primary key, so a second insert for the same docId breaks the constraint
        /// instead of replacing the row.
        /// </summary>
        public void AddTransaction(ulong docId, PaymentTransaction transaction) {
            var parameters = new Dictionary<string, object> {
                { "docId", docId },
                { "date", transaction.Date.toUnixTimestamp() },
                { "data", transaction.ToJSON(true).ToString(Formatting.None) },
                { "amount", (long)transaction.AmountPaidInt }
            };
            sqLite.ExecuteNonQuery($"INSERT INTO [{tableName}] (DOC_ID, DATE, DATA, AMOUNT) VALUES (@docId, @date, @data, @amount)", parameters);
        }

        public PaymentTransaction? GetTransaction(ulong docId) {
            var parameters = new Dictionary<string, object> { { "docId", docId } };
            var result = sqLite.ExecuteQuery($"SELECT * FROM [{tableName}] WHERE DOC_ID = @docId", parameters).FirstOrDefault();
            if (result != null) {
                return PaymentTransaction.FromJSON(Helper.parseJson(result["DATA"]!.ToString()!)!);
            }
            return null;
        }

        public void Cleanup() {
            // The cutoff is inclusive, so a row dated exactly 30 days back is deleted too.
            var parameters = new Dictionary<string, object> { { "date", fiscalModule.FiscalCore.NowUnsafe.AddDays(-30).toUnixTimestamp() } };
            sqLite.ExecuteNonQuery($"DELETE FROM [{tableName}] WHERE DATE <= @date", parameters);
        }

    }
}
