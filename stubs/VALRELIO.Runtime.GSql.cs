// 替身：GSql ADO 客户端（VALRELIO.Runtime.GSql.*），把 G-SQL 按规则译为原生方言后交给连接串中指定的原生提供程序（Npgsql）执行。
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Npgsql;
using VALRELIO.Runtime.GSql.Client.ADO.Enum;
using VALRELIO.Runtime.GSql.Diagnostics;

namespace VALRELIO.Runtime.GSql.Exception
{
    public class GSqlException : System.Exception
    {
        public GSqlException(string message)
            : base(message)
        {
        }
    }
}

namespace VALRELIO.Runtime.GSql.Diagnostics
{
    /// <summary>
    /// 每条GSql命令执行前后触发的事件
    /// </summary>
    public static class PerfCounterUtils
    {
        public static event EventHandler BeforeExecuteCommand;

        public static event EventHandler SuccessExecuteCommand;

        public static event EventHandler FailureExecuteCommand;

        internal static T Execute<T>(object sender, Func<T> execute)
        {
            Raise(BeforeExecuteCommand, sender);
            try
            {
                T result = execute();
                Raise(SuccessExecuteCommand, sender);
                return result;
            }
            catch
            {
                Raise(FailureExecuteCommand, sender);
                throw;
            }
        }

        private static void Raise(EventHandler handler, object sender)
        {
            if (handler != null)
            {
                handler(sender, EventArgs.Empty);
            }
        }
    }
}

namespace VALRELIO.Runtime.GSql.Client.ADO.Enum
{
    public enum TranslateMode
    {
        NONE,
        TRANSLATE
    }
}

namespace VALRELIO.Runtime.GSql.Client.ADO
{
    /// <summary>
    /// GSql参数类型，按名称对应System.Data.DbType
    /// </summary>
    public enum GSqlDbType
    {
        Unknown = -1,
        String,
        Int32,
        Int64,
        Decimal,
        Double,
        Boolean,
        DateTime,
        Binary
    }

    public class GSqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string NativeConnectionString
        {
            get { return Get("NativeConnectionString"); }
            set { this["NativeConnectionString"] = value; }
        }

        public string NativeProvider
        {
            get { return Get("NativeProvider"); }
            set { this["NativeProvider"] = value; }
        }

        public string TranslateMode
        {
            get { return Get("TranslateMode"); }
            set { this["TranslateMode"] = value; }
        }

        public string NativeDBType
        {
            get { return Get("NativeDBType"); }
            set { this["NativeDBType"] = value; }
        }

