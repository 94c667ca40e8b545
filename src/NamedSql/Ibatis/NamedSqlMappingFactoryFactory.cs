/*
 * Builds and caches one named-SQL mapping factory per GSql connection string, all through a single
 * shared instance. Reload builds a MappingConfigurationBuilder with accessor factories, a type
 * resolver and SQL map loaders, turns it into the configuration engine and empties the cache.
 * GetNamedSqlFactory resolves a data source name to a provider, derives its GSql connection string
 * and returns the cached factory or builds one from the engine. Reload must run before the first
 * build, because the engine field is assigned only there.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using VALRELIO.Runtime.Common;
using VALRELIO.Runtime.Common.Logging;
using VALRELIO.Runtime.Config;
using VALRELIO.Runtime.Config.Runtime;
using VALRELIO.Runtime.Core;
using VALRELIO.Runtime.Core.Databases;
using VALRELIO.Runtime.DataService;
using Ibatis.Common.Data;
using Ibatis.Common.Utilities;
using Ibatis.Common.Utilities.Objects.Members;
using Ibatis.Common.Utilities.TypesResolver;
using Ibatis.DataMapper;
using Ibatis.DataMapper.Configuration;
using Spring.Data.Common;
using Spring.Data.Ibatis;

namespace VALRELIO.Runtime.NamedSql.Ibatis
{
    public class NamedSqlMappingFactoryFactory : RefreshableObject
    {
        private const string LOADER_TYPE_GROUP = "LoaderType";
        private const string RESOLVERTYPE_GROUP = "ResolverType";
        private const string Entity_RESOLVER_GROUP = "EntityResolver";
        private const string GET_ACCESSOR_KEY = "GetAccessor";
        private const string SET_ACCESSOR_KEY = "SetAccessor";

        /// <summary>
        /// Type names resolved at runtime: the accessor factories and metadata resolver serve as
        /// defaults when configuration names none, and the four loader types are added after the
        /// configured loaders, each skipped if it resolves to null.
        /// </summary>
        private const string TYPE_SETACCESSORFACTORY =
            "VALRELIO.Runtime.EntityService.Ibatis.Properties.GDOPropertySetAccessorFactory,VALRELIO.Runtime.EntityService";

        private const string TYPE_GETACCESSORFACTORY =
            "VALRELIO.Runtime.EntityService.Ibatis.Properties.GDOPropertyGetAccessorFactory,VALRELIO.Runtime.EntityService";

        private const string TYPE_VALRELIOMETADATARUNTIMERESOLVER =
            "VALRELIO.Runtime.EntityService.Ibatis.VALRELIOMetadataRuntimeResolver,VALRELIO.Runtime.EntityService";

        private const string TYPE_SQLMAPLOADERFROMENTITY =
            "VALRELIO.Runtime.EntityService.Ibatis.SqlMapLoaderFromEntity,VALRELIO.Runtime.EntityService";

        private const string TYPE_SQLMAPLOADERFROMSYS =
            "VALRELIO.Runtime.EntityService.Ibatis.SqlMapLoaderFromSys,VALRELIO.Runtime.EntityService";

        private const string TYPE_SQLMAPLOADERFROMMETADATARESOURCE =
            "VALRELIO.Runtime.EntityService.Ibatis.SqlMapLoaderFromMetadataResource,VALRELIO.Runtime.EntityService";

        private const string TYPE_SQLMAPLOADERFROMFILE =
            "VALRELIO.Runtime.NamedSql.Ibatis.SqlMapLoaderFromFile,VALRELIO.Runtime.DataService";

        private static readonly IGTPLog logger = VALRELIOLogManager.GetLogger<NamedSqlMappingFactoryFactory>();

        /// <summary>
        /// The only instance the static methods use; the public constructor creates separate
        /// instances with their own empty cache and no engine.
        /// </summary>
        private static readonly NamedSqlMappingFactoryFactory _default = new NamedSqlMappingFactoryFactory();

        /// <summary>
        /// Keyed by GSql connection string, so two data source names whose providers yield the same
        /// connection string share one factory, built with whichever provider arrived first.
        /// </summary>
        private IDictionary<string, INamedSqlMappingFactory> _factories =
            new ConcurrentDictionary<string, INamedSqlMappingFactory>();

        /// <summary>
        /// Set only by ReConfigure; while it is null, building a factory throws
        /// NullReferenceException.
        /// </summary>
        private IConfigurationEngine _engine;

        private MappingConfigurationBuilder _mappingConfigurationBuilder;

        static NamedSqlMappingFactoryFactory()
        {
            //Add this instance to refresh container.
            RefreshableObjectContainer.Instance.Add(_default);
        }

        public NamedSqlMappingFactoryFactory()
        {
        }

        /// <summary>
        /// With throwOnNotExist false an unknown data source name returns null; with true it logs
        /// and throws VALRELIONamedSqlException carrying the name.
        /// </summary>
        public static INamedSqlMappingFactory GetNamedSqlFactory(string dsName, bool throwOnNotExist)
        {
            IGTPDbProvider provider = VALRELIODbProviderFactory.GetDbProvider(dsName);
            if (provider == null)
            {
                if (throwOnNotExist)
                {
                    logger.WriteTraceLog(LogLevel.Error,
                        (m) => m("没有找到名称为【{0}】的数据源实例", dsName));
                    throw new VALRELIONamedSqlException(NamedSqlErrorCode.CAN_NOT_FOUND_DB_PROVIDER, dsName);
                }
                return null;
            }
            string gsqlConnString = ConnectionHelper.GetGSqlConnectionString(provider);
            var result = _default.GetCachedNamedSqlFactory(gsqlConnString);
            if (result != null)
            {
                return result;
            }
            return _default.InnerGetNamedSqlFactory(gsqlConnString, provider);
        }

        private INamedSqlMappingFactory GetCachedNamedSqlFactory(string gSqlConnectionString)
        {
            INamedSqlMappingFactory factory = null;
            if (_factories.TryGetValue(gSqlConnectionString, out factory))
            {
                return factory;
            }
            return null;
        }

        /// <summary>
        /// Double-checked creation: the second lookup inside the lock stops two threads that both
        /// missed from building the same key twice, which would make Add throw on the duplicate
        /// key.
        /// </summary>
        private INamedSqlMappingFactory InnerGetNamedSqlFactory(string gSqlConnectionString, IGTPDbProvider provider)
        {
            INamedSqlMappingFactory factory = null;
            //线程安全地创建接口映射对象
            if (!_factories.TryGetValue(gSqlConnectionString, out factory))
            {
                lock (_factories)
                {
                    if (!_factories.TryGetValue(gSqlConnectionString, out factory))
                    {
                        //创建DataSource对象
                        _engine.ConfigurationSetting.DataSource =
                            new DataSource(provider.DataSourceName, gSqlConnectionString, -1, new GSqlDbProvider());
                        // The data source was just written onto the shared engine setting, so
                        // writing it and building must stay together under the lock; the new data
                        // source uses the GSql connection string and a GSqlDbProvider.
                        IMapperFactory mapperFactory = _engine.BuildMapperFactory();
                        // Keeps the engine's result if it already is a NamedSqlMappingFactory;
                        // otherwise it must be a DefaultMapperFactory, or the cast throws
                        // InvalidCastException.
                        factory = mapperFactory as NamedSqlMappingFactory
                            ?? new NamedSqlMappingFactory((DefaultMapperFactory)mapperFactory, provider, _engine);
                        _factories.Add(gSqlConnectionString, factory);
                    }
                }
            }
            return factory;
        }

        /// <summary>
        /// Cleaning and refreshing only drop cached factories; the engine stays, so the next
        /// request rebuilds from the current engine.
        /// </summary>
        protected override void DoClean()
        {
            _factories.Clear();
        }

        protected override void DoRefresh()
        {
            _factories.Clear();
        }

        /// <summary>
        /// Builds the new builder completely before touching the shared instance.
        /// </summary>
        internal static void Reload(NamedSqlConfigSection nameSql)
        {
            MappingConfigurationBuilder builder = GetMappingConfigurationBuilder(nameSql);
            _default.ReConfigure(builder);
        }

        /// <summary>
        /// 配置信息及配置构建策略
        /// </summary>
        private void ReConfigure(MappingConfigurationBuilder builder)
        {
            // Cached factories belong to the old engine, so the cache is emptied as the engine is
            // replaced.
            _factories.Clear();
            _mappingConfigurationBuilder = builder;
            _engine = _mappingConfigurationBuilder.BuildEngine();
        }

        /// <summary>
        /// Configured loader types and the four default loader types go into one HashSet, so a type
        /// named in configuration that is also a default, such as SqlMapLoaderFromFile, is created
        /// and registered only once.
        /// </summary>
        private static MappingConfigurationBuilder GetMappingConfigurationBuilder(NamedSqlConfigSection nameSql)
        {
            MappingConfigurationBuilder builder = new MappingConfigurationBuilder();

            builder.SetGetAccessorFactory(GetGetAccessorFactory(nameSql));
            builder.SetSetAccessorFactory(GetSetAccessorFactory(nameSql));

            // Sets the process-wide TypeUtils.TypeResolver as a side effect, before any loader is
            // created.
            InitTypeResolver(nameSql);
            ISet<Type> types = new HashSet<Type>();
            if (nameSql != null)
            {
                var loaders = nameSql.Loaders;
                if (loaders != null)
                {
                    foreach (AppNamedSqlLoader loader in loaders)
                    {
                        // Configured loader types are resolved with the flag set to true, while
                        // defaults use false and are dropped below when they come back null.
                        Type type = RuntimeResolver.ResolveRuntimeType(loader.LoaderType, true);
                        types.Add(type);
                    }
                }
            }
            types.Add(RuntimeResolver.ResolveRuntimeType(TYPE_SQLMAPLOADERFROMENTITY, false));
            types.Add(RuntimeResolver.ResolveRuntimeType(TYPE_SQLMAPLOADERFROMSYS, false));
            types.Add(RuntimeResolver.ResolveRuntimeType(TYPE_SQLMAPLOADERFROMMETADATARESOURCE, false));
            types.Add(RuntimeResolver.ResolveRuntimeType(TYPE_SQLMAPLOADERFROMFILE, false));
            foreach (Type type in types)
            {
                if (type == null)
                {
                    continue;
                }
                // Every loader type needs a public parameterless constructor and must implement
                // ISqlMapLoader, or creation or the cast throws.
                ISqlMapLoader loader = (ISqlMapLoader)Activator.CreateInstance(type);
                builder.RegisterSqlMapLoader(loader);
            }
            return builder;
        }

        /// <summary>
        /// A resolver named in configuration wins; otherwise the metadata runtime resolver is used,
        /// and if neither resolves, TypeUtils.TypeResolver is left unchanged.
        /// </summary>
        private static void InitTypeResolver(NamedSqlConfigSection nameSql)
        {
            Type resolver = null;
            if (nameSql != null && nameSql.Resolver != null)
            {
                resolver = RuntimeResolver.ResolveRuntimeType(nameSql.Resolver.TypeRessolver, true);
            }
            if (resolver == null)
            {
                resolver = RuntimeResolver.ResolveRuntimeType(TYPE_VALRELIOMETADATARUNTIMERESOLVER, false);
            }
            if (resolver != null)
            {
                ITypeResolver runtimeResolver = (ITypeResolver)Activator.CreateInstance(resolver);
                // The installed resolver is global to the process, so the latest Reload decides it
                // for every factory.
                TypeUtils.TypeResolver = new CachedTypeResolver(runtimeResolver);
            }
        }

        /// <summary>
        /// Configured accessor factory first, then the default type; null is returned only when
        /// neither resolves, and the builder receives it as is.
        /// </summary>
        private static IGetAccessorFactory GetGetAccessorFactory(NamedSqlConfigSection nameSql)
        {
            Type factoryType = null;
            if (nameSql != null && nameSql.Resolver != null)
            {
                factoryType = RuntimeResolver.ResolveRuntimeType(nameSql.Resolver.GetAccessor, true);
            }
            if (factoryType == null)
            {
                factoryType = RuntimeResolver.ResolveRuntimeType(TYPE_GETACCESSORFACTORY, true);
            }

            if (factoryType != null)
            {
                return (IGetAccessorFactory)Activator.CreateInstance(factoryType);
            }
            return null;
        }

        private static ISetAccessorFactory GetSetAccessorFactory(NamedSqlConfigSection nameSql)
        {
            Type factoryType = null;
            if (nameSql != null && nameSql.Resolver != null)
            {
                factoryType = RuntimeResolver.ResolveRuntimeType(nameSql.Resolver.SetAccessor, true);
            }
            if (factoryType == null)
            {
                factoryType = RuntimeResolver.ResolveRuntimeType(TYPE_SETACCESSORFACTORY, true);
            }
            if (factoryType != null)
            {
                return (ISetAccessorFactory)Activator.CreateInstance(factoryType);
            }
            return null;
        }
    }
}
