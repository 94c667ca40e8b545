// 替身：VALRELIO 运行时配置（VALRELIO.Runtime.Config 与 VALRELIO.Runtime.Config.Runtime），只含本项目调用的成员。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VALRELIO.Runtime.Common;

namespace VALRELIO.Runtime.Config
{
    /// <summary>
    /// 系统配置：按名称登记的配置组
    /// </summary>
    public class VALRELIOConfiguration
    {
        private readonly IDictionary<string, object> _sections = new Dictionary<string, object>();

        public IDictionary<string, object> Sections
        {
            get { return _sections; }
        }

        public bool IsExistSection(string name)
        {
            return _sections.ContainsKey(name);
        }

        public T GetSection<T>()
        {
            return _sections.Values.OfType<T>().First();
        }
    }

    public class VALRELIOConfigurationException : VALRELIORuntimeException
    {
        public VALRELIOConfigurationException(string errorCode, params object[] parameters)
            : base(errorCode, parameters)
        {
        }

        protected override string ErrorCodePrefix
        {
            get { return "CONFIG"; }
        }
    }

    /// <summary>
    /// 运行目录：业务配置在程序旁的config目录
    /// </summary>
    public static class VALRELIOConfigurationManager
    {
        public static string AppDirectory
        {
            get { return AppContext.BaseDirectory; }
        }

        public static string BizConfigDirectory
        {
            get { return Path.Combine(AppDirectory, "config"); }
        }

        public static string VALRELIODirectory
        {
            get { return AppDirectory; }
        }

        public static string ProductCode
        {
            get { return "VALRELIO"; }
        }

        public static bool IsIntegration
        {
            get { return false; }
        }
    }
}

namespace VALRELIO.Runtime.Config.Runtime
{
    /// <summary>
    /// namedSql配置组
    /// </summary>
    public class NamedSqlConfigSection
    {
        public List<AppNamedSqlLoader> Loaders { get; set; }

        public NamedSqlResolver Resolver { get; set; }
    }

    public class AppNamedSqlLoader
    {
        public string LoaderType { get; set; }
    }

    public class NamedSqlResolver
    {
        public string TypeRessolver { get; set; }

        public string GetAccessor { get; set; }

        public string SetAccessor { get; set; }
    }
}
