// 替身：VALRELIO 运行时公共部分（VALRELIO.Runtime.Common 与 VALRELIO.Runtime.Common.Logging），只含本项目调用的成员。
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace VALRELIO.Runtime.Common.Logging
{
    public enum LogLevel
    {
        Debug,
        Info,
        Information,
        Warning,
        Error
    }

    /// <summary>
    /// 日志格式化回调：m(format, args...)
    /// </summary>
    public delegate void LogMessageFormatter(string format, params object[] args);

    public interface IGTPLog
    {
        void WriteSystemLog(LogLevel level, string message);

        void WriteTraceLog(LogLevel level, string message);

        void WriteTraceLog(LogLevel level, Action<LogMessageFormatter> formatter);

        void WriteExceptionLog(Exception exception, Action<LogMessageFormatter> formatter);
    }

    public static class VALRELIOLogManager
    {
        public static IGTPLog GetLogger<T>()
        {
            return new TraceLog(typeof(T).FullName);
        }

        /// <summary>
        /// 通过System.Diagnostics.Trace输出日志
        /// </summary>
        private class TraceLog : IGTPLog
        {
            private readonly string _category;

            public TraceLog(string category)
            {
                _category = category;
            }

            public void WriteSystemLog(LogLevel level, string message)
            {
                Trace.WriteLine(string.Format("[{0}] {1}", level, message), _category);
            }

            public void WriteTraceLog(LogLevel level, string message)
            {
                WriteSystemLog(level, message);
            }

            public void WriteTraceLog(LogLevel level, Action<LogMessageFormatter> formatter)
            {
                formatter((format, args) => WriteSystemLog(level, Format(format, args)));
            }

            public void WriteExceptionLog(Exception exception, Action<LogMessageFormatter> formatter)
            {
                formatter((format, args) => WriteSystemLog(LogLevel.Error, Format(format, args) + Environment.NewLine + exception));
            }

            private static string Format(string format, object[] args)
            {
                return (args == null || args.Length == 0) ? format : string.Format(format, args);
            }
        }
    }
}

namespace VALRELIO.Runtime.Common
{
    /// <summary>
    /// 运行时异常基类，错误代码形如 "000001$KEY"
    /// </summary>
    public class VALRELIORuntimeException : Exception
    {
        private readonly string _errorCode;
        private readonly object[] _parameters;

        public VALRELIORuntimeException(string errorCode, params object[] parameters)
            : this(null, errorCode, parameters)
        {
        }

        public VALRELIORuntimeException(Exception innerException, string errorCode, params object[] parameters)
            : base(errorCode, innerException)
        {
            _errorCode = errorCode;
            _parameters = parameters ?? new object[0];
        }

        /// <summary>
        /// 错误代码前缀
        /// </summary>
        protected virtual string ErrorCodePrefix
        {
            get { return "RUNTIME"; }
        }

        public override string Message
        {
            get
            {
                string[] parts = (_errorCode ?? string.Empty).Split('$');
                return string.Format("[{0}-{1}] {2}: {3}", ErrorCodePrefix, parts[0],
                    parts.Length > 1 ? parts[1] : string.Empty, string.Join(", ", _parameters));
            }
        }
    }

    /// <summary>
    /// 可刷新对象
    /// </summary>
    public abstract class RefreshableObject
    {
        protected abstract void DoClean();

        protected abstract void DoRefresh();
    }

    /// <summary>
    /// 登记运行时刷新时要刷新的对象（刷新由运行时发起，不在本替身中）
    /// </summary>
    public class RefreshableObjectContainer
    {
        public static readonly RefreshableObjectContainer Instance = new RefreshableObjectContainer();

        private readonly List<RefreshableObject> _objects = new List<RefreshableObject>();

        public void Add(RefreshableObject obj)
        {
            lock (_objects)
            {
                _objects.Add(obj);
            }
        }
    }
}
