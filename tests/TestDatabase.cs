/*
 * Builds a throwaway Firebird database for each test. The constructor creates a uniquely named
 * file, runs the schema script copied beside the test assembly, and exposes a Context with one
 * account. Execute and Query each open a short-lived FbClient through that Context, and Dispose
 * drops the database.
 */
namespace EasyUploader.Tests {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Broker.BrokerTypes;
    using EasyUploader.Client;
    using FirebirdSql.Data.FirebirdClient;
    using FirebirdSql.Data.Isql;

    /// <summary>
    /// A fresh database made from stubs/database.sql on the local Firebird server, dropped on
    /// Dispose. The credentials come from ISC_USER and ISC_PASSWORD, as .ci/run sets them.
    /// </summary>
    public class TestDatabase : IDisposable
    {
        public Context Context { get; }

        public TestDatabase()
        {
            // A fresh GUID in the file name keeps concurrent tests from sharing a database.
            var path = Path.Combine(Path.GetTempPath(), $"eu-test-{Guid.NewGuid():N}.fdb");
            // Pooling is off so that no pooled connection keeps the database attached when Dispose
            // drops it. The user falls back to SYSDBA when ISC_USER is unset.
            var connection_string = $"User={Environment.GetEnvironmentVariable("ISC_USER") ?? "SYSDBA"};Password={Environment.GetEnvironmentVariable("ISC_PASSWORD")};Database=localhost:{path};Charset=UTF8;Pooling=false";
            FbConnection.CreateDatabase(connection_string);

            var script = new FbScript(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "database.sql")));
            // Parse splits the script into statements before the batch can run them.
            script.Parse();
            using (var connection = new FbConnection(connection_string))
            {
                connection.Open();
                var batch = new FbBatchExecution(connection);
                batch.AppendSqlStatements(script);
                batch.Execute();
            }

            Context = new Context
            {
                ConnectionString = connection_string,
                Accounts = new List<IdNamePair> { new IdNamePair("1", "sprzedawca") }
            };
        }

        /// <summary>
        /// All statements share one client and run in the given order.
        /// </summary>
        public void Execute(params string[] statements)
        {
            using (var db = new FbClient(Context))
            {
                foreach (var sql in statements)
                {
                    db.Execute(sql);
                }
            }
        }

        public List<Dictionary<string, object>> Query(string sql)
        {
            using (var db = new FbClient(Context))
            {
                return db.Query(sql);
            }
        }

        public void Dispose()
        {
            FbConnection.DropDatabase(Context.ConnectionString);
        }
    }
}
