/*
 * Maps a connection kind to its ADO.NET provider factory: the SQL Server client, ODBC, or null for
 * any other value, including Invalid.
 */
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.Odbc;

namespace ZalreTia
{
    internal static class DBConnection
    {
        public static DbProviderFactory GetDbFactory(DBConnectionKind dbConnectionKind)
        {
            switch (dbConnectionKind)
            {
                case DBConnectionKind.SQLServer:
                    return SqlClientFactory.Instance;
                case DBConnectionKind.Odbc:
                    return OdbcFactory.Instance;
            }

            return null;
        }
    }
}
