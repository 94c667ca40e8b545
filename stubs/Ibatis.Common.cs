// 替身：iBATIS 公共部分（Ibatis.Common.*）：数据源、提供程序描述、类型解析与属性存取接口。
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using Ibatis.Common.Utilities.TypesResolver;

namespace Ibatis.Common.Data
{
    /// <summary>
    /// ADO提供程序描述
    /// </summary>
    public class DbProvider
    {
        private Type _connectionType;

        public string Id { get; set; }

        public string AssemblyName { get; set; }

        public string CommandBuilderClass { get; set; }

        public string DbCommandClass { get; set; }

        public string DbConnectionClass { get; set; }

        public string Description { get; set; }

        public bool IsDefault { get; set; }

        public bool IsEnabled { get; set; }

        public string ParameterDbTypeClass { get; set; }

        public string ParameterDbTypeProperty { get; set; }

        public string ParameterPrefix { get; set; }

        public bool SetDbParameterPrecision { get; set; }

        public bool SetDbParameterScale { get; set; }

        public bool SetDbParameterSize { get; set; }

        public bool UseDeriveParameters { get; set; }

        public bool UseParameterPrefixInParameter { get; set; }

        public bool UseParameterPrefixInSql { get; set; }

        public bool UsePositionalParameters { get; set; }

        public bool AllowMARS { get; set; }

        /// <summary>
        /// 按程序集和类名解析连接类型
        /// </summary>
        public void Initialize()
        {
            _connectionType = Type.GetType(DbConnectionClass + ", " + AssemblyName, true);
        }

        public virtual IDbConnection CreateConnection()
        {
            return (IDbConnection)Activator.CreateInstance(_connectionType);
        }
    }

    public class DataSource
    {
        public DataSource(string name, string connectionString, int commandTimeout, DbProvider dbProvider)
        {
            Name = name;
            ConnectionString = connectionString;
            CommandTimeout = commandTimeout;
            DbProvider = dbProvider;
        }

        public string Name { get; private set; }

        public string ConnectionString { get; private set; }

        /// <summary>
        /// 命令超时秒数，小于0时使用命令默认值
        /// </summary>
        public int CommandTimeout { get; private set; }

        public DbProvider DbProvider { get; private set; }
    }
}

namespace Ibatis.Common.Utilities
{
    public static class TypeUtils
    {
        static TypeUtils()
        {
            TypeResolver = new CachedTypeResolver(new TypeResolver());
        }

        public static ITypeResolver TypeResolver { get; set; }

        public static Type ResolveType(string typeName)
        {
            return string.IsNullOrEmpty(typeName) ? null : TypeResolver.Resolve(typeName);
        }

        /// <summary>
        /// 可由单列值表示的类型
        /// </summary>
        public static bool IsSimpleType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Guid);
        }

        /// <summary>
        /// 把数据库值转换为目标类型，null转换为类型的默认值
        /// </summary>
        public static object ChangeType(object value, Type type)
        {
            if (value == null || value == DBNull.Value)
            {
                return (type.IsValueType && Nullable.GetUnderlyingType(type) == null) ? Activator.CreateInstance(type) : null;
            }
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type);
        }
    }
}

namespace Ibatis.Common.Utilities.TypesResolver
{
    public interface ITypeResolver
    {
        Type Resolve(string typeName);
    }

    /// <summary>
    /// 解析内置别名和程序集限定类型名
    /// </summary>
    public class TypeResolver : ITypeResolver
    {
        private static readonly IDictionary<string, Type> Aliases = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "hashtable", typeof(Hashtable) },
            { "map", typeof(Hashtable) },
            { "int", typeof(int) },
            { "long", typeof(long) },
            { "string", typeof(string) },
            { "decimal", typeof(decimal) },
            { "double", typeof(double) },
            { "bool", typeof(bool) },
            { "datetime", typeof(DateTime) }
        };

        public Type Resolve(string typeName)
        {
            Type type;
            return Aliases.TryGetValue(typeName, out type) ? type : Type.GetType(typeName, true);
        }
    }

    public class CachedTypeResolver : ITypeResolver
    {
        private readonly ITypeResolver _resolver;
        private readonly ConcurrentDictionary<string, Type> _cache = new ConcurrentDictionary<string, Type>();

        public CachedTypeResolver(ITypeResolver resolver)
        {
            _resolver = resolver;
        }

        public Type Resolve(string typeName)
        {
            return _cache.GetOrAdd(typeName, _resolver.Resolve);
        }
    }
}

namespace Ibatis.Common.Utilities.Objects.Members
{
    public interface IGetAccessor
    {
        object Get(object target);
    }

    public interface ISetAccessor
    {
        void Set(object target, object value);
    }

    public interface IGetAccessorFactory
    {
        /// <summary>
        /// 类型没有该成员时返回null
        /// </summary>
        IGetAccessor CreateGetAccessor(Type targetType, string name);
    }

    public interface ISetAccessorFactory
    {
        /// <summary>
        /// 类型没有该成员时返回null
        /// </summary>
        ISetAccessor CreateSetAccessor(Type targetType, string name);
    }
}
