/*
 * Checks the six GSql execution counters in the "gsql exec" instance. Each test reads them before
 * and after running one successful and one failing command. The counters must change only while
 * PerformanceCounterUtils.PerformanceCountersEnabled is true. Reading them is independent of that
 * flag.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using VALRELIO.Runtime.Diagnostics;
using VALRELIO.Runtime.NamedSql;
using Xunit;

namespace VALRELIO.Runtime.DataService.Tests
{
    public class PerformanceCounterTests
    {
        private static readonly string[] CounterNames =
            { "GSql Execs", "Execs Per Second", "Execs Outstanding", "Execs Failed", "Execs Duration", "Execs Duration Base" };

        private static long[] ReadCounters()
        {
            // Forces NamedSqlListener's type initializer to run before any counter is read.
            RuntimeHelpers.RunClassConstructor(typeof(NamedSqlListener).TypeHandle);
            // The order of the returned values follows CounterNames, and the assertions index into
            // that order.
            return CounterNames.Select(n => PerformanceCountersBase.ReadCounter("VALRELIO Platform 6.0.0.0 GSql", "gsql exec", n)).ToArray();
        }

        private static void RunGoodAndFailingCommand()
        {
            // pg_sleep gives the successful command a measurable duration, so the duration counter
            // must rise.
            GSqlDataAccess.SelectScalar("default", "select pg_sleep(0.01)");
            Assert.ThrowsAny<System.Exception>(() => GSqlDataAccess.SelectScalar("default", "select * from NO_SUCH_TABLE"));
        }

        [Fact]
        public void ExecutedCommandsAreCountedWhenEnabled()
        {
            long[] before = ReadCounters();
            PerformanceCounterUtils.PerformanceCountersEnabled = true;
            try
            {
                RunGoodAndFailingCommand();
            }
            finally
            {
                // The flag is reset in finally so that later tests, such as
                // NothingIsCountedWhenDisabled, see counting switched off.
                PerformanceCounterUtils.PerformanceCountersEnabled = false;
            }
            long[] after = ReadCounters();

            // Expected changes: 2 execs and 2 on the rate counter; outstanding is back where it
            // started; 1 failure; and a duration base of +1, so only one command adds a duration
            // sample.
            Assert.Equal(before[0] + 2, after[0]);
            Assert.Equal(before[1] + 2, after[1]);
            Assert.Equal(before[2], after[2]);
            Assert.Equal(before[3] + 1, after[3]);
            Assert.True(after[4] > before[4]);
            Assert.Equal(before[5] + 1, after[5]);
        }

        [Fact]
        public void NothingIsCountedWhenDisabled()
        {
            long[] before = ReadCounters();
            RunGoodAndFailingCommand();
            Assert.Equal(before, ReadCounters());
        }
    }
}
