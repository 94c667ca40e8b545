/*
 * Holds Person, the class that named statements fill, and the TestRuntime helpers the other test
 * files share. The assembly attribute runs the tests one at a time, because they reuse table names
 * and static runtime state.
 */
using VALRELIO.Runtime.Config;
using VALRELIO.Runtime.Core;
using VALRELIO.Runtime.NamedSql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VALRELIO.Runtime.DataService.Tests
{
    public class Person
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public int Age { get; set; }
    }

    internal static class TestRuntime
    {
        /// <summary>
        /// 像运行时那样启动命名SQL，并重建T_PERSON表：Ann 30、Bob 40
        /// </summary>
        public static void StartWithPeople()
        {
            // A new listener started with an empty configuration loads the sqlMap files before
            // T_PERSON is rebuilt. The fresh serial column gives Ann ID 1 and Bob ID 2.
            new NamedSqlListener().OnStart(new RuntimeEventArgs { SysConfig = new VALRELIOConfiguration() });
            GSqlDataAccess.ExecuteNonQuery("default",
                "drop table if exists T_PERSON; create table T_PERSON (ID serial primary key, NAME varchar(50), AGE int);" +
                "insert into T_PERSON (NAME, AGE) values ('Ann', 30), ('Bob', 40)");
        }

        public static long Count(string table)
        {
            // The cast expects count(*) to come back as a long.
            return (long)GSqlDataAccess.SelectScalar("default", "select count(*) from " + table);
        }
    }
}
