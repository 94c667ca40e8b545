/*
 * A GSql connection whose connection string is built from an IGTPDbProvider through
 * ConnectionHelper. Its native database connection is borrowed from ConnectionUtils on Open and
 * handed back on Close. Between those calls NativeConnection holds the borrowed connection, and
 * after Close it is null again.
 */
using VALRELIO.Runtime.Core.Databases;
using VALRELIO.Runtime.GSql.Client.ADO;
using Spring.Data.Support;

namespace VALRELIO.Runtime.DataService
{
    /// <summary>
    /// GSqlConnectionWrapper
    /// </summary>
    internal class GSqlConnectionWrapper : VALRELIO.Runtime.GSql.Client.ADO.GSqlConnection
    {
        /// <summary>
        /// provider
        /// </summary>
        IGTPDbProvider _provider;
        /// <summary>
        ///  data source name
        /// </summary>
        string _dataSourceName;

        /// <summary>
        /// provider
        /// </summary>
        internal IGTPDbProvider Provider
        {
            get { return _provider; }
        }

        /// <summary>
        /// dataSourceName
        /// </summary>
        public string DataSourceName
        {
            get { return _dataSourceName; }
        }

        public GSqlConnectionWrapper(IGTPDbProvider provider)
        {

            _provider = provider;
            // A null provider leaves DataSourceName null.
            _dataSourceName = provider == null ? null : provider.DataSourceName;

            this.ConnectionString = DataService.ConnectionHelper.GetGSqlConnectionString(provider);


            //设置ConnectionStringChanged为false
            this.ConnectionStringChanged = false;
        }


        public override void Open()
        {
            // The native connection is fetched and assigned before base.Open is called.
            this.NativeConnection = (System.Data.Common.DbConnection)ConnectionUtils.GetConnection(_provider);

            base.Open();
        }

        public override void Close()
        {
            var nativeConnection = this.NativeConnection;

            // Closing without a native connection does nothing. After release, NativeConnection is
            // cleared so a second Close does not hand the same connection back again.
            if (nativeConnection != null)
            {
                //将连接返回到连接池
                ConnectionUtils.DisposeConnection(nativeConnection, _provider);
                this.NativeConnection = null;
            }
        }


    }
}
