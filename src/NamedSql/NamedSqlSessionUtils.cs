/*
 * Opens and releases iBATIS sessions bound to connections from the provider's connection helper;
 * each GetSession must be paired with ReleaseSession.
 */
using System.Data;
using VALRELIO.Runtime.Core.Databases;
using VALRELIO.Runtime.DataService;
using Ibatis.DataMapper.Session;
using Spring.Data.Ibatis;

namespace VALRELIO.Runtime.NamedSql
{
    public static class NamedSqlSessionUtils
    {
        /// <summary>
        /// The connection is opened here, so the returned session starts on an open connection.
        /// </summary>
        public static ISession GetSession(ISessionFactory sessionFactory, IGTPDbProvider provider, bool allowCreate)
        {
            IDbConnection conn = ConnectionHelper.GetConnection(provider);
            conn.Open();
            return SessionFactoryUtils.GetSession(sessionFactory, conn);
        }

        public static void ReleaseSession(ISession session, ISessionFactory sessionFactory, IGTPDbProvider provider)
        {
            // The connection is disposed through the helper only while the session is open; the
            // session itself is released either way.
            if (session.IsOpen)
            {
                IDbConnection connection = session.Connection;
                ConnectionHelper.DisposeConnection(connection, provider);
            }
            SessionFactoryUtils.ReleaseSession(session, sessionFactory);
        }
    }
}