        private string Get(string key)
        {
            object value;
            return TryGetValue(key, out value) ? (string)value : null;
        }
    }

    /// <summary>
    /// G-SQL到原生方言的翻译规则
    /// </summary>
    internal static class GSqlTranslator
    {
        /// <summary>
        /// G-SQL的delete可省略from，PostgreSQL不可以
        /// </summary>
        private static readonly Regex DeleteWithoutFrom = new Regex(@"(^|;)(\s*delete)\s+(?!from\b)", RegexOptions.IgnoreCase);

        public static string Translate(GSqlConnectionStringBuilder builder, string gsql)
        {
            if (!string.Equals(builder.TranslateMode, TranslateMode.TRANSLATE.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return gsql;
            }
            if (string.Equals(builder.NativeDBType, "PostgreSQL", StringComparison.OrdinalIgnoreCase))
            {
                gsql = DeleteWithoutFrom.Replace(gsql, "$1$2 from ");
            }
            return gsql;
        }
    }

    public class GSqlProviderFactory
    {
        public static readonly GSqlProviderFactory Instance = new GSqlProviderFactory();

        static GSqlProviderFactory()
        {
            DbProviderFactories.RegisterFactory("Npgsql", NpgsqlFactory.Instance);
        }

        /// <summary>
        /// 按提供程序名称取原生工厂
        /// </summary>
        internal static DbProviderFactory GetNativeFactory(string providerName)
        {
            return DbProviderFactories.GetFactory(providerName);
        }

        public GSqlCommand CreateCommand()
        {
            return new GSqlCommand();
        }

        public IDbDataAdapter CreateDataAdapter()
        {
            return new GSqlDataAdapter();
        }
    }

    /// <summary>
    /// 在原生命令上填充DataSet，并触发执行事件
    /// </summary>
    internal class GSqlDataAdapter : DbDataAdapter
    {
        public override int Fill(DataSet dataSet)
        {
            return PerfCounterUtils.Execute(this, () => base.Fill(dataSet));
        }
    }

    /// <summary>
    /// 只被GSqlDbProvider按名称引用
    /// </summary>
    public class GSqlCommandBuilder
    {
    }

    public class GSqlConnection : DbConnection
    {
        private string _connectionString = string.Empty;

        public override string ConnectionString
        {
            get { return _connectionString; }
            set
            {
                _connectionString = value;
                ConnectionStringChanged = true;
            }
        }

        /// <summary>
        /// 连接串在原生连接建立后是否被修改
        /// </summary>
        public bool ConnectionStringChanged { get; protected set; }

        public DbConnection NativeConnection { get; protected set; }

        public GSqlProviderFactory GSqlProviderFactory
        {
            get { return GSqlProviderFactory.Instance; }
        }

        internal GSqlConnectionStringBuilder ConnectionStringBuilder
        {
            get { return new GSqlConnectionStringBuilder { ConnectionString = _connectionString }; }
        }

        public override ConnectionState State
        {
            get { return NativeConnection == null ? ConnectionState.Closed : NativeConnection.State; }
        }

        public override string Database
        {
            get { return NativeConnection == null ? string.Empty : NativeConnection.Database; }
        }

        public override string DataSource
        {
            get { return NativeConnection == null ? string.Empty : NativeConnection.DataSource; }
        }

        public override string ServerVersion
        {
            get { return NativeConnection.ServerVersion; }
        }

        public override void ChangeDatabase(string databaseName)
        {
            NativeConnection.ChangeDatabase(databaseName);
        }

        public override void Open()
        {
            if (NativeConnection == null || ConnectionStringChanged)
            {
                GSqlConnectionStringBuilder builder = ConnectionStringBuilder;
                NativeConnection = GSqlProviderFactory.GetNativeFactory(builder.NativeProvider).CreateConnection();
                NativeConnection.ConnectionString = builder.NativeConnectionString;
                ConnectionStringChanged = false;
            }
            if (NativeConnection.State != ConnectionState.Open)
            {
                NativeConnection.Open();
            }
        }

        public override void Close()
        {
            if (NativeConnection != null)
            {
                NativeConnection.Close();
            }
        }

        public new GSqlTransaction BeginTransaction()
        {
            return (GSqlTransaction)BeginDbTransaction(IsolationLevel.Unspecified);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return new GSqlTransaction(this, NativeConnection.BeginTransaction(isolationLevel));
        }

        protected override DbCommand CreateDbCommand()
        {
            return new GSqlCommand { Connection = this };
        }
    }

    public class GSqlTransaction : DbTransaction
    {
        private readonly GSqlConnection _connection;

        internal GSqlTransaction(GSqlConnection connection, DbTransaction nativeTransaction)
        {
            _connection = connection;
            NativeTransaction = nativeTransaction;
        }

        public DbTransaction NativeTransaction { get; private set; }

        public static GSqlTransaction FromNativeTransaction(GSqlConnection connection, DbTransaction nativeTransaction)
        {
            return new GSqlTransaction(connection, nativeTransaction);
        }

        protected override DbConnection DbConnection
        {
            get { return _connection; }
        }

        public override IsolationLevel IsolationLevel
        {
            get { return NativeTransaction.IsolationLevel; }
        }

        public override void Commit()
        {
            NativeTransaction.Commit();
        }

        public override void Rollback()
        {
            NativeTransaction.Rollback();
        }
    }

    public class GSqlParameter : DbParameter
    {
        private DbType _dbType = (DbType)(-1);

        public GSqlParameter()
        {
            GSqlDbType = GSqlDbType.Unknown;
            Direction = ParameterDirection.Input;
        }

        public GSqlDbType GSqlDbType { get; set; }

        public override DbType DbType
        {
            get { return _dbType; }
            set { _dbType = value; }
        }

        public override ParameterDirection Direction { get; set; }

        public override bool IsNullable { get; set; }

        public override string ParameterName { get; set; }

        public override int Size { get; set; }

        public override string SourceColumn { get; set; }

        public override bool SourceColumnNullMapping { get; set; }

        public override object Value { get; set; }

        public override void ResetDbType()
        {
            _dbType = (DbType)(-1);
            GSqlDbType = GSqlDbType.Unknown;
        }

        internal DbParameter ToNative(DbCommand nativeCommand)
        {
            DbParameter parameter = nativeCommand.CreateParameter();
            parameter.ParameterName = ParameterName;
            parameter.Direction = Direction;
            parameter.Value = Value ?? DBNull.Value;
            if (GSqlDbType != GSqlDbType.Unknown)
            {
                parameter.DbType = (DbType)System.Enum.Parse(typeof(DbType), GSqlDbType.ToString());
            }
            else if (_dbType >= 0)
            {
                parameter.DbType = _dbType;
            }
            if (Size > 0)
            {
                parameter.Size = Size;
            }
            return parameter;
        }
    }

    public class GSqlParameterCollection : DbParameterCollection
    {
        private readonly List<DbParameter> _items = new List<DbParameter>();

        public override int Count
        {
            get { return _items.Count; }
        }

        public override object SyncRoot
        {
            get { return _items; }
        }

        public override int Add(object value)
        {
            _items.Add((DbParameter)value);
            return _items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (object value in values)
            {
                Add(value);
            }
        }

        public override void Clear()
        {
            _items.Clear();
        }

        public override bool Contains(object value)
        {
            return _items.Contains((DbParameter)value);
        }

        public override bool Contains(string value)
        {
            return IndexOf(value) >= 0;
        }

        public override void CopyTo(Array array, int index)
        {
            ((ICollection)_items).CopyTo(array, index);
        }

        public override IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        public override int IndexOf(object value)
        {
            return _items.IndexOf((DbParameter)value);
        }

        public override int IndexOf(string parameterName)
        {
            return _items.FindIndex(p => p.ParameterName == parameterName);
        }

        public override void Insert(int index, object value)
        {
            _items.Insert(index, (DbParameter)value);
        }

        public override void Remove(object value)
        {
            _items.Remove((DbParameter)value);
        }

        public override void RemoveAt(int index)
        {
            _items.RemoveAt(index);
        }

        public override void RemoveAt(string parameterName)
        {
            RemoveAt(IndexOf(parameterName));
        }

        protected override DbParameter GetParameter(int index)
        {
            return _items[index];
        }

        protected override DbParameter GetParameter(string parameterName)
        {
            return _items[IndexOf(parameterName)];
        }

        protected override void SetParameter(int index, DbParameter value)
        {
            _items[index] = value;
        }

        protected override void SetParameter(string parameterName, DbParameter value)
        {
            _items[IndexOf(parameterName)] = value;
        }
    }

    public class GSqlCommand : DbCommand
    {
        private readonly GSqlParameterCollection _parameters = new GSqlParameterCollection();
        private DbCommand _nativeCommand;

        public GSqlCommand()
        {
            CommandTimeout = 30;
            CommandType = CommandType.Text;
        }

        public override string CommandText { get; set; }

        public override int CommandTimeout { get; set; }

        public override CommandType CommandType { get; set; }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection { get; set; }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return _parameters; }
        }

        protected override DbTransaction DbTransaction { get; set; }

        /// <summary>
        /// 已译为原生方言、带参数与事务的原生命令
        /// </summary>
        public DbCommand NativeCommand
        {
            get
            {
                GSqlConnection connection = (GSqlConnection)Connection;
                GSqlTransaction transaction = Transaction as GSqlTransaction;
                _nativeCommand = connection.NativeConnection.CreateCommand();
                _nativeCommand.CommandText = GSqlTranslator.Translate(connection.ConnectionStringBuilder, CommandText);
                _nativeCommand.CommandType = CommandType;
                _nativeCommand.CommandTimeout = CommandTimeout;
                _nativeCommand.Transaction = transaction == null ? null : transaction.NativeTransaction;
                foreach (GSqlParameter parameter in _parameters)
                {
                    _nativeCommand.Parameters.Add(parameter.ToNative(_nativeCommand));
                }
                return _nativeCommand;
            }
        }

        public GSqlParameter CreateGSqlParameter()
        {
            return new GSqlParameter();
        }

        protected override DbParameter CreateDbParameter()
        {
            return CreateGSqlParameter();
        }

        public override int ExecuteNonQuery()
        {
            return Execute(c => c.ExecuteNonQuery());
        }

        public override object ExecuteScalar()
        {
            return Execute(c => c.ExecuteScalar());
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            // CloseConnection不交给原生读取器：关闭读取器时关闭的是GSql连接，由它决定如何释放原生连接
            DbDataReader reader = Execute(c => c.ExecuteReader(behavior & ~CommandBehavior.CloseConnection));
            if ((behavior & CommandBehavior.CloseConnection) != 0)
            {
                DbConnection connection = Connection;
                ((NpgsqlDataReader)reader).ReaderClosed += (sender, e) => connection.Close();
            }
            return reader;
        }

        public override void Prepare()
        {
            NativeCommand.Prepare();
        }

        public override void Cancel()
        {
            if (_nativeCommand != null)
            {
                _nativeCommand.Cancel();
            }
        }

        private T Execute<T>(Func<DbCommand, T> execute)
        {
            DbCommand nativeCommand = NativeCommand;
            return PerfCounterUtils.Execute(this, () =>
            {
                T result = execute(nativeCommand);
                for (int i = 0; i < _parameters.Count; i++)
                {
                    if (_parameters[i].Direction != ParameterDirection.Input)
                    {
                        _parameters[i].Value = nativeCommand.Parameters[i].Value;
                    }
                }
                return result;
            });
        }
    }
}
