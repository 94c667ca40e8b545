// 替身：iBATIS 数据映射器（Ibatis.DataMapper.*）：一个小的SQL映射引擎，读取sqlMap中的语句，用#name#参数在会话的连接上执行并映射结果。
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Ibatis.Common.Data;
using Ibatis.Common.Utilities;
using Ibatis.Common.Utilities.Objects.Members;
using Ibatis.DataMapper.Configuration;
using Ibatis.DataMapper.Configuration.Interpreters.Config.Xml;
using Ibatis.DataMapper.Exceptions;
using Ibatis.DataMapper.MappedStatements;
using Ibatis.DataMapper.Model;
using Ibatis.DataMapper.Session;

namespace Ibatis.DataMapper.Exceptions
{
    public class DataMapperException : Exception
    {
        public DataMapperException()
        {
        }

        public DataMapperException(string message)
            : base(message)
        {
        }

        public DataMapperException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public DataMapperException(Exception innerException)
            : base(innerException.Message, innerException)
        {
        }

        public DataMapperException(string message, Exception innerException, string statementId)
            : base(message, innerException)
        {
            StatementId = statementId;
        }

        public string StatementId { get; private set; }
    }
}

namespace Ibatis.DataMapper
{
    public interface IDataMapper
    {
    }

    public interface IModelStoreAccessor
    {
        IModelStore ModelStore { get; }
    }

    public interface IDataMapperAccessor
    {
        IDataMapper DataMapper { get; }
    }

    public interface IMapperFactory
    {
        TInterface GetMapper<TInterface>();
    }

    public class DataMapper : IDataMapper, IModelStoreAccessor
    {
        public DataMapper(IModelStore modelStore)
        {
            ModelStore = modelStore;
        }

        public IModelStore ModelStore { get; private set; }
    }

    public class DefaultMapperFactory : IMapperFactory, IDataMapperAccessor
    {
        public DefaultMapperFactory(IDataMapper dataMapper)
        {
            DataMapper = dataMapper;
        }

        public IDataMapper DataMapper { get; private set; }

        /// <summary>
        /// 以所要的接口返回数据映射器
        /// </summary>
        public TInterface GetMapper<TInterface>()
        {
            return (TInterface)DataMapper;
        }
    }
}

namespace Ibatis.DataMapper.Model
{
    public interface IModelStore
    {
        ISessionFactory SessionFactory { get; }

        IMappedStatement GetMappedStatement(string id);
    }

    public class ModelStore : IModelStore
    {
        private readonly IDictionary<string, IMappedStatement> _statements;

        public ModelStore(ISessionFactory sessionFactory, IDictionary<string, IMappedStatement> statements)
        {
            SessionFactory = sessionFactory;
            _statements = statements;
        }

        public ISessionFactory SessionFactory { get; private set; }

        public IMappedStatement GetMappedStatement(string id)
        {
            IMappedStatement statement;
            if (!_statements.TryGetValue(id, out statement))
            {
                throw new DataMapperException("SQL映射中没有名为" + id + "的语句");
            }
            return statement;
        }
    }
}

namespace Ibatis.DataMapper.Session
{
    public interface ISession
    {
        IDbConnection Connection { get; }

        bool IsOpen { get; }

        void Close();
    }

    public interface ISessionFactory
    {
        ISession OpenSession(IDbConnection connection);
    }

    public interface ISessionStore
    {
        ISession CurrentSession { get; }

        void Store(ISession session);

        void Dispose();
    }

    public class SessionFactory : ISessionFactory
    {
        private readonly ISessionStore _sessionStore;

        public SessionFactory(ISessionStore sessionStore)
        {
            _sessionStore = sessionStore;
        }

        public ISession OpenSession(IDbConnection connection)
        {
            Session session = new Session(connection, _sessionStore);
            _sessionStore.Store(session);
            return session;
        }

        private class Session : ISession
        {
            private readonly ISessionStore _sessionStore;

            public Session(IDbConnection connection, ISessionStore sessionStore)
            {
                Connection = connection;
                IsOpen = true;
                _sessionStore = sessionStore;
            }

            public IDbConnection Connection { get; private set; }

            public bool IsOpen { get; private set; }

            public void Close()
            {
                IsOpen = false;
                if (_sessionStore.CurrentSession == this)
                {
                    _sessionStore.Dispose();
                }
            }
        }
    }
}

