/*
 * Wraps one provider connection for explicit open, transaction, query and close calls, and offers
 * static overloads that fetch a connection by data source name, run one command and close it
 * again. Every command passes through CreateCommand, which copies the caller's DataParameter
 * values into provider parameters; after execution FillOutputParameterValues copies output values
 * back into the same array. Instance methods need OpenDatabase first and join either the
 * transaction begun here or an ambient ADO transaction. The static sequence methods delegate to a
 * generator that hands out numbers from a per-name in-memory pool and reserves blocks by updating
 * a row in the VALRELIO_SEQUENCE table.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using VALRELIO.Runtime.Common.Logging;

namespace VALRELIO.Runtime.DataService
{
    using VALRELIO.Runtime.GSql.Exception;
    using VALRELIO.Runtime.GSql.Client.ADO;
    using VALRELIO.Runtime.GSql.Client.ADO.Enum;

    /// <summary>
    /// GSql数据操作类。
    /// </summary>
    public class GSqlDataAccess : IDisposable
    {
        #region Private member variable
        /// <summary>
        /// Set only by the internal constructor; every instance query, transaction and close call
        /// runs on this connection.
        /// </summary>
        private GSqlConnection _connection;
        private static readonly IGTPLog logger = VALRELIOLogManager.GetLogger<GSqlDataAccess>();
        #endregion

        #region Protected methods
        /// <summary>
        /// type: GSqlConnection（内部使用，避免导出导致与GSqlEntityDAO中的字段名字相同而在Nemo中出现冲突）
        /// Connection
        /// </summary>
        protected GSqlConnection Connection
        {
            get { return _connection; }
        }

        /// <summary>
        /// type: String
        /// ConnectionString
        /// </summary>
        public string ConnectionString
        {
            get { return _connection.ConnectionString; }
        }
        #endregion

        #region Constructors and Destructors
        /// <summary>
        /// 内部使用，禁止用终端用户代码直接使用!
        /// </summary>
        /// <param name="gsqlConnection">数据库连接</param>
        internal GSqlDataAccess(GSqlConnection gsqlConnection)
        {
            _connection = gsqlConnection;
        }

        /// <summary>
        /// type: System.Data.ConnectionState
        /// ConnState
        /// </summary>
        public System.Data.ConnectionState ConnState
        {
            // A null connection reports Closed instead of throwing.
            get { return _connection == null ? System.Data.ConnectionState.Closed : _connection.State; }
        }
        #endregion

        #region Database operations
        /// <summary>
        /// Guard run before every instance query and before BeginTrans, Commit and RollBack; it
        /// logs and throws unless the state is exactly Open.
        /// </summary>
        private void CheckConnectionOpen()
        {
            if (_connection.State != System.Data.ConnectionState.Open)
            {
                logger.WriteTraceLog(LogLevel.Debug, "[GSqlDataAccess] 当前数据库连接处理关闭状态，不能执行任何与数据库相关的操作");
                throw new GSqlException("[GSqlDataAccess] 当前数据库连接处理关闭状态，不能执行任何与数据库相关的操作");
            }
        }

        /// <summary>
        /// Only the exact Closed state passes, so OpenDatabase also refuses a connection that is
        /// connecting, executing or broken.
        /// </summary>
        private void CheckConnectionClosed()
        {
            if (_connection.State != System.Data.ConnectionState.Closed)
            {
                logger.WriteTraceLog(LogLevel.Debug, "[GSqlDataAccess] 当前数据库连接已打开不需要再次Open");
                throw new GSqlException("[GSqlDataAccess] 当前数据库连接已打开不需要再次Open");
            }
        }

        /// <summary>
        /// 打开连接
        /// </summary>
        public void OpenDatabase()
        {
            CheckConnectionClosed();
            _connection.Open();
        }

        /// <summary>
        /// 关闭连接
        /// </summary>
        public void CloseDatabase()
        {
            // A pending transaction is rolled back before the connection closes, so uncommitted
            // work is discarded and _transaction is cleared.
            if (_transaction != null)
            {
                RollBack();
            }
            _connection.Close();
        }

        /// <summary>
        /// At most one transaction per instance; InitTransaction attaches it to each command, and
        /// Commit and RollBack reset it to null.
        /// </summary>
        private GSqlTransaction _transaction;
        /// <summary>
        /// 开始事物
        /// </summary>
        public void BeginTrans()
        {
            CheckConnectionOpen();
            // A second BeginTrans overwrites the field, so only the latest transaction is later
            // committed or rolled back through this object.
            _transaction = _connection.BeginTransaction();
        }

        /// <summary>
        /// 提交事物
        /// </summary>
        public void Commit()
        {
            CheckConnectionOpen();
            if (_transaction == null)
            {
                logger.WriteTraceLog(LogLevel.Debug, "[GSqlDataAccess] 当前数据库连接上没有事务，不能执行提交操作");
                throw new GSqlException("[GSqlDataAccess] 当前数据库连接上没有事务，不能执行提交操作");
            }

            try
            {
                _transaction.Commit();
            }
            finally
            {
                // Cleared in finally, so even a failed commit leaves no transaction recorded and
                // the next BeginTrans starts fresh.
                _transaction = null;
            }
        }

        /// <summary>
        /// 回滚事务
        /// </summary>
        public void RollBack()
        {
            CheckConnectionOpen();
            if (_transaction == null)
            {
                logger.WriteTraceLog(LogLevel.Debug, "[GSqlDataAccess] 当前数据库连接上没有事务，不能执行提交操作");
                throw new GSqlException("[GSqlDataAccess] 当前数据库连接上没有事务，不能执行提交操作");
            }

            try
            {
                _transaction.Rollback();
            }
            finally
            {
                // As in Commit, the field is cleared even when the rollback itself throws.
                _transaction = null;
            }
        }
        #endregion

        #region DML operations
        /// <summary>
        /// 执行查询操作，返回DataSet
        /// </summary>
        /// <param name="gsql">命令</param>
        /// <param name="parameters">参数</param>
        /// <remarks>
        /// 如果使用输出参数, 可以修改输出参数的Value属性, 方法返回后, 调用程序就可以通过输出参数获得值.
        /// 输入输出参数同理.
        /// </remarks>
        /// <returns>Dataset</returns>
        public System.Data.DataSet SelectDataSet(string gsql, params DataParameter[] parameters)
        {
            CheckConnectionOpen();
            GSqlCommand command = CreateCommand(_connection, gsql, System.Data.CommandType.Text, parameters);
            // The transaction must be attached before execution so the query sees uncommitted
            // changes made in the same transaction.
            InitTransaction(command);
            return InnerSelectDataSet(_connection, command, parameters);
        }

        /// <summary>
        /// 执行查询操作，返回DataReader
        /// </summary>
        /// <param name="gsql">命令</param>
        /// <param name="parameters">参数</param>
        /// <returns>ConnectionState为Open的DataReader</returns>
        public System.Data.IDataReader SelectReader(string gsql, params DataParameter[] parameters)
        {
            CheckConnectionOpen();
            GSqlCommand command = CreateCommand(_connection, gsql, System.Data.CommandType.Text, parameters);
            InitTransaction(command);
            // Unlike the static overload, the reader is opened without
            // CommandBehavior.CloseConnection, so closing it leaves this instance's connection
            // open.
            return InnerSelectReader(command);
        }

        /// <summary>
        /// 执行更新操作
        /// </summary>
        /// <param name="gsql">命令</param>
        /// <param name="parameters">参数</param>
        /// <remarks>
        /// 如果使用输出参数, 可以修改输出参数的Value属性, 方法返回后, 调用程序就可以通过输出参数获得值.
        /// 输入输出参数同理.
        /// </remarks>
        /// <returns>更新的记录数</returns>
        public int ExecuteNonQuery(string gsql, params DataParameter[] parameters)
        {
            CheckConnectionOpen();
            GSqlCommand command = CreateCommand(_connection, gsql, System.Data.CommandType.Text, parameters);
            InitTransaction(command);
            return InnerExecuteNonQuery(command, parameters);
        }

        /// <summary>
        /// 执行查询操作，返回首行首列的值
        /// </summary>
        /// <param name="gsql">命令</param>
        /// <param name="parameters">参数</param>
        /// <remarks>
        /// 如果使用输出参数, 可以修改输出参数的Value属性, 方法返回后, 调用程序就可以通过输出参数获得值.
        /// 输入输出参数同理.
        /// </remarks>
        /// <returns>首行首列值</returns>
        public object SelectScalar(string gsql, params DataParameter[] parameters)
        {
            CheckConnectionOpen();
            GSqlCommand command = CreateCommand(_connection, gsql, System.Data.CommandType.Text, parameters);
            InitTransaction(command);
            return InnerSelectScalar(command, parameters);
        }

        /// <summary>
        /// Prefers the transaction begun by BeginTrans; if there is none and the connection is a
        /// GSqlConnectionWrapper, it asks ConnectionHelper for an ambient ADO transaction on that
        /// data source and wraps it. Otherwise the command runs without a transaction.
        /// </summary>
        private GSqlCommand InitTransaction(GSqlCommand command)
        {
            if (_transaction != null)
                command.Transaction = _transaction;
            else if (_connection is GSqlConnectionWrapper connection)
            {
                var systemTransaction = (DbTransaction)ConnectionHelper.GetAdoTransaction(connection.DataSourceName);
                if (systemTransaction != null)
                    command.Transaction = GSqlTransaction.FromNativeTransaction(connection, systemTransaction);
            }
            return command;
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the Dispose() path closes the connection; any exception from CloseDatabase,
        /// including one from the rollback it performs, is swallowed.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    CloseDatabase();
                }
                catch
                { }
            }
        }

        /// <summary>
        /// The finalizer passes false, so it leaves the connection untouched.
        /// </summary>
        ~GSqlDataAccess()
        {
            Dispose(false);
        }

        #endregion
        
        #region Static members
        private static ISequenceGenerator _generator;

        /// <summary>
        /// The static methods use this generator instance, not VALRELIOSequenceGenerator.Instance,
        /// so the two keep separate pools.
        /// </summary>
        static GSqlDataAccess()
        {
            _generator = new VALRELIOSequenceGenerator();
        }

        /// <summary>
        /// 删除指定的序列
        /// </summary>
        /// <param name="sequenceName">序列名</param>
        public static void RemoveSequence(string sequenceName)
        {
            _generator.RemoveSequence(sequenceName);
        }

        /// <summary>
        /// 获取指定序列的下一个值
        /// </summary>
        /// <param name="sequenceName">序列名</param>
        /// <returns>序列值</returns>
        public static long GetNextSequence(string sequenceName)
        {
            return _generator.GetNextSequence(sequenceName);
        }

        /// <summary>
        /// 获取指定序列多个序列值
        /// </summary>
        /// <param name="sequenceName">序列名</param>
        /// <param name="count">序列值的数量</param>
        /// <returns>最小的序列值</returns>
        public static long GetNextSequence(string sequenceName, int count)
        {
            // Reserves count consecutive values and returns the smallest; for example count 5
            // returning 100041 reserves 100041 to 100045.
            return _generator.GetNextSequence(sequenceName, count);
        }

        #region private methods
        private static GSqlCommand CreateCommand(GSqlConnection conn, string gsql, System.Data.CommandType cmdType, DataParameter[] parameters)
        {
            // The command comes from the connection's own provider factory, so its type matches
            // the provider behind that connection.
            GSqlCommand command = conn.GSqlProviderFactory.CreateCommand();
            command.Connection = conn;
            command.CommandText = gsql;
            command.CommandType = cmdType;
            InitParameters(command, parameters);
            return command;
        }

        private static void InitParameters(GSqlCommand command, DataParameter[] parameters)
        {
            if (parameters != null)
            {
                for (int i = 0; i < parameters.Length; i++)
                {
                    var parameter = command.CreateGSqlParameter();
                    DataParameter dataParameter = parameters[i];
                    parameter.ParameterName = dataParameter.ParameterName;
                    // A negative type value means "not set", so the provider's default or inferred
                    // type is kept; a non-negative one is copied.
                    if (dataParameter.GSqlDbType >= 0)
                    {
                        parameter.GSqlDbType = dataParameter.GSqlDbType;
                    }
                    if (dataParameter.DbType >= 0)
                    {
                        parameter.DbType = dataParameter.DbType;
                    }
                    parameter.Value = dataParameter.Value;
                    parameter.Direction = dataParameter.Direction;

                    // Size is always copied, including 0.
                    parameter.Size = dataParameter.Size;

                    command.Parameters.Add(parameter);
                }
            }
        }

        /// <summary>
        /// Matches each provider parameter back to the caller's array by ParameterName; only Output
        /// and InputOutput values are copied, so ReturnValue parameters are not written back.
        /// </summary>
        private static void FillOutputParameterValues(GSqlCommand command, DataParameter[] parameters)
        {
            if (parameters != null && parameters.Length > 0)
            {
                for (int i = 0; i < parameters.Length; i++)
                {
                    DbParameter param = command.Parameters[parameters[i].ParameterName];
                    if (param.Direction == ParameterDirection.Output || param.Direction == ParameterDirection.InputOutput)
                    {
                        parameters[i].Value = param.Value;
                    }
                }
            }
        }

        #endregion

        #region DML base operations

        /// <summary>
        /// Each static call takes its own connection from ConnectionHelper, opens it if needed and
        /// closes it in finally, so nothing stays open between calls.
        /// </summary>
        public static System.Data.DataSet SelectDataSet(string dsName, string gsql, params DataParameter[] parameters)
        {
            var connection = ConnectionHelper.GetConnection(dsName);
            try
            {
                if (connection.State != System.Data.ConnectionState.Open)
                    connection.Open();
                GSqlCommand command = CreateCommand(connection, gsql, System.Data.CommandType.Text, parameters);
                return InnerSelectDataSet(connection, command, parameters);
            }
            finally
            {
                connection.Close();
            }
        }

        private static System.Data.DataSet InnerSelectDataSet(GSqlConnection conn, GSqlCommand command, DataParameter[] parameters)
        {
            System.Data.DataSet dataSet = new System.Data.DataSet();
            IDbDataAdapter adapter = conn.GSqlProviderFactory.CreateDataAdapter();
            // The adapter runs the wrapped provider command directly; output parameters are read
            // only after Fill has consumed all results.
            adapter.SelectCommand = command.NativeCommand;
            adapter.Fill(dataSet);

            FillOutputParameterValues(command, parameters);

            return dataSet;
        }

        /// <summary>
        /// The connection outlives the method: CommandBehavior.CloseConnection closes it when the
        /// caller closes the reader, so the caller must dispose the reader. The catch closes it
        /// only when opening or executing fails.
        /// </summary>
        public static System.Data.IDataReader SelectReader(string dsName, string gsql, params DataParameter[] parameters)
        {
            GSqlConnection conn = ConnectionHelper.GetConnection(dsName);
            try
            {
                if (conn.State != System.Data.ConnectionState.Open)
                    conn.Open();
                GSqlCommand command = CreateCommand(conn, gsql, System.Data.CommandType.Text, parameters);
                //关闭读取器时关闭连接
                return command.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                conn.Close();
                throw;
            }
        }

        private static System.Data.IDataReader InnerSelectReader(GSqlCommand command)
        {
            return command.ExecuteReader();
        }

        public static int ExecuteNonQuery(string dsName, string gsql, params DataParameter[] parameters)
        {
            return ExecuteNonQuery(dsName, gsql, false, parameters);
        }

        /// <summary>
        /// With useTransaction true, the command runs in a local transaction that is committed on
        /// success and rolled back on any exception before it is rethrown; the connection is closed
        /// in every case.
        /// </summary>
        public static int ExecuteNonQuery(string dsName, string gsql, bool useTransaction, params DataParameter[] parameters)
        {
            int result = 0;
            GSqlConnection conn = ConnectionHelper.GetConnection(dsName);
            GSqlTransaction transaction = null;
            try
            {
                if (conn.State != System.Data.ConnectionState.Open)
                    conn.Open();
                GSqlCommand command = CreateCommand(conn, gsql, System.Data.CommandType.Text, parameters);
                if (useTransaction)
                {
                    transaction = conn.BeginTransaction();
                    command.Transaction = transaction;
                }
                result = InnerExecuteNonQuery(command, parameters);
                if (transaction != null)
                    transaction.Commit();
            }
            catch
            {
                if (transaction != null)
                    transaction.Rollback();
                throw;
            }
            finally
            {
                conn.Close();
            }
            return result;
        }

        private static int InnerExecuteNonQuery(GSqlCommand command, DataParameter[] parameters)
        {
            int result = command.ExecuteNonQuery();

            FillOutputParameterValues(command, parameters);

            return result;
        }

        public static object SelectScalar(string dsName, string gsql, params DataParameter[] parameters)
        {
            GSqlConnection conn = ConnectionHelper.GetConnection(dsName);
            try
            {
                if (conn.State != System.Data.ConnectionState.Open)
                    conn.Open();
                GSqlCommand command = CreateCommand(conn, gsql, System.Data.CommandType.Text, parameters);
                return InnerSelectScalar(command, parameters);
            }
            finally
            {
                conn.Close();
            }
        }

        private static object InnerSelectScalar(GSqlCommand command, DataParameter[] parameters)
        {
            object o = command.ExecuteScalar();

            FillOutputParameterValues(command, parameters);

            // DBNull becomes null, so a NULL column and an empty result both come back as null;
            // UpdateMaxId reads null as "no row yet".
            if (o == DBNull.Value)
                o = null;

            return o;
        }

        #endregion
        #endregion
    }

    /// <summary>
    /// Hands out sequence numbers from an in-memory pool for each name, reserving blocks by
    /// updating VALRELIO_SEQUENCE on the configured sequence data source.
    /// </summary>
    internal class VALRELIOSequenceGenerator : ISequenceGenerator
    {
        private string _dataSourceName;
        /// <summary>
        /// One pool per sequence name; reads use TryGetValue without locking, and creation and
        /// removal lock this dictionary.
        /// </summary>
        private IDictionary<string, SequenceInfoPool> cachedSequences = new ConcurrentDictionary<string, SequenceInfoPool>(Environment.ProcessorCount, 60);

        private static IGTPLog log = VALRELIOLogManager.GetLogger<VALRELIOSequenceGenerator>();
        private static readonly ISequenceGenerator _instance = new VALRELIOSequenceGenerator();

        internal VALRELIOSequenceGenerator()
        {
            log.WriteSystemLog(LogLevel.Info, "开始初始化序列号生成器");
            // The data source is read once at construction; later configuration changes do not
            // affect an existing generator.
            _dataSourceName = Core.Databases.DatabaseConfig.Instance.SequenceConfig.DataSourceName;            
            log.WriteSystemLog(LogLevel.Info, string.Format("序列号生成器初始化完成, 使用[{0}]数据源。", _dataSourceName));
        }

        public static ISequenceGenerator Instance
        {
            get { return _instance; }
        }

        public long GetNextSequence(string sequenceName)
        {
            return GetNextSequence(sequenceName, 1);
        }

        public long GetNextSequence(string sequenceName, int count)
        {
            SequenceInfoPool sequenceInfo = null;
            //确保安全的访问/创建序列信息
            if (!cachedSequences.TryGetValue(sequenceName, out sequenceInfo) || sequenceInfo == null)
            {
                // Pool size is read from configuration only when a new pool must be created.
                int poolSize = Core.Databases.DatabaseConfig.Instance.SequenceConfig.PoolSize;
                lock (cachedSequences)
                {
                    // Checked again inside the lock, because another thread may have created the
                    // pool after the unlocked read; without this, Add could throw on a duplicate
                    // key.
                    if (!cachedSequences.TryGetValue(sequenceName, out sequenceInfo) || sequenceInfo == null)
                    {
                        sequenceInfo = new SequenceInfoPool(this, sequenceName, poolSize);
                        cachedSequences.Add(sequenceName, sequenceInfo);
                    }
                }
            }

            //确保安全的使用具体的序列
            long nextSequence;
            // Per-name lock, so threads drawing from different sequences do not block one another
            // while a pool refills from the database.
            lock (sequenceInfo)
            {
                nextSequence = sequenceInfo.GetNext(count);
            }

            return nextSequence;
        }

        /// <summary>
        /// The cached pool is dropped first; if none was cached, a temporary pool is built only to
        /// run the delete. The row delete runs in its own RequiresNew scope.
        /// </summary>
        public void RemoveSequence(string sequenceName)
        {
            SequenceInfoPool sequenceInfo = null;
            lock (cachedSequences)
            {
                cachedSequences.TryGetValue(sequenceName, out sequenceInfo);
                cachedSequences.Remove(sequenceName);
            }

            if (sequenceInfo == null)
            {
                int poolSize = Core.Databases.DatabaseConfig.Instance.SequenceConfig.PoolSize;
                sequenceInfo = new SequenceInfoPool(this, sequenceName, poolSize);
            }

            using (var scope = new Core.Transactions.DefaultTransactionScope(Core.Transactions.PropagationOption.RequiresNew))
            {
                sequenceInfo.Delete();
                scope.Complete();
            }
        }

        /// <summary>
        /// Local counter state for one sequence name: values from _currentId up to _maxId are
        /// already reserved in the table and are handed out without touching the database.
        /// </summary>
        private class SequenceInfoPool
        {
            private const string SEQUENCE_TABLE_NAME = "VALRELIO_SEQUENCE";

            private const string DELETE_G_SQL =
                "delete VALRELIO_SEQUENCE where NAME=:Name;";
            private const string UPDATE_G_SQL =
                "update VALRELIO_SEQUENCE set VALUE=:Value where NAME=:Name;";
            /// <summary>
            /// FOR UPDATE requests a row lock on the sequence row while its current maximum is
            /// read, before the new maximum is written.
            /// </summary>
            private const string SELECT_G_SQL =
                "select VALUE from VALRELIO_SEQUENCE e where e.NAME=:Name for update;";
            private const string INSERT_G_SQL =
                "insert into VALRELIO_SEQUENCE(Name, Value) values (:Name, :Value);";

            /// <summary>
            /// Base of every sequence; a new row starts at initId plus the reserved amount, and the
            /// first value handed out is initId + 1.
            /// </summary>
            private const long initId = 100000;

            private VALRELIOSequenceGenerator _impl;
            private long _maxId = 0;
            private readonly string _sequenceName;
            private readonly int _poolSize;

            /// <summary>
            /// Starts above _maxId (0), so the first single GetNext call always reserves a block
            /// from the table.
            /// </summary>
            private long _currentId = initId + 1;

            internal SequenceInfoPool(VALRELIOSequenceGenerator impl, string name, int poolSize)
            {
                _impl = impl;
                _sequenceName = name;
                _poolSize = poolSize;
            }

            /// <summary>
            /// count 1 serves from the local pool and refills when it runs out; count above 1 uses
            /// the pool only if strictly more than count values remain, otherwise it reserves
            /// directly in the table. A count below 1 throws.
            /// </summary>
            internal long GetNext(int count)
            {
                if (count == 1)
                {
                    if (_currentId > _maxId)
                    {
                        UpdateMaxId(count);
                    }
                    return _currentId++;
                }
                else if (count > 1)
                {
                    // Example: _maxId 100040, _currentId 100021, count 5: 19 > 5, so 100021 is
                    // returned and _currentId becomes 100026.
                    if (_maxId - _currentId > count)
                    {
                        long result = _currentId;
                        _currentId += count;
                        return result;
                    }
                    else
                    {
                        // The block is reserved in the table past its stored maximum; _currentId
                        // and _maxId stay unchanged.
                        return UpdateMaxId(count);
                    }
                }
                throw new Exception("序列号的数量不能小于1");
            }

            /// <summary>
            /// Reads the stored maximum, raises it and writes it back in a RequiresNew scope that
            /// commits on its own, independent of any caller transaction. Returns the first value
            /// of a multi-value block; for count 1 the return value is not used.
            /// </summary>
            private long UpdateMaxId(long count)
            {
                long result = 1;
                using (var scope = new Core.Transactions.DefaultTransactionScope(Core.Transactions.PropagationOption.RequiresNew))
                {
                    DataParameter nameParam = new DataParameter(":Name", _sequenceName);
                    object value = GSqlDataAccess.SelectScalar(_impl._dataSourceName, SELECT_G_SQL, nameParam);
                    // A missing row gives -1, which selects the insert branch below.
                    long existMaxId = (value == null) ? (-1) : Convert.ToInt64(value);
                    long newMaxId = 0;
                    bool isReset = false;
                    if (existMaxId > -1)
                    {
                        if (count == 1)
                        {
                            // A stored maximum above the local one means another process reserved
                            // values since this pool last refilled, so the local pool must restart
                            // from the newly reserved block.
                            if (existMaxId > _maxId)
                            {
                                //另外一个进程在其他的地方更新的数据
                                isReset = true;
                            }
                            // Example with pool size 20: stored 100040 becomes 100060, and this
                            // pool may hand out values up to 100060.
                            newMaxId = existMaxId + _poolSize;
                            _maxId = newMaxId;
                        }
                        else
                        {
                            newMaxId = existMaxId + count;
                            // Example: stored 100040, count 5: the table is moved to 100045 and
                            // 100041 is returned.
                            result = existMaxId + 1;
                        }
                        Update(newMaxId);
                    }
                    else
                    {
                        // First use of a name: pool size 20 and count 1 stores 100020; count 5
                        // stores 100005 and returns 100001.
                        newMaxId = initId + ((count == 1) ? _poolSize : count);
                        if (count == 1)
                            _maxId = newMaxId;
                        else
                            result = initId + 1;
                        Insert(newMaxId);
                    }
                    if (count == 1)
                    {
                        if (isReset)
                        {
                            // Example: _maxId 100080, pool size 20: _currentId restarts at 100061,
                            // the first value of the block just reserved. Without a reset,
                            // _currentId already points just past the old block.
                            _currentId = (_maxId - _poolSize) + 1;
                        }
                    }
                    scope.Complete();
                    return result;
                }
            }

            /// <summary>
            /// Runs outside any scope of its own; RemoveSequence wraps it in a new transaction
            /// scope.
            /// </summary>
            public void Delete()
            {
                DataParameter nameParam = new DataParameter(":Name", _sequenceName);
                GSqlDataAccess.ExecuteNonQuery(_impl._dataSourceName, DELETE_G_SQL, nameParam);
            }

            /// <summary>
            /// The parameter names keep the ':' prefix, matching the placeholders in the SQL
            /// constants.
            /// </summary>
            private void Update(long value)
            {
                DataParameter nameParam = new DataParameter { ParameterName = ":Name", DbType = System.Data.DbType.String, Value = _sequenceName };
                DataParameter valueParam = new DataParameter { ParameterName = ":Value", DbType = System.Data.DbType.Int64, Value = value };

                GSqlDataAccess.ExecuteNonQuery(_impl._dataSourceName, UPDATE_G_SQL, nameParam, valueParam);
            }

            private void Insert(long value)
            {
                DataParameter nameParam = new DataParameter { ParameterName = ":Name", DbType = System.Data.DbType.String, Value = _sequenceName };
                DataParameter valueParam = new DataParameter { ParameterName = ":Value", DbType = System.Data.DbType.Int64, Value = value };

                GSqlDataAccess.ExecuteNonQuery(_impl._dataSourceName, INSERT_G_SQL, nameParam, valueParam);
            }
        }
    }
}
