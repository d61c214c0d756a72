/*
 * Settable parameter description that is turned into ADO.NET SqlParameters before a command runs
 * and gets values copied back afterwards, for output parameters. Null becomes DBNull going in, and
 * DBNull becomes null coming back.
 */
using System;
using System.Data;

namespace Telrino.Common.Data.WebService
{
    public class SqlParameter
    {
        public string ParameterName { get; set; }
        public SqlDbType SqlDbType { get; set; }
        public ParameterDirection Direction { get; set; }
        public int Size { get; set; }
        public object Value { get; set; }

        public static System.Data.SqlClient.SqlParameter[] ConvertParameters(SqlParameter[] parameters)
        {
            if (parameters == null)
                return null;
            return Array.ConvertAll(parameters, p => new System.Data.SqlClient.SqlParameter(p.ParameterName, p.SqlDbType, p.Size)
            {
                Direction = p.Direction,
                Value = p.Value ?? DBNull.Value
            });
        }

        public static void ConvertParameters(SqlParameter[] target, System.Data.SqlClient.SqlParameter[] source)
        {
            // Copies by index, so target must be at least as long as source, and a null source
            // copies nothing.
            for (var i = 0; source != null && i < source.Length; i++)
                target[i].Value = source[i].Value == DBNull.Value ? null : source[i].Value;
        }
    }
}