namespace Ibatis.DataMapper.Session.Stores
{
    /// <summary>
    /// 按名称保存在当前调用上下文中的会话
    /// </summary>
    public class CallContextSessionStore : ISessionStore
    {
        private static readonly ConcurrentDictionary<string, AsyncLocal<ISession>> _slots =
            new ConcurrentDictionary<string, AsyncLocal<ISession>>();

        private readonly AsyncLocal<ISession> _slot;

        public CallContextSessionStore(string sessionName)
        {
            _slot = _slots.GetOrAdd(sessionName, n => new AsyncLocal<ISession>());
        }

        public ISession CurrentSession
        {
            get { return _slot.Value; }
        }

        public void Store(ISession session)
        {
            _slot.Value = session;
        }

        public void Dispose()
        {
            _slot.Value = null;
        }
    }
}

namespace Ibatis.DataMapper.Configuration
{
    public class ConfigurationSetting
    {
        public ISessionStore SessionStore { get; set; }

        public IGetAccessorFactory GetAccessorFactory { get; set; }

        public ISetAccessorFactory SetAccessorFactory { get; set; }

        public DataSource DataSource { get; set; }
    }

    /// <summary>
    /// 已读入的设置与sqlMap元素
    /// </summary>
    public interface IConfigurationStore
    {
        IDictionary<string, string> Settings { get; }

        IList<XElement> SqlMaps { get; }
    }

    public class ConfigurationStore : IConfigurationStore
    {
        private readonly IDictionary<string, string> _settings = new Dictionary<string, string>();
        private readonly IList<XElement> _sqlMaps = new List<XElement>();

        public IDictionary<string, string> Settings
        {
            get { return _settings; }
        }

        public IList<XElement> SqlMaps
        {
            get { return _sqlMaps; }
        }
    }

    public interface IConfigurationEngine
    {
        ConfigurationSetting ConfigurationSetting { get; }

        IConfigurationStore ConfigurationStore { get; }

        void RegisterInterpreter(CodeConfigurationInterpreter interpreter);

        IMapperFactory BuildMapperFactory();
    }

    public class DefaultConfigurationEngine : IConfigurationEngine
    {
        private readonly List<CodeConfigurationInterpreter> _interpreters = new List<CodeConfigurationInterpreter>();

        public DefaultConfigurationEngine()
        {
            ConfigurationSetting = new ConfigurationSetting();
            ConfigurationStore = new ConfigurationStore();
        }

        public ConfigurationSetting ConfigurationSetting { get; private set; }

        public IConfigurationStore ConfigurationStore { get; private set; }

        public void RegisterInterpreter(CodeConfigurationInterpreter interpreter)
        {
            _interpreters.Add(interpreter);
        }

        /// <summary>
        /// 用当前设置（数据源、会话存储、存取器工厂）建立映射器工厂
        /// </summary>
        public IMapperFactory BuildMapperFactory()
        {
            IDictionary<string, IMappedStatement> statements = new Dictionary<string, IMappedStatement>();
            foreach (CodeConfigurationInterpreter interpreter in _interpreters)
            {
                foreach (IMappedStatement statement in interpreter.Interpret(ConfigurationSetting))
                {
                    statements[statement.Id] = statement;
                }
            }
            ISessionFactory sessionFactory = new SessionFactory(ConfigurationSetting.SessionStore);
            return new DefaultMapperFactory(new DataMapper(new ModelStore(sessionFactory, statements)));
        }
    }
}

namespace Ibatis.DataMapper.Configuration.Interpreters.Config.Xml
{
    /// <summary>
    /// 把配置库中sqlMap的语句元素解释为映射语句
    /// </summary>
    public class CodeConfigurationInterpreter
    {
        private static readonly string[] StatementElements = { "select", "insert", "update", "delete", "statement" };

        private readonly IConfigurationStore _store;

        public CodeConfigurationInterpreter(IConfigurationStore store)
        {
            _store = store;
        }

        public IEnumerable<IMappedStatement> Interpret(ConfigurationSetting setting)
        {
            string value;
            bool useStatementNamespaces = _store.Settings.TryGetValue("useStatementNamespaces", out value) && bool.Parse(value);
            // Each statement's SQL is the trimmed text of the whole element, and only the five
            // element names above are read. Unlike iBATIS, this stub does not process dynamic tags
            // such as isNotNull, include fragments, procedure elements or result maps, so the text
            // of any nested tag is simply joined into the SQL.
            return _store.SqlMaps.SelectMany(map => map.Descendants()
                .Where(e => StatementElements.Contains(e.Name.LocalName))
                .Select(e => new MappedStatement(
                    (useStatementNamespaces ? (string)map.Attribute("namespace") + "." : string.Empty) + (string)e.Attribute("id"),
                    e.Value.Trim(), TypeUtils.ResolveType((string)e.Attribute("resultClass")), setting)))
                .ToList();
        }
    }
}

