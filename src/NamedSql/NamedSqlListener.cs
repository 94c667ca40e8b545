/*
 * Runtime listener that loads the named-SQL configuration on start and reloads it on refresh, and
 * that feeds GSql command timing into performance counters through three static event handlers.
 * The handlers are subscribed once in the static constructor; the before-handler stores the start
 * tick in a thread-static field, so the success handler must run on the same thread as the
 * matching before-handler to measure the right command.
 */
using System;
using VALRELIO.Runtime.Common.Logging;
using VALRELIO.Runtime.Config;
using VALRELIO.Runtime.Config.Runtime;
using VALRELIO.Runtime.Core;
using VALRELIO.Runtime.DataService.Diagnostics;
using VALRELIO.Runtime.Diagnostics;
using VALRELIO.Runtime.GSql.Diagnostics;
using VALRELIO.Runtime.NamedSql.Ibatis;

namespace VALRELIO.Runtime.NamedSql
{
    public class NamedSqlListener : AbstractRuntimeListener
    {
        private const string NAMED_SQL = "namedSql";

        private static readonly IGTPLog logger = VALRELIOLogManager.GetLogger<NamedSqlListener>();

        /// <summary>
        /// GSQL的运行指标统计
        /// </summary>
        static GSqlPerformanceCounters _counters = new GSqlPerformanceCounters("gsql exec");

        static NamedSqlListener()
        {
            PerfCounterUtils.BeforeExecuteCommand += new EventHandler(PerfCounterUtils_BeforeExecuteCommand);
            PerfCounterUtils.SuccessExecuteCommand += new EventHandler(PerfCounterUtils_SuccessExecuteCommand);
            PerfCounterUtils.FailureExecuteCommand += new EventHandler(PerfCounterUtils_FailureExecuteCommand);
        }

        /// <summary>
        /// Thread-static so commands on different threads do not overwrite each other's start; on a
        /// thread where the before-handler never ran it stays 0.
        /// </summary>
        [ThreadStatic]
        static long start;
        static void PerfCounterUtils_BeforeExecuteCommand(object sender, EventArgs e)
        {
            if (PerformanceCounterUtils.PerformanceCountersEnabled)
            {
            start = PerformanceCountersBase.QueryPerformanceCounter();
            _counters.GSqlExecuted();
        }
        }

        static void PerfCounterUtils_SuccessExecuteCommand(object sender, EventArgs e)
        {
            if (PerformanceCounterUtils.PerformanceCountersEnabled)
            {
            long end = 0;
            // Duration is the current counter minus start: with start 1000 and a current counter
            // of 1500, the saved duration is 500.
            if (start >= 0 && PerformanceCounterUtils.QueryPerformanceCounter(out end))
            {
                end -= start;
            }
            _counters.SaveCallDuration(end);
            _counters.ExecutedSuccess();
        }
        }

        static void PerfCounterUtils_FailureExecuteCommand(object sender, EventArgs e)
        {
            if (PerformanceCounterUtils.PerformanceCountersEnabled)
            {
            long end = 0;
            if (start >= 0 && PerformanceCounterUtils.QueryPerformanceCounter(out end))
            {
                end -= start;
            }
            _counters.ExecutedError();
        }
        }

        public override void OnStart(RuntimeEventArgs e)
        {
            logger.WriteSystemLog(LogLevel.Information, "加载ibatis配置: OnStart");
            InitConfig(e.SysConfig);
        }

        private void InitConfig(VALRELIOConfiguration config)
        {
            // A null configuration fails fast with a configuration exception instead of reloading.
            if (config == null)
            {
                logger.WriteTraceLog(LogLevel.Error, "传入配置对象参数为null");
                throw new VALRELIOConfigurationException("000025$CONFIG_IS_NULL");
            }
            NamedSqlConfigSection nameSql = null;
            // A missing section still leads to a Reload with an empty section, so the default
            // loaders, resolver and accessor factories are still set up.
            if (!config.IsExistSection(NAMED_SQL))
            {
                logger.WriteSystemLog(LogLevel.Warning,
                    String.Format("配置文件中未找到系统配置组:{0}。不进行任何配置操作。", NAMED_SQL));
                nameSql = new NamedSqlConfigSection();
            }
            else
            {
                nameSql = config.GetSection<NamedSqlConfigSection>();
            }
            // Reload empties the factory cache and replaces the engine, so factories are rebuilt
            // on their next request.
            NamedSqlMappingFactoryFactory.Reload(nameSql);
        }

        public override void OnRefresh(RuntimeEventArgs e)
        {
            logger.WriteSystemLog(LogLevel.Information, "重新加载ibatis配置: OnRefresh");
            InitConfig(e.SysConfig);
        }

        public override bool AllowParallel
        {
            get { return true; }
        }
    }
}
