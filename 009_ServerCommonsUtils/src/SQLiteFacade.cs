/*
 * Runs parameterized SQL against a file named db.sqlite under a base directory and converts the
 * results. Each call normally opens its own connection and disposes it afterwards. While the
 * calling thread is inside ExecuteInTransactionScope, the calls reuse that thread's connection and
 * transaction, so everything the scope's action runs commits or rolls back together. Scalars come
 * back as the requested type, with integer and decimal conversion. Query rows become dictionaries
 * keyed by column name, either collected into a list or passed one by one to a callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace ServerCommons.Utils
{
    public class SQLiteFacade : IDisposable
    {
        private readonly string basePath;
        private readonly string password;
        private readonly bool pooling;

        /// <summary>
        /// Thread-local, so a transaction scope on one thread never lends its connection to
        /// commands from another; both stay null outside a scope.
        /// </summary>
        private readonly ThreadLocal<SqliteConnection> currentConnection = new ThreadLocal<SqliteConnection>();
        private readonly ThreadLocal<SqliteTransaction> currentTransaction = new ThreadLocal<SqliteTransaction>();

        public SQLiteFacade(string basePath, string password = null, bool pooling = true)
        {
            this.basePath = basePath;
            this.password = password;
            this.pooling = pooling;

            // Only the directory is created here; the database file is first touched when a
            // command opens a connection.
            if (!Directory.Exists(basePath))
            {
                Directory.CreateDirectory(basePath);
            }
        }

        private SqliteConnection CreateConnection()
        {
            // Backslashes become forward slashes, e.g. C:\data gives Data
            // Source=C:/data/db.sqlite; Password is included only when non-empty, and Pooling is
            // written as True or False.
            var cs = string.IsNullOrEmpty(password)
                ? $"Data Source={(basePath.Replace("\\", "/"))}/db.sqlite;Pooling={pooling};"
                : $"Data Source={(basePath.Replace("\\", "/"))}/db.sqlite;Password={password};Pooling={pooling};";

            var connection = new SqliteConnection(cs);
            connection.Open();

            return connection;
        }

        private SqliteCommand GetCommandInternal(SqliteConnection connection, string query, IDictionary<string, object> param)
        {
            SqliteCommand cmd = connection.CreateCommand();

            cmd.CommandText = query;

            if (param != null)
            {
                foreach (var kv in param)
                {
                    // Null values are bound as DBNull.Value so they reach SQLite as NULL; keys are
                    // used unchanged as parameter names.
                    cmd.Parameters.AddWithValue(kv.Key, kv.Value ?? DBNull.Value);
                }
            }

            // Inside a scope the command must carry the connection's pending transaction, or
            // Microsoft.Data.Sqlite refuses to execute it.
            if (currentTransaction.Value != null)
            {
                cmd.Transaction = currentTransaction.Value;
            }

            return cmd;
        }

        private SqliteCommand GetCommand(SqliteConnection connection, string query, IDictionary<string, object> param)
        {
            return GetCommandInternal(connection, query, param);
        }

        /// <summary>
        /// Opens a private connection only when no scope connection exists; the finally disposes
        /// only that private one, leaving a scope connection open for the scope's later commands.
        /// </summary>
        private T ExecuteSqlCommand<T>(string query, IDictionary<string, object> param, Func<SqliteCommand, object> func)
        {
            SqliteConnection connection = null;
            try
            {
                if (this.currentConnection.Value == null)
                {
                    connection = CreateConnection();
                }

                using (SqliteCommand cmd = GetCommand((this.currentConnection.Value ?? connection), query, param))
                {
                    var result = func(cmd);

                    // SQLite returns integers as long, so a direct unbox to int would throw; e.g.
                    // ExecuteScalar<int> over COUNT(*) receives 5L and Convert.ToInt32 yields 5,
                    // and a null result yields 0.
                    if (typeof(T) == typeof(decimal))
                    {
                        return (T)(object)Convert.ToDecimal(result);
                    }
                    else if (typeof(T) == typeof(long))
                    {
                        return (T)(object)Convert.ToInt64(result);
                    }
                    else if (typeof(T) == typeof(int))
                    {
                        return (T)(object)Convert.ToInt32(result);
                    }

                    // Any other T must match the returned object's exact type or the cast throws.
                    return (T)result;
                }
            }
            finally
            {
                connection?.Dispose();
            }
        }

        public int ExecuteNonQuery(string data, IDictionary<string, object> param = null)
        {
            return ExecuteSqlCommand<int>(data, param, c => c.ExecuteNonQuery());
        }

        public T ExecuteScalar<T>(string data, IDictionary<string, object> param)
        {
            return ExecuteSqlCommand<T>(data, param, c => c.ExecuteScalar());
        }

        public List<IDictionary<string, object>> ExecuteQuery(string data, IDictionary<string, object> param = null)
        {
            // Column names are read once and reused for every row; duplicate names keep the last
            // column's value, and SQL NULLs appear as DBNull.Value.
            return ExecuteSqlCommand<List<IDictionary<string, object>>>(data, param, (c) =>
            {
                using (var reader = c.ExecuteReader())
                {
                    var columns = new List<string>();
                    var rows = new List<IDictionary<string, object>>();

                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        columns.Add(reader.GetName(i));
                    }

                    while (reader.Read())
                    {
                        var current = new Dictionary<string, object>();
                        for (int i = 0; i < columns.Count; i++)
                        {
                            current[columns[i]] = reader.GetValue(i);
                        }

                        rows.Add(current);
                    }

                    return rows;
                }
            });
        }

        /// <summary>
        /// Rows are handed to the action one at a time while the reader and connection are open, so
        /// nothing is collected; the returned null only satisfies ExecuteSqlCommand.
        /// </summary>
        public void ExecuteReader(string data, IDictionary<string, object> param, Action<IDictionary<string, object>> action)
        {
            ExecuteSqlCommand<List<IDictionary<string, object>>>(data, param, (c) =>
            {
                using (var reader = c.ExecuteReader())
                {
                    var columns = new List<string>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        columns.Add(reader.GetName(i));
                    }

                    while (reader.Read())
                    {
                        var current = new Dictionary<string, object>();
                        for (int i = 0; i < columns.Count; i++)
                        {
                            current[columns[i]] = reader.GetValue(i);
                        }

                        action(current);
                    }
                }

                return null;
            });
        }

        /// <summary>
        /// Commits if the action returns and rolls back and rethrows if it throws; only commands
        /// issued on this same thread during the action join the transaction.
        /// </summary>
        public void ExecuteInTransactionScope(Action action)
        {
            try
            {
                using (var connection = this.currentConnection.Value = CreateConnection())
                {
                    using (var transaction = this.currentTransaction.Value = connection.BeginTransaction())
                    {
                        try
                        {
                            action();
                            transaction.Commit();
                        }
                        catch
                        {
                            transaction.Rollback();
                            throw;
                        }
                    }
                }
            }
            finally
            {
                // Clearing both values after they are disposed makes later calls on this thread
                // open their own connections instead of reusing closed ones.
                this.currentTransaction.Value = null;
                this.currentConnection.Value = null;
            }
        }

        /// <summary>
        /// Holds nothing to release, since each connection is disposed by the call or scope that
        /// opened it.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
