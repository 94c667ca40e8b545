/*
 * Tracks GSql execution counts, failures, in-flight calls and durations through a named
 * performance-counter set under one category. InvokeAndModifyPerformanceCount wraps a database
 * call: it counts the start, reads QueryPerformanceCounter, runs the callback, marks success or
 * failure, then records the elapsed ticks. All of this happens only while
 * PerformanceCounterUtils.PerformanceCountersEnabled is true. The helpers address counters by
 * their position in CounterNames.
 */
using System;
using VALRELIO.Runtime.Common.Logging;

namespace VALRELIO.Runtime.DataService.Diagnostics
{
    internal class GSqlPerformanceCounters : VALRELIO.Runtime.Diagnostics.PerformanceCountersBase
    {
        /// <summary>
        /// 数据访问性能计数器分类名称
        /// </summary>
        public const string GSqlCategoryName = "VALRELIO Platform 6.0.0.0 GSql";
        static string[] _perfCounterNames;
        static GSqlPerformanceCounters()
        {
            // Order is fixed because the helpers use indexes. For example, Increment(2) changes
            // Execs Outstanding and IncrementBy(4, …) adds to Execs Duration.
            _perfCounterNames = new string[] 
            {
                "GSql Execs",
                "Execs Per Second",
                "Execs Outstanding",
                "Execs Failed",
                "Execs Duration",
                "Execs Duration Base"
            };
        }

        public GSqlPerformanceCounters(string countersName)
            : base(GSqlCategoryName, countersName)
        {
        }

        public override string[] CounterNames
        {
            get { return _perfCounterNames; }
        }

        /// <summary>
        /// A started call raises the total, the per-second rate and the outstanding count.
        /// ExecutedError or ExecutedSuccess must follow to bring the outstanding count back down.
        /// </summary>
        public void GSqlExecuted()
        {
            Increment(0);
            Increment(1);
            Increment(2);
        }

        public void ExecutedError()
        {
            Increment(3);
            Decrement(2);
        }

        public void ExecutedSuccess()
        {
            Decrement(2);
        }

        public void SaveCallDuration(long time)
        {
            // Non-positive durations are not added, but the base is still incremented. A call
            // whose start time could not be read therefore counts toward the base with zero
            // duration.
            if (time > 0)
            {
                IncrementBy(4, time);
            }
            Increment(5);
        }

        public void InvokeAndModifyPerformanceCount(Action callback)
        {
            // The void overload reuses the generic path by returning null from the wrapped
            // delegate.
            InvokeAndModifyPerformanceCount<object>(() =>
            {
                callback();
                return null;
            });
        }

        public T InvokeAndModifyPerformanceCount<T>(Func<T> callback)
        {
            long startTime = -1;
            try
            {
                if (Runtime.Diagnostics.PerformanceCounterUtils.PerformanceCountersEnabled)
                {
                    GSqlExecuted();
                    try
                    {
                        // startTime stays -1 when the counter read fails or throws. That value
                        // tells the finally block to skip the subtraction.
                        if (!Runtime.Diagnostics.PerformanceCounterUtils.QueryPerformanceCounter(out startTime))
                        {
                            startTime = -1;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.WriteTraceLog(LogLevel.Error, (m) =>
                        {
                            m("执行QueryPerformanceCounter出错: {0}", ex.Message);
                        });
                        startTime = -1;
                    }
                }

                T retVal = callback();

                if (Runtime.Diagnostics.PerformanceCounterUtils.PerformanceCountersEnabled)
                {
                    ExecutedSuccess();
                }

                return retVal;
            }
            catch (Exception)
            {
                //捕获异常，用于计数器指标更新

                if (Runtime.Diagnostics.PerformanceCounterUtils.PerformanceCountersEnabled)
                {
                    ExecutedError();
                }

                //将异常抛出
                throw;
            }
            finally
            {
                if (Runtime.Diagnostics.PerformanceCounterUtils.PerformanceCountersEnabled)
                {
                    long endTime = 0L;
                    // Example: with startTime 1000 and a read of 1500, endTime becomes 500 and
                    // SaveCallDuration adds 500. When startTime is -1 the second read is skipped
                    // and endTime stays 0.
                    if (startTime >= 0 && Runtime.Diagnostics.PerformanceCounterUtils.QueryPerformanceCounter(out endTime))
                    {
                        endTime -= startTime;
                    }

                    SaveCallDuration(endTime);
                }
            }
        }
    }
}
