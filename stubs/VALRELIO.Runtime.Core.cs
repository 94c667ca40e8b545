// 替身：VALRELIO 运行时核心（VALRELIO.Runtime.Core、.Databases、.Transactions），只含本项目调用的成员。
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Spring.Data.Common;
using VALRELIO.Runtime.Config;

namespace VALRELIO.Runtime.Core
{
    /// <summary>
    /// 运行时监听器：运行时启动和刷新时调用
    /// </summary>
    public abstract class AbstractRuntimeListener
    {
        public abstract void OnStart(RuntimeEventArgs e);

        public abstract void OnRefresh(RuntimeEventArgs e);

        public abstract bool AllowParallel { get; }
    }

    public class RuntimeEventArgs : EventArgs
    {
        public VALRELIOConfiguration SysConfig { get; set; }
    }

    public static class RuntimeResolver
    {
        /// <summary>
        /// 按程序集限定名解析类型，名称为空时返回null
        /// </summary>
        public static Type ResolveRuntimeType(string typeName, bool throwOnError)
        {
            return string.IsNullOrEmpty(typeName) ? null : Type.GetType(typeName, throwOnError);
        }
    }

    public class SystemInfo
    {
        public static readonly SystemInfo Instance = new SystemInfo();

        public bool ApplicationDebugMode { get; set; }
    }
}

namespace VALRELIO.Runtime.Core.Databases
{
    public interface IGTPDbProvider : IDbProvider
    {
        string DataSourceName { get; }

        string ProviderName { get; }

        string DatabaseType { get; }
    }

    /// <summary>
    /// 读取BizConfigDirectory下的datasource.config
    /// </summary>
    public static class VALRELIODbProviderFactory
    {
        private const string ConfigFileName = "datasource.config";

        /// <summary>
        /// 配置文件在首次使用时读入一次，文件不存在时为空文档
        /// </summary>
        private static readonly Lazy<XDocument> _config = new Lazy<XDocument>(() =>
        {
            string file = Path.Combine(VALRELIOConfigurationManager.BizConfigDirectory, ConfigFileName);
            return File.Exists(file) ? XDocument.Load(file) : new XDocument();
        });

        public static IGTPDbProvider GetDbProvider(string dsName)
        {
            return ReadConfig("datasource").Where(p => p.ContainsKey("DataSourceName") && p["DataSourceName"] == dsName)
                .Select(p => new GTPDbProvider(p)).FirstOrDefault();
        }

        /// <summary>
        /// 配置文件中指定元素下的property(name, value)集合
        /// </summary>
        internal static IEnumerable<IDictionary<string, string>> ReadConfig(string elementName)
        {
            return _config.Value.Descendants(elementName).Select(e => (IDictionary<string, string>)e.Elements("property")
                .ToDictionary(p => (string)p.Attribute("name"), p => (string)p.Attribute("value"))).ToList();
        }

        private class GTPDbProvider : IGTPDbProvider
        {
            private readonly IDictionary<string, string> _properties;

            public GTPDbProvider(IDictionary<string, string> properties)
            {
                _properties = properties;
            }

            public string DataSourceName
            {
                get { return _properties["DataSourceName"]; }
            }

            public string ProviderName
            {
                get { return _properties["ProviderName"]; }
            }

            public string DatabaseType
            {
                get { return _properties["DatabaseType"]; }
            }

            public string ConnectionString
            {
                get { return _properties["ConnectionString"]; }
            }

            public IDbConnection CreateConnection()
            {
                DbConnection connection = GSql.Client.ADO.GSqlProviderFactory.GetNativeFactory(ProviderName).CreateConnection();
                connection.ConnectionString = ConnectionString;
                return connection;
            }
        }
    }

    public class DatabaseConfig
    {
        public static readonly DatabaseConfig Instance = new DatabaseConfig();

        private DatabaseConfig()
        {
            IDictionary<string, string> sequence = VALRELIODbProviderFactory.ReadConfig("sequence").FirstOrDefault()
                ?? new Dictionary<string, string>();
            string value;
            SequenceConfig = new SequenceConfig
            {
                DataSourceName = sequence.TryGetValue("DataSourceName", out value) ? value : "default",
                PoolSize = sequence.TryGetValue("PoolSize", out value) ? int.Parse(value) : 20
            };
        }

        public SequenceConfig SequenceConfig { get; private set; }
    }

    public class SequenceConfig
    {
        public string DataSourceName { get; set; }

        public int PoolSize { get; set; }
    }
}

namespace VALRELIO.Runtime.Core.Transactions
{
    public enum PropagationOption
    {
        Required,
        RequiresNew
    }

    /// <summary>
    /// 线程上的事务范围：范围内每个数据源共用一个已开始事务的连接
    /// </summary>
    public class DefaultTransactionScope : IDisposable
    {
        [ThreadStatic]
        private static DefaultTransactionScope _current;

        private readonly DefaultTransactionScope _outer;
        private readonly DefaultTransactionScope _root;
        private readonly Dictionary<string, Spring.Data.Support.ConnectionTxPair> _pairs =
            new Dictionary<string, Spring.Data.Support.ConnectionTxPair>();
        private bool _completed;
        private bool _rollbackOnly;

        public DefaultTransactionScope(PropagationOption option = PropagationOption.Required)
        {
            _outer = _current;
            _root = (option == PropagationOption.Required && _outer != null) ? _outer._root : this;
            _current = this;
        }

        internal static DefaultTransactionScope Current
        {
            get { return _current == null ? null : _current._root; }
        }

        /// <summary>
        /// 数据源在本范围内的连接与事务，首次使用时打开连接并开始事务
        /// </summary>
        internal Spring.Data.Support.ConnectionTxPair GetPair(IDbProvider provider, bool create)
        {
            Spring.Data.Support.ConnectionTxPair pair;
            if (!_pairs.TryGetValue(provider.ConnectionString, out pair) && create)
            {
                IDbConnection connection = provider.CreateConnection();
                connection.Open();
                pair = new Spring.Data.Support.ConnectionTxPair(connection, connection.BeginTransaction());
                _pairs.Add(provider.ConnectionString, pair);
            }
            return pair;
        }

        public void Complete()
        {
            _completed = true;
        }

        public void Dispose()
        {
            _current = _outer;
            if (_root != this)
            {
                _root._rollbackOnly |= !_completed;
                return;
            }
            foreach (Spring.Data.Support.ConnectionTxPair pair in _pairs.Values)
            {
                if (_completed && !_rollbackOnly)
                {
                    pair.Transaction.Commit();
                }
                else
                {
                    pair.Transaction.Rollback();
                }
                pair.Connection.Close();
            }
            _pairs.Clear();
        }
    }
}
