using System;
using VALRELIO.Runtime.Common;

namespace VALRELIO.Runtime.NamedSql.Ibatis
{
    /// <summary>
    /// 微型数据服务操作异常类。
    /// </summary>
    public class VALRELIONamedSqlException : VALRELIORuntimeException
    {
        /// <summary>
        /// Constant prefix reported through ErrorCodePrefix. Every instance of this exception
        /// reports the same prefix, whichever constructor or error code is used.
        /// </summary>
        private const string PREFIX = "NAMEDSQL";

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="errorCode">错误代码</param>
        public VALRELIONamedSqlException(string errorCode)
            : base(errorCode, null)
        {
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="errorCode">错误代码</param>
        /// <param name="parameters">参数</param>
        public VALRELIONamedSqlException(string errorCode, params object[] parameters)
            : base(errorCode, parameters)
        {
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="innerException">内部异常</param>
        /// <param name="errorCode">错误代码</param>
        public VALRELIONamedSqlException(Exception innerException, string errorCode)
            : base(innerException, errorCode, null)
        {
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="innerException">内部异常</param>
        /// <param name="errorCode">错误代码</param>
        /// <param name="parameters">参数</param>
        public VALRELIONamedSqlException(Exception innerException, string errorCode, params object[] parameters)
            : base(innerException, errorCode, parameters)
        {
        }

        /// <summary>
        /// 错误代码前缀
        /// </summary>
        protected override string ErrorCodePrefix
        {
            // Overrides the base class prefix. Subclasses can override it again to report a
            // different one.
            get
            {
                return PREFIX;
            }
        }
    }
}