namespace Ibatis.DataMapper.Configuration.Interpreters.Config.Xml.Processor
{
    /// <summary>
    /// 读取SqlMapConfig的setting属性
    /// </summary>
    public class XmlConfigProcessor
    {
        public void Process(XmlReader reader, IConfigurationStore store)
        {
            // Only the attributes of setting elements are read here. The providers, database and
            // sqlMaps sections that an iBATIS SqlMap.config also holds are ignored in this stub.
            foreach (XElement setting in XElement.Load(reader).Descendants().Where(e => e.Name.LocalName == "setting"))
            {
                foreach (XAttribute attribute in setting.Attributes())
                {
                    store.Settings[attribute.Name.LocalName] = attribute.Value;
                }
            }
        }
    }

    /// <summary>
    /// 读入一个sqlMap映射文件
    /// </summary>
    public class XmlMappingProcessor
    {
        public void Process(XmlReader reader, IConfigurationStore store)
        {
            store.SqlMaps.Add(XElement.Load(reader));
        }
    }
}

namespace Ibatis.DataMapper.MappedStatements
{
    public interface IMappedStatement
    {
        string Id { get; }

        object ExecuteInsert(ISession session, object parameterObject);

        int ExecuteUpdate(ISession session, object parameterObject);

        DataTable ExecuteQueryForDataTable(ISession session, object parameterObject);

        DataSet ExecuteQueryForDataSet(ISession session, object parameterObject, string[] tableNames);

        IList ExecuteQueryForList(ISession session, object parameterObject);

        void ExecuteQueryForList(ISession session, object parameterObject, IList resultObject);

        IList<T> ExecuteQueryForList<T>(ISession session, object parameterObject);

        void ExecuteQueryForList<T>(ISession session, object parameterObject, IList<T> resultObject);

        object ExecuteQueryForObject(ISession session, object parameterObject, object resultObject);

        T ExecuteQueryForObject<T>(ISession session, object parameterObject, T resultObject);

        IDbCommand GetDbCommand(ISession session, object parameterObject);
    }

    /// <summary>
    /// 一条映射语句：#name#参数取自IDictionary、简单值或对象属性；行映射为Hashtable、简单类型（首列）或结果类
    /// </summary>
    public class MappedStatement : IMappedStatement
    {
        private static readonly Regex ParameterPattern = new Regex("#([^#]+)#");

        private readonly string _sql;
        private readonly Type _resultClass;
        private readonly DataSource _dataSource;
        private readonly IGetAccessorFactory _getAccessorFactory;
        private readonly ISetAccessorFactory _setAccessorFactory;

        public MappedStatement(string id, string sql, Type resultClass, ConfigurationSetting setting)
        {
            Id = id;
            _sql = sql;
            _resultClass = resultClass;
            _dataSource = setting.DataSource;
            _getAccessorFactory = setting.GetAccessorFactory;
            _setAccessorFactory = setting.SetAccessorFactory;
        }

        public string Id { get; private set; }

        public object ExecuteInsert(ISession session, object parameterObject)
        {
            object key = GetDbCommand(session, parameterObject).ExecuteScalar();
            return key == DBNull.Value ? null : key;
        }

        public int ExecuteUpdate(ISession session, object parameterObject)
        {
            return GetDbCommand(session, parameterObject).ExecuteNonQuery();
        }

        public DataTable ExecuteQueryForDataTable(ISession session, object parameterObject)
        {
            DataTable table = new DataTable();
            using (IDataReader reader = GetDbCommand(session, parameterObject).ExecuteReader())
            {
                table.Load(reader);
            }
            return table;
        }

        public DataSet ExecuteQueryForDataSet(ISession session, object parameterObject, string[] tableNames)
        {
            DataSet dataSet = new DataSet();
            using (IDataReader reader = GetDbCommand(session, parameterObject).ExecuteReader())
            {
                dataSet.Load(reader, LoadOption.OverwriteChanges, tableNames.Length > 0 ? tableNames : new[] { "Table" });
            }
            return dataSet;
        }

