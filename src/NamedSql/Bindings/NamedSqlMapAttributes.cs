/*
 * Lets an interface whose methods carry Insert, Update, Delete, SelectOne or SelectList attributes
 * be called as SQL-map statements. Interceptor<TInterface> builds a Spring AOP proxy for the
 * interface with SqlStatementMappingInterceptor as its advice. Each call on the proxy reaches
 * Invoke, which fetches cached per-method mapping data, opens a session, gets an executor, packs
 * the arguments into a dictionary, runs the matching operation and copies output values back.
 * Mapping data is built once per interface type in a static cache shared by all interceptors.
 * Building fails if any method of the interface lacks a statement attribute.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Data;
namespace VALRELIO.Runtime.NamedSql.Bindings
{
    /// <summary>
    /// 用于表示一个Ibatis自定义属性
    /// </summary>
    public class IbatisAttribute : Attribute
    {

    }

    /// <summary>
    ///  用于指定参数的信息
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
    public class ArgumentAttribute : IbatisAttribute
    {
        /// <summary>
        /// Consulted only when the attribute is present. A parameter without the attribute is keyed
        /// by its own C# name.
        /// </summary>
        private string _parameterName;

        /// <summary>
        /// 参数名称
        /// </summary>
        public string ParameterName
        {
            get { return _parameterName; }
            set { _parameterName = value; }
        }
    }

    /// <summary>
    /// 代表一个Ibatis绑定异常
    /// </summary>
    public class BindingException : global::Ibatis.DataMapper.Exceptions.DataMapperException
    {
        public BindingException() { }
        public BindingException(string message) : base(message) { }
        public BindingException(string message, Exception innerException) : base(message, innerException) { }
        public BindingException(Exception innerException) : base(innerException) { }
    }


    /// <summary>
    /// 表示针对sql map的自定义属性
    /// </summary>
    public abstract class IbatisSqlMapAttribute : IbatisAttribute
    {
        private string _namespace;
        private string _statementId;

        /// <summary>
        ///  获取或设置sql map的命名空间
        /// </summary>
        public string Namespace
        {
            // A null Namespace falls back to the default namespace taken from the interface's
            // IbatisMapperAttribute when the full statement id is built.
            get { return _namespace; }
            set { _namespace = value; }
        }

        /// <summary>
        /// 获取sql map的statement id
        /// </summary>
        public string StatementId
        {
            get { return _statementId; }
        }

        /// <summary>
        /// Each concrete attribute fixes this to one BindingType, which Invoke switches on to pick
        /// the executor operation.
        /// </summary>
        internal abstract BindingType MapperType
        {
            get;
        }

        /// <summary>
        /// 用于创建新的IbatisSqlMapAttribute类型实例
        /// </summary>
        /// <param name="statementId">statement id</param>
        protected IbatisSqlMapAttribute(string statementId)
        {
            // StatementId is assigned only here, so it cannot change after the attribute is
            // created. It is the short id that GetMapperInfoFromType prefixes with a namespace.
            _statementId = statementId;
        }
    }

    /// <summary>
    /// 指定目标方法需要绑定到ibatis的sql符
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public class DeleteAttribute : IbatisSqlMapAttribute
    {
        internal override BindingType MapperType
        {
            get
            {
                // Invoke answers methods with this attribute by calling executor.Delete.
                return BindingType.Delete;
            }
        }
        /// <summary>
        /// 创建新的DeleteAttribute类型实例
        /// </summary>
        public DeleteAttribute(string statementId)
            : base(statementId)
        {
        }
    }

    /// <summary>
    /// 用于提供ibatis的信息
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface)]
    public class IbatisMapperAttribute : Attribute
    {
        /// <summary>
        /// 获取或设置ibatis的xml mapper文件namespace
        /// </summary>
        public string Namespace { get; set; }

    }
    /// <summary>
    /// 指定目标方法需要绑定到ibatis的sql符
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public class InsertAttribute : IbatisSqlMapAttribute
    {
        internal override BindingType MapperType
        {
            get
            {
                // Invoke answers methods with this attribute by calling executor.Insert.
                return BindingType.Insert;
            }
        }

        /// <summary>
        /// 创建新的InsertAttribute类型实例
        /// </summary>
        /// <param name="statementId">statement id</param>
        public InsertAttribute(string statementId)
            : base(statementId)
        {
        }
    }

    /// <summary>
    /// 指定目标方法需要绑定到ibatis的sql符号
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public class SelectListAttribute : IbatisSqlMapAttribute
    {
        /// <summary>
        /// These two names are copied into the method's MapperInfo by GetMapperInfoFromType.
        /// </summary>
        private string _keyProperty;
        private string _valueProperty;
        internal override BindingType MapperType
        {
            get
            {
                return BindingType.SelectList;
            }
        }

        public SelectListAttribute(string statementId)
            : base(statementId)
        {
        }

        public string KeyProperty
        {
            get { return _keyProperty; }
            set { _keyProperty = value; }
        }

        public string ValueProperty
        {
            get { return _valueProperty; }
            set { _valueProperty = value; }
        }
    }

    /// <summary>
    /// 指定目标方法需要绑定到ibatis的sql符号
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public class SelectOneAttribute : IbatisSqlMapAttribute
    {
        internal override BindingType MapperType
        {
            get
            {
                // Invoke answers methods with this attribute by calling executor.QueryForObject.
                return BindingType.SelectOne;
            }
        }
        public SelectOneAttribute(string statementId)
            : base(statementId)
        {

        }
    }


    public class SqlStatementMappingInterceptor : AopAlliance.Intercept.IMethodInterceptor
    {
        private static readonly VALRELIO.Runtime.Common.Logging.IGTPLog logger = VALRELIO.Runtime.Common.Logging.VALRELIOLogManager.GetLogger<SqlStatementMappingInterceptor>();
        private global::Ibatis.DataMapper.Session.ISessionFactory _sessionFactory;
        private VALRELIO.Runtime.NamedSql.Ibatis.INamedSqlMappingFactory _mappingFactory;
        /// <summary>
        /// Taken from the interface's IbatisMapperAttribute and assigned by Interceptor right after
        /// construction.
        /// </summary>
        internal string _defaultNamespace;
        /// <summary>
        /// Static, so mapping data is shared by every interceptor and built once per declaring
        /// interface type. The ConcurrentDictionary allows the unlocked first read in GetMapperInfo
        /// while inserts happen under the lock.
        /// </summary>
        private static IDictionary<Type, Dictionary<MethodInfo, MapperInfo>> _mapperCache = new ConcurrentDictionary<Type, Dictionary<MethodInfo, MapperInfo>>();
        VALRELIO.Runtime.Core.Databases.IGTPDbProvider _provider;
        #region IMethodInterceptor 成员

        object AopAlliance.Intercept.IMethodInterceptor.Invoke(AopAlliance.Intercept.IMethodInvocation invocation)
        {
            // Resolving mapping data first means an interface with an unattributed method fails
            // here with BindingException, before any session is opened.
            MapperInfo mapperInfo = GetMapperInfo(invocation.Method);
            string statementId = mapperInfo.StatementId;
            global::Ibatis.DataMapper.Session.ISession session = null;
            VALRELIO.Runtime.NamedSql.Ibatis.ISqlStatementExecutor executor = null;
            try
            {
                // Session and executor are released in the finally block even when the statement
                // throws.
                session = NamedSqlSessionUtils.GetSession(_sessionFactory, _provider, true);

                executor = _mappingFactory.GetExecutor(statementId);
                executor.AttachSession(session);

                System.Collections.IDictionary parameters = null;

                object[] arguments = invocation.Arguments;
                // A single IDictionary argument is passed straight to the executor. The executor
                // therefore works on the caller's own dictionary instance.
                if (arguments != null && arguments.Length == 1 && arguments[0] is System.Collections.IDictionary)
                {
                    //如果只有一个参数，并且为IDictionary类型
                    parameters = arguments[0] as System.Collections.IDictionary;
                }
                else
                {
                    parameters = new Dictionary<string, object>();

                    //将参数包装成为IDictionary类型
                    if (arguments != null)
                    {
                        // Arguments are matched to cached parameter info by position. Two
                        // arguments with the same key make Dictionary.Add throw ArgumentException.
                        // Example: Find(int id, [Argument(ParameterName = "name")] string n)
                        // called with (5, "a") gives {id: 5, name: "a"}.
                        for (int i = 0; i < arguments.Length; i++)
                        {
                            IbatisParameterInfo parameterInfo = mapperInfo.Parameters[i];

                            parameters.Add(parameterInfo.ParameterName, arguments[i]);
                        }
                    }
                }

                object result = null;
                switch (mapperInfo.MapperType)
                {
                    case BindingType.Insert:
                        result = executor.Insert(parameters);
                        break;
                    case BindingType.Update:
                        result = executor.Update(parameters);
                        break;
                    case BindingType.Delete:
                        result = executor.Delete(parameters);
                        break;
                    case BindingType.SelectOne:
                        result = executor.QueryForObject(parameters);
                        break;
                    case BindingType.SelectList:
                            // The declared return type decides the result: DataTable or a
                            // subclass, exactly DataSet, exactly non-generic IList (filled as an
                            // ArrayList), or IList<T>. Anything else, such as List<T> or
                            // IEnumerable<T>, reaches the NotSupportedException branch.
                            Type resultType = invocation.Method.ReturnType;
                            if (typeof(DataTable).IsAssignableFrom(resultType))
                            {
                                result = executor.QueryForDataTable(parameters);
                            }
                            else if (typeof(DataSet) == resultType)
                            {
                                result = executor.QueryForDataSet(parameters);
                            }
                            else if (typeof(System.Collections.IList) == resultType)
                            {
                                System.Collections.IList list = new System.Collections.ArrayList();
                                executor.QueryForList(parameters, list);
                                result = list;
                            }
                            //判断是否为IList<T>类型
                            else if (resultType.IsGenericType
                                && typeof(System.Collections.Generic.IList<>) == resultType.GetGenericTypeDefinition())
                            {
                                // Example: a return type of IList<Order> creates a List<Order>. It
                                // is handed to QueryForList as a non-generic IList.
                                Type genericArgType = typeof(List<>).MakeGenericType(resultType.GetGenericArguments());
                                System.Collections.IList list = (System.Collections.IList)Activator.CreateInstance(genericArgType);
                                executor.QueryForList(parameters, list);
                                result = list;
                            }
                            else
                            {
                                logger.WriteTraceLog(VALRELIO.Runtime.Common.Logging.LogLevel.Error, "使用了列表查询不支持的结果类型");
                                throw new NotSupportedException("使用了列表查询不支持的结果类型");
                            }
                        break;
                    default:
                        // Any BindingType without a case above, for example a future kind, ends
                        // here.
                        logger.WriteTraceLog(VALRELIO.Runtime.Common.Logging.LogLevel.Error, "不支持");
                        throw new NotSupportedException();
                }

                // After the statement runs, each Output, InputOutput or ReturnValue argument in
                // invocation.Arguments is replaced with the value now stored under its name in
                // parameters. Input arguments are left as passed.
                if (arguments != null)
                {
                    for (int i = 0; i < arguments.Length; i++)
                    {
                        IbatisParameterInfo parameterInfo = mapperInfo.Parameters[i];

                        switch (parameterInfo.Direction)
                        {
                            case System.Data.ParameterDirection.Output:
                            case System.Data.ParameterDirection.InputOutput:
                            case System.Data.ParameterDirection.ReturnValue:
                                //输出结果绑定
                                arguments[i] = parameters[parameterInfo.ParameterName];
                                break;
                            default:
                                break;
                        }
                    }
                }
                return result;
            }
            finally
            {
                if (executor != null)
                {
                    executor.DetachSession();
                }
                if (session != null)
                {
                    NamedSqlSessionUtils.ReleaseSession(session, _sessionFactory, _provider);
                }
            }

        }

        #endregion

        /// <summary>
        /// Double-checked lookup: the first TryGetValue skips the lock on the common path. The
        /// second, under the lock, keeps two threads from both building an entry and making Add
        /// throw on the duplicate key.
        /// </summary>
        private MapperInfo GetMapperInfo(MethodInfo methodInfo)
        {
            Type interfaceType = methodInfo.DeclaringType;

            Dictionary<MethodInfo, MapperInfo> mapperInfos;

            if (!_mapperCache.TryGetValue(interfaceType, out mapperInfos))
            {
                lock (_mapperCache)
                {
                    if (!_mapperCache.TryGetValue(interfaceType, out mapperInfos))
                    {
                        mapperInfos = GetMapperInfoFromType(interfaceType);

                        _mapperCache.Add(interfaceType, mapperInfos);
                    }
                }
            }
            return mapperInfos[methodInfo];
        }

        private Dictionary<MethodInfo, MapperInfo> GetMapperInfoFromType(Type interfaceType)
        {
            // Every method returned here must carry a statement attribute, or mapping fails for
            // the whole interface.
            MethodInfo[] methodInfos = interfaceType.GetMethods();

            Dictionary<MethodInfo, MapperInfo> resultMapperInfos = new Dictionary<MethodInfo, MapperInfo>();

            foreach (MethodInfo methodInfo in methodInfos)
            {
                // Looking up the abstract base type matches any concrete statement attribute. A
                // method carrying two different ones makes GetCustomAttribute throw
                // AmbiguousMatchException.
                IbatisSqlMapAttribute attribute = (IbatisSqlMapAttribute)Attribute.GetCustomAttribute(methodInfo, typeof(IbatisSqlMapAttribute));


                if (attribute == null)
                {
                    logger.WriteTraceLog(VALRELIO.Runtime.Common.Logging.LogLevel.Error, "can not find any Ibatis sql map attribute!");
                    throw new BindingException("can not find any Ibatis sql map attribute!");
                }

                // Example: with Namespace null, default namespace "Orders" and StatementId
                // "GetById", the result is "Orders.GetById". When no namespace text is appended,
                // no dot is added and the id is just "GetById".
                StringBuilder sb = new StringBuilder(100);
                sb.Append(attribute.Namespace ?? _defaultNamespace);
                if (sb.Length > 0)
                {
                    sb.Append('.');
                }
                sb.Append(attribute.StatementId);


                string statementId = sb.ToString();


                IbatisParameterInfo[] arrayParamInfos = methodInfo.GetParameters().Select<ParameterInfo, IbatisParameterInfo>(p =>
                {
                    ArgumentAttribute attr = (ArgumentAttribute)Attribute.GetCustomAttribute(p, typeof(ArgumentAttribute));
                    IbatisParameterInfo paramInfo = new IbatisParameterInfo()
                    {
                        ParameterName = attr == null ? p.Name : attr.ParameterName,
                        Type = p.ParameterType
                    };

                    // Direction comes from the parameter's In and Out metadata flags. Both set
                    // gives InputOutput, In alone gives Input, and every other case, including
                    // neither flag set, gives Output.
                    if (p.IsIn)
                    {
                        if (p.IsOut)
                        {
                            paramInfo.Direction = System.Data.ParameterDirection.InputOutput;
                        }
                        else
                        {
                            paramInfo.Direction = System.Data.ParameterDirection.Input;
                        }
                    }
                    else
                    {
                        paramInfo.Direction = System.Data.ParameterDirection.Output;
                    }

                    return paramInfo;
                }).ToArray();


                BindingType mapperType = attribute.MapperType;

                MapperInfo mapperInfo = new MapperInfo()
                {
                    StatementId = statementId,
                    Parameters = arrayParamInfos,
                    MapperType = mapperType
                };

                // Key and value property names are kept only for SelectList methods; other kinds
                // leave them null.
                if (attribute is SelectListAttribute selectListAttribute)
                {
                    mapperInfo.KeyProperty = selectListAttribute.KeyProperty;
                    mapperInfo.ValueProperty = selectListAttribute.ValueProperty;
                }

                resultMapperInfos.Add(methodInfo, mapperInfo);

            }
            return resultMapperInfos;
        }

        /// <summary>
        /// Private, so instances come only from Interceptor, which also fills _defaultNamespace.
        /// </summary>
        private SqlStatementMappingInterceptor(
            Type interfaceType,
            VALRELIO.Runtime.NamedSql.Ibatis.INamedSqlMappingFactory mappingFactory,
            global::Ibatis.DataMapper.Session.ISessionFactory factory,
            VALRELIO.Runtime.Core.Databases.IGTPDbProvider provider)
        {
            _sessionFactory = factory;
            _mappingFactory = mappingFactory;
            _provider = provider;
        }

        internal static TInterface Interceptor<TInterface>(VALRELIO.Runtime.NamedSql.Ibatis.INamedSqlMappingFactory mappingFactory,
            global::Ibatis.DataMapper.Session.ISessionFactory sessionFactory, VALRELIO.Runtime.Core.Databases.IGTPDbProvider provider)
        {
            Type interfaceType = typeof(TInterface);
            IbatisMapperAttribute mapperAttribute = (IbatisMapperAttribute)Attribute.
                GetCustomAttribute(interfaceType, typeof(IbatisMapperAttribute));

            // The interface itself must carry IbatisMapperAttribute, even when every method
            // attribute names its own namespace.
            if (mapperAttribute == null)
            {
                logger.WriteTraceLog(VALRELIO.Runtime.Common.Logging.LogLevel.Error, "can not find any Ibatis sql map attribute!");
                throw new BindingException("can not find any Ibatis sql map attribute!");
            }

            SqlStatementMappingInterceptor interceptor = new SqlStatementMappingInterceptor(interfaceType, mappingFactory, sessionFactory, provider);
            interceptor._defaultNamespace = mapperAttribute.Namespace;

            // The proxy implements only TInterface and routes each of its calls to this
            // interceptor's Invoke.
            Spring.Aop.Framework.ProxyFactory factory = new Spring.Aop.Framework.ProxyFactory();
            factory.AddInterface(typeof(TInterface));
            factory.AddAdvice(interceptor);

            return (TInterface)factory.GetProxy();
        }

        /// <summary>
        /// Per-method data held in _mapperCache. Parameters keeps declaration order so Invoke can
        /// index it by argument position.
        /// </summary>
        private class MapperInfo
        {
            public BindingType MapperType
            {
                get;
                set;
            }
            public string StatementId
            {
                get;
                set;
            }

            public string KeyProperty
            {
                get;
                set;
            }

            public string ValueProperty
            {
                get;
                set;
            }

            public IbatisParameterInfo[] Parameters
            {
                get;
                set;
            }
        }

        private class IbatisParameterInfo
        {
            public string ParameterName
            {
                get;
                set;
            }

            public System.Data.ParameterDirection Direction
            {
                get;
                set;
            }

            public Type Type
            {
                get;
                set;
            }
        }

    }


    /// <summary>
    /// 指定目标方法需要绑定到ibatis的sql符
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public class UpdateAttribute : IbatisSqlMapAttribute
    {
        internal override BindingType MapperType
        {
            get
            {
                // Invoke answers methods with this attribute by calling executor.Update.
                return BindingType.Update;
            }
        }
        public UpdateAttribute(string statementId)
            : base(statementId)
        {
        }
    }
}
