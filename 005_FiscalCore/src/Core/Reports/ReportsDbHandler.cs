/*
 * Keeps a history of fiscal documents in one DOCUMENTS table of a SQLite database obtained from
 * the parent module. The constructor creates or extends the schema. AddDocument writes one row per
 * document. Other methods read rows back as date-range summaries, as full documents by row ID or
 * DOC_ID, or as grouped cashier and per-type totals reports. Cleanup deletes rows older than the
 * configured retention. Dates are stored as Unix timestamps and amounts as 64-bit integers,
 * converted to and from BigInteger at the boundary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Commons.Fiscal;
using Commons.Utils;
using FiscalCore.Core.DTO;
using FiscalCore.Core.Users;
using Newtonsoft.Json.Linq;
using ServerCommons.Utils;

namespace FiscalCore.Core.Reports
{

    public class ReportsDbHandler : IDisposable
    {

        private readonly BaseFiscalModuleWrapper parent;
        /// <summary>
        /// Retention period in days from the "archiveDocumentsDays" preference, default 30. Used
        /// only by the partial Cleanup.
        /// </summary>
        private readonly int docDays;
        private readonly SQLiteFacade db;

        public ReportsDbHandler(BaseFiscalModuleWrapper parent)
        {

            this.parent = parent;

            docDays = parent.Preferences.GetInt("archiveDocumentsDays", 30);
            db = parent.CreateSqlFacade("reports");
            // IF NOT EXISTS makes the constructor safe to run against an existing database.
            db.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS [DOCUMENTS] (ID INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, DATE INTEGER NOT NULL, TYPE INTEGER NOT NULL, DOC_ID INTEGER, AMOUNT INTEGER, DATA BLOB, PRINT_DATA TEXT NOT NULL, BILL TEXT);");
            db.ExecuteNonQuery("CREATE INDEX IF NOT EXISTS DOCUMENTS_DATE_IDX ON DOCUMENTS(DATE)");
            db.ExecuteNonQuery("CREATE INDEX IF NOT EXISTS DOCUMENTS_DOC_ID_IDX ON DOCUMENTS(DOC_ID)");

            // SQLite rejects ADD COLUMN when the column already exists, so the error is swallowed
            // and later startups continue. The DEFAULT 0 fills rows written before the column
            // existed.
            try
            {
                db.ExecuteNonQuery("ALTER TABLE [DOCUMENTS] ADD COLUMN USER_ID INTEGER NOT NULL DEFAULT 0;");
            }
            catch
            {
            }

            try
            {
                db.ExecuteNonQuery("ALTER TABLE [DOCUMENTS] ADD COLUMN CASH_AMOUNT INTEGER NOT NULL DEFAULT 0;");
            }
            catch
            {
            }
            
            try
            {
                db.ExecuteNonQuery("ALTER TABLE [DOCUMENTS] ADD COLUMN SHIFT_NUMBER INTEGER NOT NULL DEFAULT 0;");
            }
            catch
            {
            }

            // These indexes must be created after the ALTERs, because indexing a column that does
            // not yet exist fails.
            db.ExecuteNonQuery("CREATE INDEX IF NOT EXISTS DOCUMENTS_USER_ID_IDX ON DOCUMENTS(USER_ID)");
            db.ExecuteNonQuery("CREATE INDEX IF NOT EXISTS DOCUMENTS_SHIFT_NUMBER_IDX ON DOCUMENTS(SHIFT_NUMBER)");

        }

        public void AddDocument(HistoricalDocument document)
        {

            var bill = document.Bill;
            // The explicit BigInteger-to-long casts throw OverflowException for amounts outside
            // the long range. BILL is stored as compact JSON, or null when the document has no
            // bill.
            Dictionary<string, object> cpu = new Dictionary<string, object>
            {
                {"DATE", Helper.toUnixTimestamp(document.Date)},
                {"TYPE", document.Type },
                {"DOC_ID", document.DocId },
                {"AMOUNT", (long)document.Amount },
                {"CASH_AMOUNT", (long)document.CashAmount },
                {"DATA", document.Record.Serialize() },
                {"PRINT_DATA", document.PrintDocument },
                { "BILL", bill?.ToString(Newtonsoft.Json.Formatting.None)},
                {"USER_ID", document.UserId },
                {"SHIFT_NUMBER", document.ShiftNumber }
            };

            db.ExecuteNonQuery("INSERT INTO [DOCUMENTS] (DATE, TYPE, DOC_ID, AMOUNT, CASH_AMOUNT, DATA, PRINT_DATA, BILL, USER_ID, SHIFT_NUMBER) VALUES (@DATE, @TYPE, @DOC_ID, @AMOUNT, @CASH_AMOUNT, @DATA, @PRINT_DATA, @BILL, @USER_ID, @SHIFT_NUMBER)", cpu);

        }

        /// <summary>
        /// Both dates are inclusive. A null type returns every type. Rows come back as summaries
        /// without DATA, PRINT_DATA or BILL.
        /// </summary>
        public List<HistoricalDocument> GetDocuments(DateTime date1, DateTime date2, HistoricalDocumentType? type)
        {

            List<HistoricalDocument> result = new List<HistoricalDocument>();

            Dictionary<string, object> cpu = new Dictionary<string, object>
            {
                {"DATE1", Helper.toUnixTimestamp(date1) },
                {"DATE2", Helper.toUnixTimestamp(date2) }
            };

            if (type != null)
            {
                cpu.Add("TYPE", (int)type.Value);
            }

            string cond = type != null ? " AND TYPE=@TYPE" : string.Empty;
            // Only the constant " AND TYPE=@TYPE" is interpolated, and all values are bound as
            // parameters.
            db.ExecuteReader($"SELECT ID, DATE, TYPE, DOC_ID, AMOUNT, USER_ID, CASH_AMOUNT, SHIFT_NUMBER FROM DOCUMENTS WHERE DATE >= @DATE1 AND DATE <= @DATE2{cond}", cpu, row =>
            {
                // SQLite integers arrive as long, so each column is unboxed as long before
                // narrowing, for example DATE to uint for the timestamp helper.
                result.Add(new HistoricalDocument((long)row["ID"], Helper.unixTimestampToDate((uint)(long)row["DATE"]), (HistoricalDocumentType)(int)(long)row["TYPE"], Convert.ToUInt64(row["DOC_ID"]), (BigInteger)(long)row["AMOUNT"], (BigInteger)(long)row["CASH_AMOUNT"], (long)row["USER_ID"], (long)row["SHIFT_NUMBER"]));
            });

            return result;

        }

        /// <summary>
        /// Returns the full document, including the deserialized record, print data and bill, or
        /// null if no row has this ID.
        /// </summary>
        public HistoricalDocument GetDocument(long id)
        {
            List<IDictionary<string, object>> list = db.ExecuteQuery("SELECT ID, DATA, PRINT_DATA, BILL, USER_ID FROM DOCUMENTS WHERE ID=@ID", new Dictionary<string, object> { { "ID", id } });
            if (list.Count > 0)
            {
                IDictionary<string, object> row = list[0];
                string _bill = row["BILL"] as string;
                // A NULL or empty BILL column yields a null bill rather than a parse error.
                JObject bill = !string.IsNullOrEmpty(_bill) ? Helper.parseJson(_bill) : null;
                return new HistoricalDocument((long)row["ID"], FnRecord.Deserialize((byte[])row["DATA"]), Helper.parseJson((string)row["PRINT_DATA"]), bill, (long)row["USER_ID"]);
            }
            else
            {
                return null;
            }
        }

        public HistoricalDocument GetDocumentByDocId(ulong id)
        {
            // DOC_ID is indexed but not unique, so if several rows share it, the first row SQLite
            // returns is used.
            List<IDictionary<string, object>> list = db.ExecuteQuery("SELECT ID, DATA, PRINT_DATA, BILL, USER_ID FROM DOCUMENTS WHERE DOC_ID=@ID", new Dictionary<string, object> { { "ID", id } });
            if (list.Count > 0)
            {
                IDictionary<string, object> row = list[0];
                string _bill = row["BILL"] as string;
                JObject bill = !string.IsNullOrEmpty(_bill) ? Helper.parseJson(_bill) : null;
                return new HistoricalDocument((long)row["ID"], FnRecord.Deserialize((byte[])row["DATA"]), Helper.parseJson((string)row["PRINT_DATA"]), bill, (long)row["USER_ID"]);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// A full cleanup empties the table. Otherwise it deletes rows dated at or before now minus
        /// docDays, for example 30 days back with the default. Failures are logged and not
        /// rethrown.
        /// </summary>
        public void Cleanup(bool full)
        {
            try
            {
                if (full)
                {
                    db.ExecuteNonQuery("DELETE FROM [DOCUMENTS]");
                }
                else
                {
                    db.ExecuteNonQuery("DELETE FROM [DOCUMENTS] WHERE DATE <= @DATE", new Dictionary<string, object>
                    {
                        {"DATE", Helper.toUnixTimestamp(parent.FiscalCore.NowUnsafe.AddDays(-docDays)) }
                    });
                }
            }
            catch (Exception ex)
            {
                parent.Logger.Log(nameof(ReportsDbHandler) + "." + nameof(Cleanup), ex);
            }
        }

        public CashierReport GetCashierReport(DateTime startDate, DateTime endDate, long userId)
        {
            UserFacade uf = parent.Users;
            // A userId of 0 matches every user through the "@USER_ID = 0" condition. Results are
            // grouped per user and type.
            List<IDictionary<string, object>> list = db.ExecuteQuery("SELECT USER_ID, TYPE, COUNT(*) AS COUNT, SUM(AMOUNT) AS AMOUNT" + " FROM DOCUMENTS" + " WHERE DATE>=@DATE1" + " AND DATE <=@DATE2" + " AND (@USER_ID = 0 OR USER_ID=@USER_ID)" + " GROUP BY USER_ID, TYPE" + " ORDER BY USER_ID", new Dictionary<string, object>
            {
                {"DATE1", global::Commons.Utils.Helper.toUnixTimestamp(startDate) },
                {"DATE2", global::Commons.Utils.Helper.toUnixTimestamp(endDate) },
                {"USER_ID", userId }
            });
            Dictionary<long, CashierReportItemDto> items = new Dictionary<long, CashierReportItemDto>();
            foreach (var row in list)
            {
                var type = (HistoricalDocumentType)Convert.ToInt32(row["TYPE"]);
                // Only these four document types are reported. Rows of any other type are skipped.
                switch (type)
                {
                    case HistoricalDocumentType.SIMPLE_FN:
                    case HistoricalDocumentType.EXTENDED_FN:
                    case HistoricalDocumentType.CORRECTION_FN:
                    case HistoricalDocumentType.BSO:
                        // The userId parameter is reused here to hold each row's user, after the
                        // query has already bound its value.
                        userId = (long)row["USER_ID"];
                        if (!items.TryGetValue(userId, out var crDto))
                        {
                            // Uses the numeric ID as the display name when the user no longer
                            // exists or has no name.
                            items.Add(userId, new CashierReportItemDto(uf.GetUserById(userId)?.Name ?? userId.ToString()));
                        }
                        items[userId].Operations.Add(new CashierOperationsDto(type, Convert.ToInt32(row["COUNT"]), (BigInteger)(long)row["AMOUNT"]));
                        break;
                }
            }
            return new CashierReport(startDate, endDate, items.Values.ToList());
        }

        /// <summary>
        /// Reports counts and sums for type codes 5, 6, 7 and 8. With groupByDate, results come one
        /// item per day. Otherwise a single item with a null date holds the totals for the whole
        /// range.
        /// </summary>
        public List<HistoricalDocumentReportItem> GetDocumentTotalsReport(DateTime date1, DateTime date2, bool groupByDate)
        {
            List<HistoricalDocumentReportItem> result = new List<HistoricalDocumentReportItem>();
            HistoricalDocumentReportItem currentItem = null;
            if (groupByDate)
            {
                db.ExecuteReader("SELECT TYPE, DATE(DATE, 'unixepoch') AS DAY, COUNT(*) AS COUNT, SUM(AMOUNT) AS AMOUNT, SUM(CASH_AMOUNT) AS CASH_AMOUNT FROM DOCUMENTS WHERE DATE >= @DATE1 AND DATE <= @DATE2 AND TYPE IN (5,6,7,8) GROUP BY DAY, TYPE ORDER BY DATE, TYPE;", new Dictionary<string, object>
                {
                    {"DATE1", Helper.toUnixTimestamp(date1) },
                    {"DATE2", Helper.toUnixTimestamp(date2) }
                }, row =>
                {
                    // SQLite's DATE(..., 'unixepoch') yields the UTC calendar day. It is parsed as
                    // UTC and converted to local time before being compared with the current item.
                    var date = Helper.parseDate(row["DAY"].ToString(), DateTimeStyles.AssumeUniversal).ToLocalTime();
                    // Rows are ordered by date, so all types of one day arrive together and share
                    // a single item. A change of day starts a new item.
                    if (currentItem == null || currentItem.Date != date)
                    {
                        currentItem = new HistoricalDocumentReportItem(date);
                        result.Add(currentItem);
                    }
                    currentItem.Totals.Add(new HistoricalDocumentTotals((HistoricalDocumentType)(int)(long)row["TYPE"], (long)row["COUNT"], (BigInteger)(long)row["AMOUNT"], (BigInteger)(long)row["CASH_AMOUNT"], 0));
                });
            }
            else
            {
                // This item is added before the query runs, so the ungrouped result always has
                // exactly one item, even when no rows match.
                HistoricalDocumentReportItem rItem = new HistoricalDocumentReportItem(null);
                result.Add(rItem);
                db.ExecuteReader("SELECT TYPE, COUNT(*) AS COUNT, SUM(AMOUNT) AS AMOUNT, SUM(CASH_AMOUNT) AS CASH_AMOUNT FROM DOCUMENTS WHERE DATE >= @DATE1 AND DATE <= @DATE2 AND TYPE IN (5,6,7,8) GROUP BY TYPE ORDER BY TYPE;", new Dictionary<string, object>
                {
                    {"DATE1", Helper.toUnixTimestamp(date1) },
                    {"DATE2", Helper.toUnixTimestamp(date2) }
                }, row =>
                {
                    rItem.Totals.Add(new HistoricalDocumentTotals((HistoricalDocumentType)(int)(long)row["TYPE"], (long)row["COUNT"], (BigInteger)(long)row["AMOUNT"], (BigInteger)(long)row["CASH_AMOUNT"], 0));
                });
                if (result.Count == 0)
                {
                    result.Add(new HistoricalDocumentReportItem(null));
                }
            }
            return result;
        }

        public void Dispose()
        {
            // The null-conditional call keeps Dispose from throwing if the constructor failed
            // before db was assigned.
            db?.Dispose();
        }

    }

}
