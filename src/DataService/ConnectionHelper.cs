/*
 * Looks up a data source's provider through VALRELIODbProviderFactory and turns it into GSql
 * connections, GSql connection strings and ADO transactions. DataParameter is a plain holder for a
 * command parameter's name, value, size, type and direction. Each string overload resolves the
 * provider first and then delegates to the provider overload. GSqlConnectionWrapper calls back
 * into GetGSqlConnectionString to build its own connection string. Native connections are borrowed
 * from and returned to ConnectionUtils, so DisposeConnection unwraps a wrapper before releasing
 * it.
 */
using VALRELIO.Runtime.GSql.Client.ADO;
using Spring.Data.Support;
using Spring.Data.Common;
using VALRELIO.Runtime.Core.Databases;
using System.Data;

namespace VALRELIO.Runtime.DataService
{
    public class ConnectionHelper
    {
        /// <summary>
        /// 根据DataSourceConfiguration获取GSqlConnection
        /// </summary>
        /// <param name="dsName">dsName数据源id，为<see cref="DataSourceConfiguration.DataSourceName"/>对应值</param>
        public static GSqlConnection GetConnection(string dsName)
        {

            var provider = VALRELIO.Runtime.Core.Databases.VALRELIODbProviderFactory.GetDbProvider(dsName);
            // An unknown data source name yields null here rather than an exception.
            if (provider == null) return null;

            return GetConnection(provider);
        }

        /// <summary>
        /// Same lookup as GetConnection but typed as the wrapper, so internal callers keep access
        /// to its Provider and native connection. A null result for an unknown name is what
        /// GSqlDataAccessFactory turns into a configuration exception.
        /// </summary>
        internal static GSqlConnectionWrapper GetConnectionInternal(string dsName)
        {

            var provider = VALRELIO.Runtime.Core.Databases.VALRELIODbProviderFactory.GetDbProvider(dsName);
            if (provider == null) return null;

            return new GSqlConnectionWrapper(provider);

        }
        /// <summary>
        /// 根据GTPDbProvider获取GSqlConnection
        /// </summary>
        public static GSqlConnection GetConnection(IGTPDbProvider provider)
        {
            // Each call builds a new wrapper, and no native connection is taken until Open is
            // called on it.
            return new GSqlConnectionWrapper(provider);
        }

        public static IDbTransaction GetAdoTransaction(string dsName)
        {
            var provider = VALRELIODbProviderFactory.GetDbProvider(dsName);
            return GetAdoTransaction(provider);
        }

        public static IDbTransaction GetAdoTransaction(IGTPDbProvider provider)
        {

            // A null pair means there is no transaction to hand back, so null is passed on to the
            // caller.
            var pair = ConnectionUtils.GetConnectionTxPair(provider);
            if (pair == null)
            {
                return null;
            }
            else
            {
                //Dispose connection
                ConnectionUtils.DisposeConnection(pair.Connection, provider);
                // Only the transaction is returned, because the pair's connection has already been
                // handed back to ConnectionUtils just above.
                return pair.Transaction;
            }
        }

        public static string GetGSqlConnectionString(string dsName)
        {
            var provider = VALRELIODbProviderFactory.GetDbProvider(dsName);
            return GetGSqlConnectionString(provider);
        }

        internal static string GetGSqlConnectionString(IGTPDbProvider provider)
        {
            // Combines the provider's native connection string, provider name and database type,
            // with TranslateMode fixed to TRANSLATE, so every connection string built from a
            // provider uses that mode.
            GSqlConnectionStringBuilder builder = new GSqlConnectionStringBuilder();
            builder.NativeConnectionString = provider.ConnectionString;
            builder.NativeProvider = provider.ProviderName;
            builder.TranslateMode = "TRANSLATE";
            builder.NativeDBType = provider.DatabaseType;

            return builder.ToString();
        }


        public static void DisposeConnection(IDbConnection connection, IGTPDbProvider provider)
        {
            // A wrapper is not the object ConnectionUtils handed out, so its NativeConnection is
            // released instead. Any other connection is passed through unchanged.
            if (connection is GSqlConnectionWrapper wrapper)
            {
                connection = wrapper.NativeConnection;
            }
            ConnectionUtils.DisposeConnection(connection, provider);
        }
    }

    /// <summary>
    /// Mutable parameter description with no validation, so any name, value, size or direction is
    /// kept exactly as set.
    /// </summary>
    public class DataParameter
    {
        private System.Data.DbType _dbType;
        private System.Data.ParameterDirection _direction;
        GSqlDbType _gSqlDbType;
        private string _paramName;

        private int _paramSize;

        private object _paramValue;

        /// <summary>
        /// Defaults are no name or value, GSqlDbType.Unknown, Input direction, and DbType cast from
        /// -1, which matches no named DbType member. Size starts at 0 in every constructor.
        /// </summary>
        public DataParameter()
            : this(null, null, GSqlDbType.Unknown, (DbType)(-1), System.Data.ParameterDirection.Input)
        {

        }
        public DataParameter(string name, object value)
            : this(name, value, GSqlDbType.Unknown, (DbType)(-1), System.Data.ParameterDirection.Input)
        {

        }

        public DataParameter(string name, object value, System.Data.DbType dbType)
            : this(name, value, GSqlDbType.Unknown, dbType, System.Data.ParameterDirection.Input)
        {

        }
        /// <summary>
        /// Only this private constructor accepts a GSqlDbType and a direction, so public callers
        /// change those through the properties afterwards.
        /// </summary>
        private DataParameter(string name, object value, GSqlDbType gSqlDbType, System.Data.DbType dbType, System.Data.ParameterDirection direction)
        {
            _paramSize = 0;
            _paramName = name;
            _paramValue = value;
            _gSqlDbType = gSqlDbType;
            _dbType = dbType;
            _direction = direction;
        }
        public GSqlDbType GSqlDbType
        {
            get { return _gSqlDbType; }
            set { _gSqlDbType = value; }
        }

        public DbType DbType
        {
            get { return _dbType; }
            set
            {
                _dbType = value;
            }
        }

        public string ParameterName
        {
            get
            {
                return _paramName;
            }
            set
            {
                _paramName = value;
            }
        }

        public int Size
        {
            get
            {
                return _paramSize;
            }
            set
            {
                _paramSize = value;
            }
        }
        public object Value
        {
            get
            {
                return _paramValue;
            }
            set
            {
                _paramValue = value;
            }
        }
        public System.Data.ParameterDirection Direction
        {
            get
            {
                return _direction;
            }
            set { _direction = value; }
        }

    }
}
