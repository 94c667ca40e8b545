/*
 * Contracts for running named iBATIS statements: a factory hands out strongly typed statement
 * interfaces or single-statement executors, and each executor runs its statement either on a
 * session the caller attaches or on a temporary one.
 */
using System.Data;
using Ibatis.DataMapper.Session;

namespace VALRELIO.Runtime.NamedSql.Ibatis
{

    public interface INamedSqlMappingFactory
    {
        TInterface GetStrongTypedSqlStatement<TInterface>();

        /// <summary>
        /// Looks up the mapped statement by its id and returns a new executor for it.
        /// </summary>
        ISqlStatementExecutor GetExecutor(string sqlId);

        ISessionFactory SessionFactory { get; }
    }


    public interface ISqlStatementExecutor
    {
        /// <summary>
        /// Replaces the current session and returns the previous one, so a caller can restore it
        /// afterwards; passing null makes later calls use temporary sessions.
        /// </summary>
        ISession AttachSession(ISession session);

        /// <summary>
        /// 释放Session
        /// </summary>
        ISession DetachSession();

        object Insert(object parameterObject);

        int Update(object parameterObject);

        int Delete(object parameterObject);

        DataTable QueryForDataTable(object parameterObject);

        DataSet QueryForDataSet(object parameterObject, params string[] tableNames);

        System.Collections.IList QueryForList(object parameterObject);

        void QueryForList(object parameterObject, System.Collections.IList resultObject);

        System.Collections.Generic.IList<T> QueryForList<T>(object parameterObject);

        void QueryForList<T>(object parameterObject, System.Collections.Generic.IList<T> resultObject);

        object QueryForObject(object parameterObject);

        object QueryForObject(object parameterObject, object resultObject);

        T QueryForObject<T>(object parameterObject);

        T QueryForObject<T>(object parameterObject, T resultObject);

        /// <summary>
        /// 取得准备好的命令；未附加Session时命令的连接保持打开，由调用方关闭
        /// </summary>
        IDbCommand GetDbCommand(object parameterObject);
    }
}
