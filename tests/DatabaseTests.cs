/*
 * Checks EasyUploaderClient against a fresh TestDatabase. One test checks the version value it
 * reads. The other two check that its first use creates the ZZZ_SOLVONIX_PO table with a DOKUMENT
 * column, or adds that column to an existing table that lacks it.
 */
namespace EasyUploader.Tests {
    using EasyUploader.Client;
    using Xunit;

    public class DatabaseTests
    {
        [Fact]
        public void GetDbVersionReadsTheEasyUploaderRow()
        {
            using (var database = new TestDatabase())
            using (var client = new EasyUploaderClient(database.Context))
            {
                // A row of another DB_TYP is added, so a query that took any row at all would be
                // caught; the expected value stays 1.0.
                database.Execute("INSERT INTO DANE_BAZY (DB_TYP, DB_WERSJA) VALUES ('XX', '9.9')");

                Assert.Equal("1.0", client.GetDbVersion());
            }
        }

        [Fact]
        public void FirstUseCreatesImportMarkTableWithDocumentColumn()
        {
            using (var database = new TestDatabase())
            {
                using (var client = new EasyUploaderClient(database.Context))
                {
                    // Only this first use matters here; the insert after the client is disposed
                    // fails unless the DOKUMENT column exists.
                    client.GetDbVersion();
                }

                database.Execute("INSERT INTO ZZZ_SOLVONIX_PO (ORDER_ID, DOKUMENT) VALUES (1, 'FV 1')");
                Assert.Equal("FV 1", database.Query("SELECT DOKUMENT FROM ZZZ_SOLVONIX_PO")[0]["DOKUMENT"]);
            }
        }

        [Fact]
        public void FirstUseAddsMissingDocumentColumn()
        {
            using (var database = new TestDatabase())
            {
                // The table is created first without DOKUMENT and with one row, so the test shows
                // that the column is added and that the existing row is kept with DOKUMENT NULL.
                database.Execute("CREATE TABLE ZZZ_SOLVONIX_PO (order_id INTEGER NOT NULL, ts VARCHAR(50))", "INSERT INTO ZZZ_SOLVONIX_PO (order_id) VALUES (7)");

                using (var client = new EasyUploaderClient(database.Context))
                {
                    client.GetDbVersion();
                }

                var rows = database.Query("SELECT ORDER_ID, DOKUMENT FROM ZZZ_SOLVONIX_PO");
                Assert.Single(rows);
                Assert.Equal(7, rows[0]["ORDER_ID"]);
                Assert.Equal(System.DBNull.Value, rows[0]["DOKUMENT"]);
            }
        }
    }
}
