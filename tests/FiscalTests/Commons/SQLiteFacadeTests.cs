/*
 * Checks the SQLite facade's parameterized statements, typed scalar reads and transaction
 * rollback, each in a fresh database under a unique temp folder. The first test expects the facade
 * to create a file named db.sqlite in the folder it is given.
 */
using ServerCommons.Utils;
using Xunit;

namespace FiscalTests.Commons
{
    public class SQLiteFacadeTests
    {
        [Fact]
        public void StoresAndQueriesRowsWithParameters()
        {
            // A new GUID per run gives an empty folder, so no table from an earlier run exists.
            string folder = Path.Combine(Path.GetTempPath(), "sqlite-" + Guid.NewGuid());
            using (var db = new SQLiteFacade(folder))
            {
                db.ExecuteNonQuery("CREATE TABLE ITEMS (ID INTEGER PRIMARY KEY, NAME TEXT, PRICE NUMERIC)");
                // The name holds a quote and an SQL fragment; passed as a parameter it must be
                // stored verbatim, and the table must still exist for the query below.
                db.ExecuteNonQuery("INSERT INTO ITEMS (NAME, PRICE) VALUES (@name, @price)",
                    new Dictionary<string, object> { { "name", "Хлеб'; DROP TABLE ITEMS; --" }, { "price", 12.5m } });
                db.ExecuteNonQuery("INSERT INTO ITEMS (NAME, PRICE) VALUES (@name, @price)",
                    new Dictionary<string, object> { { "name", "Молоко" }, { "price", 60m } });

                // Both prices, 12.5 and 60, are above 10, so two rows are expected, in insertion
                // order by ID.
                var rows = db.ExecuteQuery("SELECT NAME, PRICE FROM ITEMS WHERE PRICE > @min ORDER BY ID",
                    new Dictionary<string, object> { { "min", 10 } });
                Assert.Equal(2, rows.Count);
                Assert.Equal("Хлеб'; DROP TABLE ITEMS; --", rows[0]["NAME"]);
                Assert.Equal(60m, db.ExecuteScalar<decimal>("SELECT PRICE FROM ITEMS WHERE NAME = @n",
                    new Dictionary<string, object> { { "n", "Молоко" } }));
            }

            Assert.True(File.Exists(Path.Combine(folder, "db.sqlite")));
        }

        [Fact]
        public void TransactionScopeRollsBackOnError()
        {
            using var db = new SQLiteFacade(Path.Combine(Path.GetTempPath(), "sqlite-" + Guid.NewGuid()));
            db.ExecuteNonQuery("CREATE TABLE T (V INTEGER)");

            // ThrowsAny accepts the thrown exception or any type it may be wrapped in on the way
            // out of the scope.
            Assert.ThrowsAny<Exception>(() => db.ExecuteInTransactionScope(() =>
            {
                db.ExecuteNonQuery("INSERT INTO T (V) VALUES (1)");
                throw new InvalidOperationException("fail");
            }));

            // COUNT returns a 64-bit integer, hence long; zero rows means the insert inside the
            // failed scope was rolled back.
            Assert.Equal(0L, db.ExecuteScalar<long>("SELECT COUNT(*) FROM T", null));
        }
    }
}
