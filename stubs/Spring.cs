// 替身：Spring.NET（Spring.Data.Common、Spring.Data.Support、Spring.Data.Ibatis、Spring.Aop.Framework）与 AopAlliance.Intercept，只含本项目调用的成员。
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using AopAlliance.Intercept;
using Ibatis.DataMapper.Session;
using VALRELIO.Runtime.Core.Transactions;

namespace AopAlliance.Intercept
{
    public interface IMethodInvocation
    {
        MethodInfo Method { get; }

        object[] Arguments { get; }
    }

    public interface IMethodInterceptor
    {
        object Invoke(IMethodInvocation invocation);
    }
}

namespace Spring.Data.Common
{
    public interface IDbProvider
    {
        string ConnectionString { get; }

        IDbConnection CreateConnection();
    }
}

namespace Spring.Data.Support
{
    using Spring.Data.Common;

    public class ConnectionTxPair
    {
        public ConnectionTxPair(IDbConnection connection, IDbTransaction transaction)
        {
            Connection = connection;
            Transaction = transaction;
        }

        public IDbConnection Connection { get; private set; }

        public IDbTransaction Transaction { get; private set; }
    }

    /// <summary>
    /// 取得与释放原生连接：事务范围内交出范围的连接
    /// </summary>
    public static class ConnectionUtils
    {
        public static IDbConnection GetConnection(IDbProvider provider)
        {
            DefaultTransactionScope scope = DefaultTransactionScope.Current;
            if (scope != null)
            {
                return scope.GetPair(provider, true).Connection;
            }
            IDbConnection connection = provider.CreateConnection();
            connection.Open();
            return connection;
        }

        public static void DisposeConnection(IDbConnection connection, IDbProvider provider)
        {
            ConnectionTxPair pair = GetConnectionTxPair(provider);
            if (connection != null && (pair == null || pair.Connection != connection))
            {
                connection.Dispose();
            }
        }

        public static ConnectionTxPair GetConnectionTxPair(IDbProvider provider)
        {
            DefaultTransactionScope scope = DefaultTransactionScope.Current;
            return scope == null ? null : scope.GetPair(provider, false);
        }
    }
}

namespace Spring.Data.Ibatis
{
    public static class SessionFactoryUtils
    {
        public static ISession GetSession(ISessionFactory sessionFactory, IDbConnection connection)
        {
            return sessionFactory.OpenSession(connection);
        }

        public static void ReleaseSession(ISession session, ISessionFactory sessionFactory)
        {
            session.Close();
        }
    }
}

namespace Spring.Aop.Framework
{
    /// <summary>
    /// 基于DispatchProxy生成接口代理，方法调用交给拦截器
    /// </summary>
    public class ProxyFactory
    {
        private readonly List<Type> _interfaces = new List<Type>();
        private IMethodInterceptor _interceptor;

        public void AddInterface(Type interfaceType)
        {
            _interfaces.Add(interfaceType);
        }

        public void AddAdvice(IMethodInterceptor interceptor)
        {
            // A later call replaces the interceptor in this stub, unlike Spring.NET, where each
            // added advice joins a chain. GetProxy also implements only the first added interface,
            // whereas a Spring.NET proxy implements all of them.
            _interceptor = interceptor;
        }

        public object GetProxy()
        {
            InterceptorProxy proxy = (InterceptorProxy)DispatchProxy.Create(_interfaces[0], typeof(InterceptorProxy));
            proxy.Interceptor = _interceptor;
            return proxy;
        }
    }

    public class InterceptorProxy : DispatchProxy
    {
        internal IMethodInterceptor Interceptor { get; set; }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            return Interceptor.Invoke(new MethodInvocation { Method = targetMethod, Arguments = args });
        }

        private class MethodInvocation : IMethodInvocation
        {
            public MethodInfo Method { get; set; }

            public object[] Arguments { get; set; }
        }
    }
}
