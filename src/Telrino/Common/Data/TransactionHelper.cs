/*
 * Immutable holder that ties a SqlTransaction to its connection string and a Guid ID. SqlHelper's
 * transaction overloads read only Transaction.
 */
using System;
using System.Data.SqlClient;

namespace Telrino.Common.Data
{
    public class TransactionHelper
    {
        public TransactionHelper(string connectionString, SqlTransaction transaction, Guid transactionID)
        {
            ConnectionString = connectionString;
            Transaction = transaction;
            TransactionID = transactionID;
        }

        public string ConnectionString { get; }
        public SqlTransaction Transaction { get; }
        public Guid TransactionID { get; }
    }
}
