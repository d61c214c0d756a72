/*
 * Runs SQL Server commands and returns a DataSet, a row count or a scalar, either on a fresh
 * connection built from a connection string or inside an existing transaction. Every public
 * overload passes its work to a chain of generic Execute methods. The connection-string path opens
 * and disposes its own connection, and the transaction path reuses the transaction's connection.
 * Both end in one method that builds the command, attaches the parameters and runs the delegate
 * the caller supplied.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Telrino.Common.Data
{
    public static class SqlHelper
    {
        public static DataSet ExecuteDataset(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            return Execute(connectionString, commandType, commandText, commandParameters, Fill);
        }

        /// <summary>
        /// Runs on the wrapped SqlTransaction, whose connection must already be open, because
        /// nothing here opens it or commits it.
        /// </summary>
        public static DataSet ExecuteDataset(TransactionHelper transaction, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            return Execute(transaction.Transaction, commandType, commandText, commandParameters, Fill);
        }

        public static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            return Execute(connectionString, commandType, commandText, commandParameters, cmd => cmd.ExecuteNonQuery());
        }

        public static int ExecuteNonQuery(TransactionHelper transaction, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            return Execute(transaction.Transaction, commandType, commandText, commandParameters, cmd => cmd.ExecuteNonQuery());
        }

        public static object ExecuteScalar(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            return Execute(connectionString, commandType, commandText, commandParameters, cmd => cmd.ExecuteScalar());
        }

        public static object ExecuteScalar(TransactionHelper transaction, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            return Execute(transaction.Transaction, commandType, commandText, commandParameters, cmd => cmd.ExecuteScalar());
        }

        /// <summary>
        /// The adapter adds one table to the DataSet for each result set the command returns.
        /// </summary>
        private static DataSet Fill(SqlCommand cmd)
        {
            var ds = new DataSet();
            using (var da = new SqlDataAdapter(cmd))
            {
                da.Fill(ds);
            }
            return ds;
        }

        private static T Execute<T>(string connectionString, CommandType commandType, string commandText, SqlParameter[] commandParameters, Func<SqlCommand, T> execute)
        {
            // The connection is disposed once the delegate returns, so each delegate must hand
            // back a complete result (DataSet, count or scalar) rather than a reader.
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                // A null transaction runs the command outside any transaction.
                return Execute(conn, null, commandType, commandText, commandParameters, execute);
            }
        }

        private static T Execute<T>(SqlTransaction transaction, CommandType commandType, string commandText, SqlParameter[] commandParameters, Func<SqlCommand, T> execute)
        {
            return Execute(transaction.Connection, transaction, commandType, commandText, commandParameters, execute);
        }

        private static T Execute<T>(SqlConnection connection, SqlTransaction transaction, CommandType commandType, string commandText, SqlParameter[] commandParameters, Func<SqlCommand, T> execute)
        {
            using (var cmd = new SqlCommand(commandText, connection, transaction) { CommandType = commandType })
            {
                // A null array skips this step, and an empty params array adds nothing.
                if (commandParameters != null)
                    cmd.Parameters.AddRange(commandParameters);
                return execute(cmd);
            }
        }
    }
}
