/*
 * Wraps one Firebird connection, opened in the constructor, and runs SQL text on it. Query,
 * GetValue, Execute, ExecuteBinary and ExecuteAndGetID all build their command through
 * CreateCommand, which attaches whatever transaction is current. BeginTransaction stores a
 * transaction in the shared field until CommitTransaction or RollbackTransaction clears it, so
 * every statement issued in between joins it. The static helpers build SQL text from values:
 * Escape doubles quotes, ToSqlLiteral writes one value as a literal, and the two Dictionary
 * helpers join literals into an INSERT column and value list or an UPDATE SET list.
 */
namespace EasyUploader.Client {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using FirebirdSql.Data.FirebirdClient;

    /// <summary>
    /// Firebird access for EasyUploaderClient. A statement outside BeginTransaction and
    /// CommitTransaction or RollbackTransaction commits on its own.
    /// </summary>
    public class FbClient : System.IDisposable
    {
        /// <summary>
        /// Opened once for the object's whole life and closed only by Dispose.
        /// </summary>
        private FbConnection connection;
        /// <summary>
        /// Null while no transaction is open; CreateCommand passes it on as it is.
        /// </summary>
        private FbTransaction transaction;

        public FbClient(Context context)
        {
            connection = new FbConnection(context.ConnectionString);
            connection.Open();
        }

        private FbCommand CreateCommand(string sql)
        {
            // The transaction field is read when the command is created, so only commands made
            // after BeginTransaction join that transaction.
            return new FbCommand(sql, connection, transaction);
        }

        /// <summary>
        /// Rows keyed by the column names the server gives, NULL as DBNull. A name given twice
        /// keeps the last value.
        /// </summary>
        public List<Dictionary<string, object>> Query(string sql)
        {
            var rows = new List<Dictionary<string, object>>();
            using (var command = CreateCommand(sql))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new Dictionary<string, object>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        row[reader.GetName(i)] = reader.GetValue(i);
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        /// <summary>
        /// The first column of the first row, or default(T) when there is no row or it is NULL.
        /// </summary>
        public T GetValue<T>(string sql)
        {
            using (var command = CreateCommand(sql))
            {
                // ExecuteScalar gives null when there is no row and DBNull for a NULL column;
                // Coalesce maps both to default(T) and converts other types, for example a BIGINT
                // count to int.
                return Coalesce<T>(command.ExecuteScalar(), default(T));
            }
        }

        public void Execute(string sql)
        {
            using (var command = CreateCommand(sql))
            {
                command.ExecuteNonQuery();
            }
        }

        public void ExecuteBinary(string sql, byte[] bytes)
        {
            using (var command = CreateCommand(sql))
            {
                // The SQL must name the parameter @BIN, so the bytes go as a binary parameter and
                // are never written into the SQL text.
                command.Parameters.Add("@BIN", FbDbType.Binary).Value = bytes;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs an INSERT ... RETURNING and returns the new row's field.
        /// </summary>
        public int ExecuteAndGetID(string sql, string field)
        {
            using (var command = CreateCommand(sql))
            {
                // The value is the first column of the first row, which for INSERT ... RETURNING
                // is the returned column, converted to int.
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        public void BeginTransaction()
        {
            // Only one transaction exists at a time: a second call before commit or rollback
            // replaces the field.
            transaction = connection.BeginTransaction();
        }

        public void CommitTransaction()
        {
            // BeginTransaction must have run first, because with the field null this call throws;
            // clearing the field afterwards makes later commands commit on their own again.
            transaction.Commit();
            transaction = null;
        }

        public void RollbackTransaction()
        {
            // Same precondition as CommitTransaction; the cleared field ends the transaction for
            // later commands.
            transaction.Rollback();
            transaction = null;
        }

        public static T Coalesce<T>(object value, T fallback)
        {
            if (value == null || value is DBNull)
            {
                return fallback;
            }
            if (value is T)
            {
                return (T)value;
            }
            // Other types are converted in invariant culture: an Int64 5 with T int gives 5, and
            // the string "1.5" with T decimal gives 1.5 on any machine; a value that cannot be
            // converted throws.
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public static string Escape(string value)
        {
            // Doubles each single quote so the value can sit inside '...': it's becomes it''s;
            // null stays null.
            return value?.Replace("'", "''");
        }

        public static string DictionaryToInsertValues(Dictionary<string, object> values)
        {
            // Keys and Values enumerate in the same order, so each column lines up with its
            // literal: {ID: 1, NAME: "a"} gives (ID, NAME) VALUES (1, 'a').
            return "(" + String.Join(", ", values.Keys) + ") VALUES (" + String.Join(", ", values.Values.Select(ToSqlLiteral)) + ")";
        }

        public static string DictionaryToSet(Dictionary<string, object> values)
        {
            // {ID_SEKCJA: 2, NR: null} gives ID_SEKCJA = 2, NR = NULL.
            return String.Join(", ", values.Select(kv => kv.Key + " = " + ToSqlLiteral(kv.Value)));
        }

        private static string ToSqlLiteral(object value)
        {
            if (value == null || value is DBNull)
            {
                return "NULL";
            }
            // Numbers are written in invariant culture, everything else as a quoted string.
            var type_code = Type.GetTypeCode(value.GetType());
            // The TypeCode range SByte through Decimal covers the integer types, Single, Double
            // and Decimal, so 1.5m gives 1.5 unquoted; Boolean, Char and DateTime lie outside it
            // and are quoted, for example true gives 'True'.
            if (type_code >= TypeCode.SByte && type_code <= TypeCode.Decimal)
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            return "'" + Escape(Convert.ToString(value, CultureInfo.InvariantCulture)) + "'";
        }

        public void Dispose()
        {
            // Any open transaction is disposed before the connection it belongs to.
            transaction?.Dispose();
            connection.Dispose();
        }
    }
}
