/*
 * Runs one mapped statement for the named-SQL layer. Every operation goes through an Execute
 * helper that uses the attached session if there is one, otherwise opens a temporary session on a
 * fresh connection and releases it afterwards, and turns any failure into a DataMapperException
 * tagged with the statement id. The attached session is a plain field shared by all calls on the
 * instance, and this class never opens or releases it; its owner does.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using VALRELIO.Runtime.Common.Logging;
using VALRELIO.Runtime.Core.Databases;
using Ibatis.DataMapper.Exceptions;
using Ibatis.DataMapper.MappedStatements;
using Ibatis.DataMapper.Session;

namespace VALRELIO.Runtime.NamedSql.Ibatis
{
    internal class SqlStatementExecutor: ISqlStatementExecutor
    {
        private static readonly IGTPLog logger = VALRELIOLogManager.GetLogger<SqlStatementExecutor>();
        private ISessionFactory _sessionFactory;
        private IMappedStatement _statement;

        /// <summary>
        /// Null means no caller-owned session: each call then gets its own temporary session.
        /// </summary>
        private ISession _session = null;

        private IGTPDbProvider _provider;

        internal SqlStatementExecutor(ISessionFactory sessionFactory, IGTPDbProvider provider, IMappedStatement statement)
        {
            _sessionFactory = sessionFactory;
            _statement = statement;
            _provider = provider;
        }

        /// <summary>
        /// Returning the previous session lets callers nest: old = AttachSession(s), run
        /// statements, then AttachSession(old) restores the earlier state.
        /// </summary>
        public ISession AttachSession(ISession session)
        {
            ISession oldSession = _session;
            _session = session;
            return oldSession;
        }

        /// <summary>
        /// The session is copied into a local first, so the finally block releases exactly the
        /// session it opened even if AttachSession is called meanwhile. A session attached by the
        /// caller is never released here, while a temporary one is released on success and failure
        /// alike.
        /// </summary>
        private T Execute<T>(Func<ISession, T> func)
        {
            bool isNewSession = false;
            ISession session = _session;
            try
            {
                if (session == null)
                {
                    session = NamedSqlSessionUtils.GetSession(_sessionFactory, _provider, true);
                    isNewSession = true;
                }
                return func(session);
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception and its message becomes
                // the outer one.
                logger.WriteTraceLog(LogLevel.Error, ex.Message);
                throw new DataMapperException(ex.Message, ex, _statement.Id);
            }
            finally
            {
                if (isNewSession)
                {
                    NamedSqlSessionUtils.ReleaseSession(session, _sessionFactory, _provider);
                }
            }
        }

        /// <summary>
        /// Twin of the generic helper for calls without a result; it differs only in also logging
        /// the statement id with the message.
        /// </summary>
        private void Execute(Action<ISession> action)
        {
            bool isNewSession = false;
            ISession session = _session;
            try
            {
                if (session == null)
                {
                    session = NamedSqlSessionUtils.GetSession(_sessionFactory, _provider, true);
                    isNewSession = true;
                }
                action(session);
            }
            catch (Exception ex)
            {
                logger.WriteTraceLog(LogLevel.Error, (m) => m(ex.Message +"。StatementId = "+_statement.Id));
                throw new DataMapperException(ex.Message, ex, _statement.Id);
            }
            finally
            {
                if (isNewSession)
                {
                    NamedSqlSessionUtils.ReleaseSession(session, _sessionFactory, _provider);
                }
            }
        }

        /// <summary>
        /// Returns the session that was attached, or null if none was, leaving the executor on
        /// temporary sessions.
        /// </summary>
        public ISession DetachSession()
        {
            return AttachSession(null);
        }

        public object Insert(object parameterObject)
        {
            return Execute((s) => _statement.ExecuteInsert(s, parameterObject));
        }

        public int Update(object parameterObject)
        {
            return Execute((s) => _statement.ExecuteUpdate(s, parameterObject));
        }

        public int Delete(object parameterObject)
        {
            return Execute((s) => _statement.ExecuteUpdate(s, parameterObject));
        }

        public DataTable QueryForDataTable(object parameterObject)
        {
            return Execute((s) => _statement.ExecuteQueryForDataTable(s, parameterObject));
        }

        public DataSet QueryForDataSet(object parameterObject, params string[] tableNames)
        {
            return Execute((s) => _statement.ExecuteQueryForDataSet(s, parameterObject, tableNames));
        }

        public IList QueryForList(object parameterObject)
        {
            return Execute((s) => _statement.ExecuteQueryForList(s, parameterObject));
        }

        public void QueryForList(object parameterObject, IList resultObject)
        {
            // Fills the caller's list instead of returning a new one.
            Execute((s) => _statement.ExecuteQueryForList(s, parameterObject, resultObject));
        }

        public IList<T> QueryForList<T>(object parameterObject)
        {
            return Execute((s) => _statement.ExecuteQueryForList<T>(s, parameterObject));
        }

        public void QueryForList<T>(object parameterObject, IList<T> resultObject)
        {
            Execute((s) => _statement.ExecuteQueryForList<T>(s, parameterObject, resultObject));
        }

        /// <summary>
        /// Without a result object, null is passed here and default(T) in the generic form below.
        /// </summary>
        public object QueryForObject(object parameterObject)
        {
            return Execute((s) => _statement.ExecuteQueryForObject(s, parameterObject, null));
        }

        public object QueryForObject(object parameterObject, object resultObject)
        {
            return Execute((s) => _statement.ExecuteQueryForObject(s, parameterObject, resultObject));
        }

        public T QueryForObject<T>(object parameterObject)
        {
            return Execute((s) => _statement.ExecuteQueryForObject<T>(s, parameterObject, default(T)));
        }

        public T QueryForObject<T>(object parameterObject, T resultObject)
        {
            return Execute((s) => _statement.ExecuteQueryForObject<T>(s, parameterObject, resultObject));
        }

        /// <summary>
        /// Because the temporary session below is not passed through Execute, the failure path must
        /// release it and wrap the error itself.
        /// </summary>
        public IDbCommand GetDbCommand(object parameterObject)
        {
            if (_session != null)
            {
                return Execute((s) => _statement.GetDbCommand(s, parameterObject));
            }
            //未附加Session时，临时Session不释放：命令连同打开的连接交给调用方，由调用方关闭连接
            ISession session = NamedSqlSessionUtils.GetSession(_sessionFactory, _provider, true);
            try
            {
                return _statement.GetDbCommand(session, parameterObject);
            }
            catch (Exception ex)
            {
                logger.WriteTraceLog(LogLevel.Error, ex.Message);
                // Releasing before the throw returns the connection on failure, since no caller
                // will receive a command whose connection it would close.
                NamedSqlSessionUtils.ReleaseSession(session, _sessionFactory, _provider);
                throw new DataMapperException(ex.Message, ex, _statement.Id);
            }
        }
    }
}
