/*
 * Creates GSqlDataAccess objects bound to a named data source, using the one called "default" when
 * no name is given. Fails with a configuration exception carrying the name when no provider is
 * configured for it.
 */
using VALRELIO.Runtime.Core.Databases;

namespace VALRELIO.Runtime.DataService
{
    /// <summary>
    /// GSqlDataAccess工厂, 通过datasource，取到GSqlDataAccess
    /// </summary>
    public static class GSqlDataAccessFactory
    {
        /// <summary>
        /// 获取GSqlDataAccess
        /// </summary>
        /// <returns></returns>
        public static GSqlDataAccess GetDataAccess()
        {
            return GSqlDataAccessFactory.GetDataAccess("default");
        }

        /// <summary>
        /// 获取GSqlDataAccess
        /// </summary>
        /// <param name="dsName">
        ///  dsName数据源id，为datasource.config文件中，datasource元素下属property(name="DataSourceName")对应值
        /// </param>
        /// <returns></returns>
        public static GSqlDataAccess GetDataAccess(string dsName)
        {
            // Each call creates a new connection wrapper, so every GSqlDataAccess returned gets
            // its own.
            GSqlConnectionWrapper cw = ConnectionHelper.GetConnectionInternal(dsName);
            if (cw == null)
                throw new VALRELIO.Runtime.Config.VALRELIOConfigurationException("000033$NOT_FOUND_DATASOURCE_CONFIG", new object[] { dsName });

            return new GSqlDataAccess(cw);
        }
    }
}
