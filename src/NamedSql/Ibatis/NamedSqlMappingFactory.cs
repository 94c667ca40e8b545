/*
 * Wraps an iBATIS default mapper factory together with one database provider, and serves the model
 * store's mapped statements in two forms: interface implementations obtained from
 * SqlStatementMappingInterceptor, and single-statement executors. The model store and its session
 * factory are read afresh from the wrapped data mapper on every call, never kept in a field.
 */
using VALRELIO.Runtime.Core.Databases;
using VALRELIO.Runtime.NamedSql.Bindings;
using Ibatis.DataMapper;
using Ibatis.DataMapper.Configuration;
using Ibatis.DataMapper.MappedStatements;
using Ibatis.DataMapper.Model;
using Ibatis.DataMapper.Session;

namespace VALRELIO.Runtime.NamedSql.Ibatis
{
    /// <summary>
    /// 使用强类型接口调用Sql映射文件中的SqlStatement，为强类型映射工厂实现。
    /// </summary>
    internal class NamedSqlMappingFactory : IMapperFactory, IDataMapperAccessor, INamedSqlMappingFactory
    {
        private readonly DefaultMapperFactory _defaultMapperFactory = null;

        private IGTPDbProvider _provider;

        public NamedSqlMappingFactory(DefaultMapperFactory defaultMapperFactory, IGTPDbProvider provider,
            IConfigurationEngine engine)
        {
            _defaultMapperFactory = defaultMapperFactory;
            this._provider = provider;
        }

        /// <summary>
        /// Delegates creation to the interceptor, handing it this factory, the store's session
        /// factory and the provider fixed at construction.
        /// </summary>
        TInterface IMapperFactory.GetMapper<TInterface>()
        {
            IModelStore modelStore = (_defaultMapperFactory.DataMapper as IModelStoreAccessor).ModelStore;
            return SqlStatementMappingInterceptor.Interceptor<TInterface>(this, modelStore.SessionFactory, _provider);
        }

        IDataMapper IDataMapperAccessor.DataMapper
        {
            get { return _defaultMapperFactory.DataMapper; }
        }

        public TInterface GetStrongTypedSqlStatement<TInterface>()
        {
            return (this as IMapperFactory).GetMapper<TInterface>();
        }


        /// <summary>
        /// Each call builds a new executor, so a session attached to one executor does not affect
        /// another executor for the same id.
        /// </summary>
        public ISqlStatementExecutor GetExecutor(string sqlId)
        {
            IModelStore modelStore = (_defaultMapperFactory.DataMapper as IModelStoreAccessor).ModelStore;
            IMappedStatement statement = modelStore.GetMappedStatement(sqlId);

            return new SqlStatementExecutor(modelStore.SessionFactory, _provider, statement);
        }


        public ISessionFactory SessionFactory
        {
            get
            {
                IModelStore modelStore = (_defaultMapperFactory.DataMapper as IModelStoreAccessor).ModelStore;
                return modelStore.SessionFactory;
            }
        }
    }
}
