/*
 * Exposes SQL execution, mail sending and caller-driven transactions as SOAP web methods. Every
 * method first compares the caller's public and private tokens with values the constructor takes
 * from HttpContext items or Application state. Non-transactional calls use the instance's
 * connection string. The Txn calls instead look up a TransactionHelper in the application-wide
 * dictionary by a caller-chosen Guid. The expected order is ExecuteBeginTransaction, then any
 * number of Txn calls, then commit or rollback, which removes the entry and closes its connection.
 * Parameter arrays travel by ref so that output values reach the client.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Web;
using System.Web.Services;
using Telrino.Common.Data;
using Telrino.OnTime.DataLayer;
using SqlParameter = Telrino.Common.Data.WebService.SqlParameter;

namespace OnTimeRemoteServer
{
    [WebService(Namespace="http://telrino.com/ontime/webservices/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class OnTimeRemote : WebService
    {
        private readonly string _connectionString;
        private readonly Guid _publicToken;
        private readonly Guid _privateToken;
        /// <summary>
        /// Shared across all instances and requests. An entry lives from ExecuteBeginTransaction
        /// until commit or rollback removes it.
        /// </summary>
        private readonly Dictionary<Guid, TransactionHelper> _transactions;
        private readonly object _transactionsLock;

        /// <summary>
        /// Per-request HttpContext items override the application values. A HostedConnectionString
        /// item that is null or not a string is ignored, and so is a HostedSecurityToken that is
        /// not a boxed Guid.
        /// </summary>
        public OnTimeRemote()
        {
            // pull in our server only things
            _privateToken = (Guid)Application["PrivateSecurityToken"];
            _transactions = (Dictionary<Guid, TransactionHelper>)Application["OnTimeRemoteTransactions"];
            _transactionsLock = Application["OnTimeRemoteTransactionsLock"];

            // see if the configurable utility wants us to override the default settings
            var ctx = HttpContext.Current;
            if(ctx != null) {
                if (ctx.Items.Contains("HostedConnectionString")) {
                    var tmp = ctx.Items["HostedConnectionString"] as string;
                    if (tmp != null) 
                        _connectionString = tmp;
                }
                if (ctx.Items.Contains("HostedSecurityToken") && ctx.Items["HostedSecurityToken"] is Guid ) {
                    _publicToken = (Guid)ctx.Items["HostedSecurityToken"];
                }
            }

            // load this instance's version of our settings, good for per url settings changes
            if(_publicToken == Guid.Empty)
                _publicToken = (Guid)Application["PublicSecurityToken"];
            // An empty string from the context item also falls back to the application connection
            // string.
            if(string.IsNullOrEmpty(_connectionString))
                _connectionString = Application["OnTimeRemoteConString"].ToString();
        }

        /// <summary>
        /// Returns false when Mail.CreateInstance yields null; otherwise returns whatever SendEmail
        /// reports.
        /// </summary>
        [WebMethod]
        public bool SendMail(Guid publicToken, Guid privateToken, MailMessage message, bool useQueue) {
            CheckSecurity(publicToken, privateToken);
            var m = Mail.CreateInstance();
            if (m == null)
                return false;
            return m.SendEmail(message, useQueue);
        }

        [WebMethod]
        public byte[] ExecuteDataSet(Guid publicToken, Guid privateToken, CommandType commandType,
                                     string commandText, ref SqlParameter[] commandParameters)
        {
            CheckSecurity(publicToken, privateToken);
            // Converts the wire parameters to provider parameters. The copy-back two lines later
            // must follow execution, because only then do the output values exist.
            var prms = SqlParameter.ConvertParameters(commandParameters);
            using (var ds = SqlHelper.ExecuteDataset(_connectionString, commandType, commandText, prms))
            {
                SqlParameter.ConvertParameters(commandParameters, prms);
                // The DataSet is returned as compressed bytes; the using block disposes it after
                // compression.
                return CompressionUtils.CompressDataSet(ds);
            }
        }

        [WebMethod]
        public byte[] ExecuteDataSetTxn(Guid publicToken, Guid privateToken, Guid transactionID, CommandType commandType, string commandText, ref SqlParameter[] commandParameters)
        {
            CheckSecurity(publicToken, privateToken);
            TransactionHelper th;
            lock (_transactionsLock)
            {
                // Only the dictionary lookup is locked. An unknown ID throws
                // ArgumentOutOfRangeException, which is not caught here and reaches the caller as
                // a fault.
                if (!_transactions.TryGetValue(transactionID, out th))
                {
                    throw new System.ArgumentOutOfRangeException("transactionID");
                }
            }
            var prms = SqlParameter.ConvertParameters(commandParameters);
            DataSet ds = null;
            try
            {
                // The command runs outside the lock, so the lock guards only the dictionary and
                // not the transaction itself.
                ds = SqlHelper.ExecuteDataset(th, commandType, commandText, prms);
                SqlParameter.ConvertParameters(commandParameters, prms);
                return CompressionUtils.CompressDataSet(ds);
            }
            finally
            {
                // Disposes the DataSet even when copy-back or compression throws.
                if (ds != null)
                    ds.Dispose();
            }
        }

        [WebMethod]
        public int ExecuteNonQuery(Guid publicToken, Guid privateToken, CommandType commandType,
                                   string commandText, ref SqlParameter[] commandParameters)
        {
            CheckSecurity(publicToken, privateToken);
            var prms = SqlParameter.ConvertParameters(commandParameters);
            var retval = SqlHelper.ExecuteNonQuery(_connectionString, commandType, commandText, prms);
            SqlParameter.ConvertParameters(commandParameters, prms);
            return retval;
        }

        [WebMethod]
        public int ExecuteNonQueryTxn(Guid publicToken, Guid privateToken, Guid transactionID, CommandType commandType, string commandText, ref SqlParameter[] commandParameters)
        {
            CheckSecurity(publicToken, privateToken);
            TransactionHelper th;
            lock (_transactionsLock)
            {
                if (!_transactions.TryGetValue(transactionID, out th))
                {
                    throw new System.ArgumentOutOfRangeException("transactionID");
                }
            }
            var prms = SqlParameter.ConvertParameters(commandParameters);
            var retval = SqlHelper.ExecuteNonQuery(th, commandType, commandText, prms);
            SqlParameter.ConvertParameters(commandParameters, prms);
            return retval;
        }

        [WebMethod]
        public object ExecuteScalar(Guid publicToken, Guid privateToken, CommandType commandType,
                                    string commandText, ref SqlParameter[] commandParameters)
        {
            CheckSecurity(publicToken, privateToken);
            var prms = SqlParameter.ConvertParameters(commandParameters);
            var retval = SqlHelper.ExecuteScalar(_connectionString, commandType, commandText, prms);
            SqlParameter.ConvertParameters(commandParameters, prms);
            // DBNull is turned into null so the client receives a plain null.
            if(retval == System.DBNull.Value)
                retval = null;
            return retval;
        }

        [WebMethod]
        public object ExecuteScalarTxn(Guid publicToken, Guid privateToken, Guid transactionID, CommandType commandType, string commandText, ref SqlParameter[] commandParameters)
        {
            CheckSecurity(publicToken, privateToken);
            TransactionHelper th;
            lock (_transactionsLock)
            {
                if (!_transactions.TryGetValue(transactionID, out th))
                {
                    throw new System.ArgumentOutOfRangeException("transactionID");
                }
            }
            var prms = SqlParameter.ConvertParameters(commandParameters);
            var retval = SqlHelper.ExecuteScalar(th, commandType, commandText, prms);
            SqlParameter.ConvertParameters(commandParameters, prms);
            if(retval == System.DBNull.Value)
                retval = null;
            return retval;
        }

        [WebMethod]
        public bool ExecuteBeginTransaction(Guid publicToken, Guid privateToken, Guid transactionID)
        {
            // CheckSecurity sits outside the try, so a token mismatch throws instead of returning
            // false.
            CheckSecurity(publicToken, privateToken);
            try
            {
                // The connection stays open after this method returns. It is closed only by
                // ExecuteCommitTransaction or ExecuteRollbackTransaction.
                var conn = new SqlConnection(_connectionString);
                conn.Open();
                TransactionHelper th;
                try
                {
                    th = new TransactionHelper(_connectionString, conn.BeginTransaction(), transactionID);
                    lock (_transactionsLock)
                    {
                        _transactions.Add(transactionID, th);
                    }
                }
                catch
                {
                    // Reached if BeginTransaction fails, or if Add throws on a duplicate
                    // transactionID. The connection is closed and the exception is rethrown; the
                    // outer catch traces it and returns false.
                    conn.Close();
                    throw;
                }
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                return false;
            }
            return true;
        }

        [WebMethod]
        public bool ExecuteCommitTransaction(Guid publicToken, Guid privateToken, Guid transactionID)
        {
            CheckSecurity(publicToken, privateToken);
            SqlConnection connToClose = null;
            try
            {
                lock (_transactionsLock)
                {
                    TransactionHelper th;
                    if (!_transactions.TryGetValue(transactionID, out th))
                    {
                        throw new System.ArgumentOutOfRangeException("transactionID");
                    }
                    // Captured before commit so the outer finally can close the connection after
                    // the entry has been removed.
                    connToClose = th.Transaction.Connection;
                    try
                    {
                        // If commit fails, a rollback is attempted and its own errors are
                        // swallowed, then the original exception is rethrown. The finally removes
                        // the entry in every case, so the same ID cannot be committed again.
                        th.Transaction.Commit();
                    }
                    catch
                    {
                        try
                        {
                            th.Transaction.Rollback();
                        }
                        catch 
                        {
                        }
                        throw;
                    }
                    finally
                    {
                        _transactions.Remove(transactionID);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any failure here, including an unknown ID, becomes a trace line and a false
                // result.
                System.Diagnostics.Trace.WriteLine(ex.Message);
                return false;
            }
            finally
            {
                // The connection is closed outside the lock, whether commit succeeded or not.
                if (connToClose != null
                    && connToClose.State != ConnectionState.Closed)
                    connToClose.Close();
            }
            return true;
        }

        [WebMethod]
        public bool ExecuteRollbackTransaction(Guid publicToken, Guid privateToken, Guid transactionID)
        {
            CheckSecurity(publicToken, privateToken);
            SqlConnection connToClose = null;
            try
            {
                lock (_transactionsLock)
                {
                    TransactionHelper th;
                    if (!_transactions.TryGetValue(transactionID, out th))
                    {
                        throw new System.ArgumentOutOfRangeException("transactionID");
                    }
                    connToClose = th.Transaction.Connection;
                    try
                    {
                        // The entry is removed even if Rollback throws; that error is then traced
                        // and false is returned.
                        th.Transaction.Rollback();
                    }
                    finally
                    {
                        _transactions.Remove(transactionID);
                    }
                }
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                return false;
            }
            finally
            {
                if (connToClose != null
                    && connToClose.State != ConnectionState.Closed)
                    connToClose.Close();
            }
            return true;
        }

        /// <summary>
        /// Both tokens must match the instance's values. A mismatch throws ApplicationException
        /// before any database or mail work starts.
        /// </summary>
        private void CheckSecurity(Guid publicToken, Guid privateToken)
        {
            if (publicToken != _publicToken || privateToken != _privateToken)
            {
                throw new System.ApplicationException("Security violation");
            }
        }
    }
}
