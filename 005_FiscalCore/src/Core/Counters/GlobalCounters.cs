/*
 * Stores each closed shift's fiscal counters as one row in a SQLite table and sums any date range
 * of those rows back into a fiscal summary structure. AddZReport flattens a shift record's four
 * counter sections (sell, sell return, purchase, purchase return) into a column/value dictionary
 * through SectionToDatabase, then inserts it or, on a constraint error, updates the row with the
 * same ID. GetShiftTotalReport goes the other way: SetupSection builds zeroed sections, and
 * SectionFromDatabase adds each selected row into them. Column names are the dictionary keys
 * upper-cased, so the key prefixes used when writing and when reading must match.
 */
using Commons.Fiscal;
using Commons.Utils;
using Microsoft.Data.Sqlite;
using ServerCommons.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace FiscalCore.Core.Counters
{
    public class GlobalCounters
    {
        /// <summary>
        /// Database wrapper supplied by the caller; every statement in this class goes through it.
        /// </summary>
        private readonly SQLiteFacade sqLite;

        /// <summary>
        /// Set once the table and index exist, so later InitIfNeeded calls issue no SQL.
        /// </summary>
        private bool init;

        public GlobalCounters(SQLiteFacade sqLite)
        {
            this.sqLite = sqLite;
            // The constructor creates the schema at once, so a reader such as GetShiftTotalReport
            // can query even before any report has been added.
            InitIfNeeded();
        }

        private void InitIfNeeded()
        {
            if (!init)
            {
                // One row per report with ID as primary key; DATE holds a UTC file-time tick
                // count, and prepaid/postpaid columns default to 0.00 when a report does not carry
                // them.
                sqLite.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS [Z_REPORT] (" +
                            "ID INTEGER PRIMARY KEY, " +
                            "DATE INTEGER NOT NULL, " +
                            "BILLS INTEGER NOT NULL DEFAULT 0, " +
                            "SELL_BILLS INTEGER NOT NULL DEFAULT 0, " +
                            "SELL_CASH DECIMAL(18, 2) NOT NULL DEFAULT 0.00, " +
                            "SELL_CASHLESS DECIMAL(18, 2) NOT NULL DEFAULT 0.00, " +
                            "SELL_PREPAID DECIMAL(18, 2) NOT NULL DEFAULT 0.00, " +
                            "SELL_POSTPAID DECIMAL(18, 2) NOT NULL DEFAULT 0.00, " +
                            "SELL_RETURN_BILLS INTEGER NOT NULL DEFAULT 0, " +
                            "SELL_RETURN_CASH DECIMAL(18, 2) NOT NULL DEFAULT 0.00, " +
                            "SELL_RETURN_CASHLESS DECIMAL(18, 2) NOT NULL DEFAULT 0.00, " +
                            "SELL_RETURN_PREPAID DECIMAL(18, 2) NOT NULL DEFAULT 0.00, " +
                            "SELL_RETURN_POSTPAID DECIMAL(18, 2) NOT NULL DEFAULT 0.00, " +
                            "PURCHASE_BILLS INTEGER NOT NULL DEFAULT 0, " +
                            "PURCHASE_CASH DECIMAL(18, 2) NOT NULL DEFAULT 0.00, " +
                            "PURCHASE_CASHLESS DECIMAL(18, 2) NOT NULL DEFAULT 0.00, " +
                            "PURCHASE_PREPAID DECIMAL(18, 2) NOT NULL DEFAULT 0.00, " +
                            "PURCHASE_POSTPAID DECIMAL(18, 2) NOT NULL DEFAULT 0.00, " +
                            "PURCHASE_RETURN_BILLS INTEGER NOT NULL DEFAULT 0, " +
                            "PURCHASE_RETURN_CASH DECIMAL(18, 2) NOT NULL DEFAULT 0.00, " +
                            "PURCHASE_RETURN_CASHLESS DECIMAL(18, 2) NOT NULL DEFAULT 0.00, " +
                            "PURCHASE_RETURN_PREPAID DECIMAL(18, 2) NOT NULL DEFAULT 0.00, " +
                            "PURCHASE_RETURN_POSTPAID DECIMAL(18, 2) NOT NULL DEFAULT 0.00, " +
                            "DATA BLOB NOT NULL" +
                            ");"
                    );
                // The index on DATE serves the range query in GetShiftTotalReport.
                sqLite.ExecuteNonQuery("CREATE INDEX IF NOT EXISTS Z_REPORT_DATE ON [Z_REPORT] (DATE ASC);");
                init = true;
            }
        }

        /// <summary>
        /// Expects the record to hold the shift subtotals STLV with all four sections and the
        /// serial number, shift date and receipt count; the whole record is also kept serialized in
        /// DATA.
        /// </summary>
        public void AddZReport(FnRecord record)
        {
            InitIfNeeded();
            STLVField subTotal = record.GetSTLV(FnTag.ShiftSubTotalsCounters);
            STLVField sell = subTotal.GetSTLV(FnTag.IncomeCounters); // 1129
            STLVField sellReturn = subTotal.GetSTLV(FnTag.ReturnedEnteredCash); // 1130
            STLVField buy = subTotal.GetSTLV(FnTag.OutgoingCash); // 1131
            STLVField buyReturn = subTotal.GetSTLV(FnTag.ReturnedOutgoingCash); // 1132

            Dictionary<string, object> data = new Dictionary<string, object>();
            data["id"] = record.GetTLV(FnTag.SerialNumber).Value; // 1040
            // Storing file-time ticks makes dates compare as plain integers in SQL, matching the
            // ToFileTimeUtc bounds used when reading.
            data["date"] = ((DateTime)record.GetTLV(FnTag.ShiftDateTime).Value).ToFileTimeUtc(); // 1012
            data["bills"] = subTotal.GetTLV(FnTag.ReceiptNumber).Value; // 1134
            data["data"] = record.Serialize(true, true);

            // The prefixes become column names after ToUpper, e.g. "sell_return" plus "_cash"
            // gives SELL_RETURN_CASH.
            SectionToDatabase(data, "sell", sell);
            SectionToDatabase(data, "sell_return", sellReturn);
            SectionToDatabase(data, "purchase", buy);
            SectionToDatabase(data, "purchase_return", buyReturn);
            try
            {
                // Column list and parameter list come from the same key order, so each column
                // lines up with its "@key" parameter.
                string columns = string.Join(",", data.Keys.Select(t => t.ToUpper()));
                string values = string.Join(",", data.Keys.Select(t => "@" + t));

                sqLite.ExecuteNonQuery($"INSERT INTO [Z_REPORT] ({columns}) VALUES ({values});", data);
            }
            catch (SqliteException ex)
            {
                // 19 is SQLite's constraint-violation code; in that case the existing row for this
                // ID is overwritten, so adding the same report twice leaves a single row.
                if (ex.SqliteErrorCode == 19) // UNIQUE constraint failed
                {
                    // ID is left out of SET and used only in WHERE; prepaid or postpaid keys
                    // absent from this record leave their stored values as they were.
                    string set = string.Join(",", data.Keys.Where(t => !t.Equals("id")).Select(t => t.ToUpper() + " = @" + t));
                    sqLite.ExecuteNonQuery("UPDATE [Z_REPORT] SET " + set + " WHERE ID = @id", data);
                }
                else
                {
                    // Any other database error reaches the caller unchanged.
                    throw;
                }
            }
        }

        /// <summary>
        /// Removes every stored report, so later range totals start from empty.
        /// </summary>
        public void CloseFN()
        {
            sqLite.ExecuteNonQuery("DELETE FROM Z_REPORT;");
        }

        /// <summary>
        /// Reads one counter section into data under "&lt;name&gt;_..." keys; bills, cash and
        /// cashless must be present, while prepaid and postpaid are written only when the section
        /// has them.
        /// </summary>
        private void SectionToDatabase(Dictionary<string, object> data, string name, STLVField section)
        {
            data[name + "_bills"] = (uint)section.GetTLV(FnTag.EnteredReceiptNumber).Value;// 1135
            data[name + "_cash"] = ((BigInteger)section.GetTLV(FnTag.EnteredCash).Value).toMoneyDecimal();// 1136
            data[name + "_cashless"] = ((BigInteger)section.GetTLV(FnTag.EnteredCashless).Value).toMoneyDecimal();// 1138
            if (section.HasField(FnTag.EnteredPrepaid)) // 1218
            {
                data[name + "_prepaid"] = ((BigInteger)section.GetTLV(FnTag.EnteredPrepaid).Value).toMoneyDecimal();
            }
            if (section.HasField(FnTag.EnteredCredit)) // 1219
            {
                data[name + "_postpaid"] = ((BigInteger)section.GetTLV(FnTag.EnteredCredit).Value).toMoneyDecimal();
            }
        }

        /// <summary>
        /// Adds every counter this class totals, each at zero, so SectionFromDatabase can read them
        /// back with GetTLV and add to them.
        /// </summary>
        private STLVField SetupSection(STLVField section)
        {
            section.Add(TLVField.Make(FnTag.EnteredReceiptNumber, 0u));// 1135
            section.Add(TLVField.Make(FnTag.EnteredBonus, BigInteger.Zero));// 1201
            section.Add(TLVField.Make(FnTag.EnteredCash, BigInteger.Zero));// 1136
            section.Add(TLVField.Make(FnTag.EnteredCashless, BigInteger.Zero));// 1138
            section.Add(TLVField.Make(FnTag.EnteredPrepaid, BigInteger.Zero));// 1218
            section.Add(TLVField.Make(FnTag.EnteredCredit, BigInteger.Zero));// 1219
            return section;
        }

        /// <summary>
        /// Adds one row's values for a section onto the running totals already in that section; row
        /// keys are upper-cased to match the column names returned by SELECT *.
        /// </summary>
        private void SectionFromDatabase(IDictionary<string, object> data, string name, STLVField section)
        {
            var bills = section.GetTLV(FnTag.EnteredReceiptNumber); // 1135
            var cash = section.GetTLV(FnTag.EnteredCash); // 1136
            var cashless = section.GetTLV(FnTag.EnteredCashless); // 1138
            var prepaid = section.GetTLV(FnTag.EnteredPrepaid); // 1218
            var postpaid = section.GetTLV(FnTag.EnteredCredit); // 1219
            section.Put(TLVField.Make(FnTag.EnteredReceiptNumber, Convert.ToUInt32(data[(name + "_bills").ToUpper()]) + (uint)bills.Value));
            section.Put(TLVField.Make(FnTag.EnteredCash, Helper.createMoney(Convert.ToDecimal(data[(name + "_cash").ToUpper()])) + (BigInteger)cash.Value));
            section.Put(TLVField.Make(FnTag.EnteredCashless, Helper.createMoney(Convert.ToDecimal(data[(name + "_cashless").ToUpper()])) + (BigInteger)cashless.Value));
            section.Put(TLVField.Make(FnTag.EnteredPrepaid, Helper.createMoney(Convert.ToDecimal(data[(name + "_prepaid").ToUpper()])) + (BigInteger)prepaid.Value));
            section.Put(TLVField.Make(FnTag.EnteredCredit, Helper.createMoney(Convert.ToDecimal(data[(name + "_postpaid").ToUpper()])) + (BigInteger)postpaid.Value));
            // EnteredBonus is recomputed as the sum of every other BigInteger field in the
            // section, i.e. cash, cashless, prepaid and credit; the receipt count is a uint and is
            // skipped. E.g. cash 100 and cashless 50 give 150.
            section.Put(TLVField.Make(FnTag.EnteredBonus, (BigInteger)section.Fields.OfType<TLVField>().Where(f => f.Tag != FnTag.EnteredBonus && f.Value is BigInteger).Sum(t => (long)(BigInteger)t.Value)));
        }

        /// <summary>
        /// Both bounds are inclusive and are compared as UTC file-time ticks, the same form
        /// AddZReport stores.
        /// </summary>
        public STLVField GetShiftTotalReport(DateTime dateStart, DateTime dateEnd)
        {
            var rs = sqLite.ExecuteQuery("SELECT * FROM [Z_REPORT] WHERE date >= @dateStart AND date <= @dateEnd",
                            new Dictionary<string, object> { { "dateStart", dateStart.ToFileTimeUtc() }, { "dateEnd", dateEnd.ToFileTimeUtc() } }); // вытаскиваем все за период
            var output = STLVField.Make(FnTag.ShiftSummaryCounters); // 1157
            var sell = SetupSection(STLVField.Make(FnTag.IncomeCounters)); // 1129
            var sellReturn = SetupSection(STLVField.Make(FnTag.ReturnedEnteredCash)); // 1130
            var buy = SetupSection(STLVField.Make(FnTag.OutgoingCash)); // 1131
            var buyReturn = SetupSection(STLVField.Make(FnTag.ReturnedOutgoingCash)); // 1132
            // The total receipt count is summed separately because it sits at the top level, not
            // inside a section.
            uint bills = 0;
            // With no matching rows every counter stays at the zero SetupSection gave it.
            foreach (var row in rs)
            {
                bills += Convert.ToUInt32(row["BILLS"]);
                SectionFromDatabase(row, "sell", sell);
                SectionFromDatabase(row, "sell_return", sellReturn);
                SectionFromDatabase(row, "purchase", buy);
                SectionFromDatabase(row, "purchase_return", buyReturn);
            }
            TLVField billsTLV = TLVField.Make(FnTag.ReceiptNumber, bills); // 1134
            output.Add(billsTLV);
            output.Add(sell);
            output.Add(sellReturn);
            output.Add(buy);
            output.Add(buyReturn);
            // The filled summary is returned wrapped as the single child of a second
            // ShiftSummaryCounters STLV.
            return STLVField.Make(FnTag.ShiftSummaryCounters).Add(output);
        }
    }
}
