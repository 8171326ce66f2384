/*
 * Keeps a local SQLite record of payment transactions keyed by document number, plus a one-row
 * counter that hands out transaction ids. The constructor has to run first, because it creates
 * both tables and their indexes. After that, AddTransaction and GetTransaction write and read
 * rows, GetNextTransactionId advances the counter, and Cleanup prunes rows by their stored Unix
 * time.
 */
using FiscalCore.Core;
using FiscalCore.Core.DTO;
using FiscalCore.Core.Payment;
using Newtonsoft.Json.Linq;
using ServerCommons.Utils;
using System.Collections.Generic;
using System.Linq;
using static Commons.Utils.Helper;

namespace FiscalCore.Core.Payment.PosSoft {
    public class PosSoftDbHandler {
        readonly BaseFiscalModuleWrapper fiscalModule;
        readonly SQLiteFacade                               sqLite;

        public PosSoftDbHandler(BaseFiscalModuleWrapper fiscalModule) {
            this.fiscalModule = fiscalModule;
            sqLite = fiscalModule.SQLite;
            //По какой-то неизвестной причине INTEGER PRIMARY KEY AUTOINCREMENT вызывает ошибку на некоторых устройствах
            sqLite.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS [SOFTPOS_TRANSACTIONS] (DOC_ID INTEGER PRIMARY KEY, DATE INTEGER NOT NULL, TRANSACTION_ID INTEGER NOT NULL, RRN NVARCHAR(255) NOT NULL, QR_REF NVARCHAR(255) NOT NULL, AMOUNT INTEGER NOT NULL);", null);
            sqLite.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS [SOFTPOS_CRN] (VALUE INTEGER NOT NULL);", null);
            // CREATE INDEX has no IF NOT EXISTS here, so on every start after the first it fails
            // because the index already exists, and the empty catch lets construction go on.
            try {
                sqLite.ExecuteNonQuery("CREATE INDEX SOFTPOS_TRANSACTIONS_DATE_IDX ON SOFTPOS_TRANSACTIONS(DATE)");
            }
            catch {

            }
            try {
                sqLite.ExecuteNonQuery("CREATE INDEX SOFTPOS_TRANSACTION_ID_IDX ON SOFTPOS_TRANSACTIONS(TRANSACTION_ID)");
            }
            catch {

            }
        }

        /// <summary>
        /// DOC_ID is the primary key, so a second insert for the same document number fails with a
        /// constraint error instead of overwriting.
        /// </summary>
        public void AddTransaction(ulong docId, PosSoftTransaction transaction) {
            var parameters = new Dictionary<string, object> {
                ["docId"] = docId,
                ["date"] = transaction.TransactionDate.toUnixTimestamp(),
                ["transactionId"] = transaction.TransactionId,
                ["rrn"] = transaction.Rrn,
                ["qrRef"] = transaction.QrRef,
                ["amount"] = (long)transaction.Amount,
            };
            sqLite.ExecuteNonQuery($"INSERT INTO [SOFTPOS_TRANSACTIONS] (DOC_ID, DATE, TRANSACTION_ID, RRN, QR_REF, AMOUNT) VALUES (@docId, @date, @transactionId, @rrn, @qrRef, @amount)", parameters);
        }

        public PosSoftTransaction GetTransaction(ulong docId) {
            var parameters = new Dictionary<string, object> {
                ["docId"] = docId
            };
            var dbItem = sqLite.ExecuteQuery("SELECT * FROM [SOFTPOS_TRANSACTIONS] WHERE DOC_ID = @docId", parameters).FirstOrDefault();
            // DATE comes back as a long and is narrowed to uint before being turned back into a
            // date; null means no row for docId.
            if(dbItem != null) return new PosSoftTransaction((long)dbItem["TRANSACTION_ID"], dbItem["RRN"].ToString(), dbItem["QR_REF"].ToString(), ((uint)(long)dbItem["DATE"]).unixTimestampToDate(), (long)dbItem["AMOUNT"]);
            return null;
        }

        /// <summary>
        /// On an empty table the UPDATE changes nothing and the SELECT finds no row, so 100 is
        /// inserted and returned; the next call raises it to 101.
        /// </summary>
        public long GetNextTransactionId() {
            sqLite.ExecuteNonQuery("UPDATE SOFTPOS_CRN SET VALUE = VALUE + 1");
            var data = sqLite.ExecuteQuery("SELECT VALUE FROM SOFTPOS_CRN");
            if(data.Count > 0) return (long)data[0]["VALUE"];
            sqLite.ExecuteNonQuery("INSERT INTO SOFTPOS_CRN (VALUE) VALUES (100)");
            return 100;
        }

        /// <summary>
        /// Removes every transaction dated 21 days or more before the module's current time.
        /// </summary>
        public void Cleanup() {
            var parameters = new Dictionary<string, object> {
                ["date"] = fiscalModule.FiscalCore.NowUnsafe.AddDays(-21).toUnixTimestamp(),
            };
            sqLite.ExecuteNonQuery("DELETE FROM [SOFTPOS_TRANSACTIONS] WHERE DATE <= @date", parameters);
        }
    }
}