        public IList ExecuteQueryForList(ISession session, object parameterObject)
        {
            IList list = new ArrayList();
            ExecuteQueryForList(session, parameterObject, list);
            return list;
        }

        public void ExecuteQueryForList(ISession session, object parameterObject, IList resultObject)
        {
            Query(session, parameterObject, r =>
            {
                resultObject.Add(MapRow(r, _resultClass, null));
                return true;
            });
        }

        public IList<T> ExecuteQueryForList<T>(ISession session, object parameterObject)
        {
            IList<T> list = new List<T>();
            ExecuteQueryForList<T>(session, parameterObject, list);
            return list;
        }

        public void ExecuteQueryForList<T>(ISession session, object parameterObject, IList<T> resultObject)
        {
            Query(session, parameterObject, r =>
            {
                resultObject.Add((T)MapRow(r, ResultType<T>(), null));
                return true;
            });
        }

        public object ExecuteQueryForObject(ISession session, object parameterObject, object resultObject)
        {
            object result = resultObject;
            Query(session, parameterObject, r =>
            {
                result = MapRow(r, _resultClass, resultObject);
                return false;
            });
            return result;
        }

        public T ExecuteQueryForObject<T>(ISession session, object parameterObject, T resultObject)
        {
            T result = resultObject;
            Query(session, parameterObject, r =>
            {
                result = (T)MapRow(r, ResultType<T>(), resultObject);
                return false;
            });
            return result;
        }

        public IDbCommand GetDbCommand(ISession session, object parameterObject)
        {
            IDbCommand command = session.Connection.CreateCommand();
            DbProvider provider = _dataSource.DbProvider;
            command.CommandText = ParameterPattern.Replace(_sql, m =>
            {
                string name = m.Groups[1].Value;
                string parameterName = provider.UseParameterPrefixInParameter ? provider.ParameterPrefix + name : name;
                if (!command.Parameters.Contains(parameterName))
                {
                    IDbDataParameter parameter = command.CreateParameter();
                    parameter.ParameterName = parameterName;
                    parameter.Value = GetParameterValue(parameterObject, name) ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                }
                return provider.UseParameterPrefixInSql ? provider.ParameterPrefix + name : name;
            });
            if (_dataSource.CommandTimeout >= 0)
            {
                command.CommandTimeout = _dataSource.CommandTimeout;
            }
            return command;
        }

        private object GetParameterValue(object parameterObject, string name)
        {
            IDictionary dictionary = parameterObject as IDictionary;
            if (dictionary != null)
            {
                return dictionary[name];
            }
            if (parameterObject == null || TypeUtils.IsSimpleType(parameterObject.GetType()))
            {
                return parameterObject;
            }
            IGetAccessor accessor = _getAccessorFactory.CreateGetAccessor(parameterObject.GetType(), name);
            if (accessor == null)
            {
                throw new DataMapperException(string.Format("类型{0}没有名为{1}的属性", parameterObject.GetType(), name));
            }
            return accessor.Get(parameterObject);
        }

        /// <summary>
        /// 语句的结果类可赋给T时用结果类，否则用T
        /// </summary>
        private Type ResultType<T>()
        {
            return typeof(T).IsAssignableFrom(_resultClass ?? typeof(Hashtable)) ? _resultClass : typeof(T);
        }

        private void Query(ISession session, object parameterObject, Func<IDataRecord, bool> onRow)
        {
            using (IDataReader reader = GetDbCommand(session, parameterObject).ExecuteReader())
            {
                while (reader.Read())
                {
                    if (!onRow(reader))
                    {
                        break;
                    }
                }
            }
        }

        private object MapRow(IDataRecord record, Type type, object target)
        {
            type = (target != null) ? target.GetType() : (type ?? typeof(Hashtable));
            if (TypeUtils.IsSimpleType(type))
            {
                return TypeUtils.ChangeType(record.GetValue(0), type);
            }
            target = target ?? Activator.CreateInstance(type);
            IDictionary dictionary = target as IDictionary;
            for (int i = 0; i < record.FieldCount; i++)
            {
                object value = record.IsDBNull(i) ? null : record.GetValue(i);
                if (dictionary != null)
                {
                    dictionary[record.GetName(i)] = value;
                    continue;
                }
                ISetAccessor accessor = _setAccessorFactory.CreateSetAccessor(type, record.GetName(i));
                if (accessor != null)
                {
                    accessor.Set(target, value);
                }
            }
            return target;
        }
    }
}
