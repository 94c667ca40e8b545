/*
 * Static entry points for named SQL: escaping text for SQL templates and getting typed statements
 * or executors by data source name.
 */
using System;
using VALRELIO.Runtime.NamedSql.Ibatis;

namespace VALRELIO.Runtime.NamedSql
{
    public static class NamedSqlUtils
    {
        static readonly string[] escapeCharArrays = new string[] { "{", "?" };
        static readonly string[] escapeToArrays = new string[] { "{{}", "{?}" };

        /// <summary>
        /// SQL模板任务转义方法
        /// </summary>
        public static string NamedSqlEscapeInvalidChars(string str)
        {
            // Braces are escaped before question marks so the braces added for '?' are not escaped
            // again: 'a{b?' becomes 'a{{}b?' and then 'a{{}b{?}'. A null str throws
            // NullReferenceException.
            for (int i = 0; i < escapeCharArrays.Length; i++)
            {
                string escapeChar = escapeCharArrays[i];
                if (str.IndexOf(escapeChar) >= 0)
                {
                    str = str.Replace(escapeChar, escapeToArrays[i]);
                }
            }

            return str;
        }

        /// <summary>
        /// Passing true makes an unknown data source throw instead of returning a null factory.
        /// </summary>
        public static TInterface GetStrongTypedSqlStatement<TInterface>(string dsName)
        {
            INamedSqlMappingFactory factory= Ibatis.NamedSqlMappingFactoryFactory.GetNamedSqlFactory(dsName, true);
            return factory.GetStrongTypedSqlStatement<TInterface>();
        }

        public static ISqlStatementExecutor GetExecutor(string dsName, string sqlId)
        {
            INamedSqlMappingFactory mapperFactory = Ibatis.NamedSqlMappingFactoryFactory.GetNamedSqlFactory(dsName, true);

            return mapperFactory.GetExecutor(sqlId);
        }

        /// <summary>
        /// Uses the data source named "default".
        /// </summary>
        public static ISqlStatementExecutor GetExecutor(string sqlId)
        {
            return GetExecutor("default", sqlId);
        }
    }
}
