// 替身：VALRELIO 运行时诊断（VALRELIO.Runtime.Diagnostics），计数器保存在内存中。
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using VALRELIO.Runtime.Common.Logging;

namespace VALRELIO.Runtime.Diagnostics
{
    /// <summary>
    /// 性能计数器基类：按分类、实例和计数器名称保存计数
    /// </summary>
    public abstract class PerformanceCountersBase
    {
        protected static readonly IGTPLog logger = VALRELIOLogManager.GetLogger<PerformanceCountersBase>();

        private static readonly ConcurrentDictionary<string, StrongBox> _values = new ConcurrentDictionary<string, StrongBox>();

        private readonly string _categoryName;
        private readonly string _instanceName;

        protected PerformanceCountersBase(string categoryName, string instanceName)
        {
            _categoryName = categoryName;
            _instanceName = instanceName;
        }

        public abstract string[] CounterNames { get; }

        /// <summary>
        /// 读取计数器的当前值
        /// </summary>
        public static long ReadCounter(string categoryName, string instanceName, string counterName)
        {
            StrongBox box;
            return _values.TryGetValue(Key(categoryName, instanceName, counterName), out box) ? Interlocked.Read(ref box.Value) : 0;
        }

        public static long QueryPerformanceCounter()
        {
            return Stopwatch.GetTimestamp();
        }

        protected void Increment(int index)
        {
            IncrementBy(index, 1);
        }

        protected void Decrement(int index)
        {
            IncrementBy(index, -1);
        }

        protected void IncrementBy(int index, long value)
        {
            StrongBox box = _values.GetOrAdd(Key(_categoryName, _instanceName, CounterNames[index]), k => new StrongBox());
            Interlocked.Add(ref box.Value, value);
        }

        private static string Key(string categoryName, string instanceName, string counterName)
        {
            return categoryName + "|" + instanceName + "|" + counterName;
        }

        private class StrongBox
        {
            public long Value;
        }
    }

    public static class PerformanceCounterUtils
    {
        /// <summary>
        /// 是否启用性能计数器
        /// </summary>
        public static bool PerformanceCountersEnabled { get; set; }

        public static bool QueryPerformanceCounter(out long value)
        {
            value = Stopwatch.GetTimestamp();
            return true;
        }
    }
}
