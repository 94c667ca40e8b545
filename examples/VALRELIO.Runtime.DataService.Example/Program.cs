/*
 * Clears a guest table and inserts each command-line name, then reads the names back through named
 * SQL in two ways, first by a statement id and then through a mapped interface, and ends by
 * printing a sequence value. Named SQL is started from the system configuration before any
 * statement is looked up. The inserts run on one data access that is disposed before the reads
 * begin.
 */
using System;
using System.Collections.Generic;
using VALRELIO.Runtime.Config;
using VALRELIO.Runtime.Core;
using VALRELIO.Runtime.NamedSql;
using VALRELIO.Runtime.NamedSql.Bindings;

namespace VALRELIO.Runtime.DataService.Example
{
    [IbatisMapper(Namespace = "Guest")]
    public interface IGuestMapper
    {
        [SelectList("Names")]
        IList<string> Names();
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no names, the program prints the usage line and exits with code 1 without
            // touching the database.
            if (args.Length == 0)
            {
                Console.WriteLine("usage: dotnet run --project examples/VALRELIO.Runtime.DataService.Example -- NAME [NAME...]");
                return 1;
            }

            // 运行时的部分：用系统配置启动命名SQL（读取程序旁config/Ibatis下的映射文件）
            new NamedSqlListener().OnStart(new RuntimeEventArgs { SysConfig = new VALRELIOConfiguration() });

            using (GSqlDataAccess access = GSqlDataAccessFactory.GetDataAccess())
            {
                access.OpenDatabase();
                access.ExecuteNonQuery("create table if not exists T_GUEST (NAME varchar(100))");
                // Emptying the table first means both printed lists hold only this run's names, so
                // the arguments A and B give the names A and B.
                access.ExecuteNonQuery("delete T_GUEST");
                foreach (string name in args)
                {
                    access.ExecuteNonQuery("insert into T_GUEST (NAME) values (:Name)", new DataParameter(":Name", name));
                }
            }

            IList<string> names = NamedSqlUtils.GetExecutor("Guest.Names").QueryForList<string>(null);
            Console.WriteLine("named statement: " + string.Join(", ", names));
            IGuestMapper mapper = NamedSqlUtils.GetStrongTypedSqlStatement<IGuestMapper>("default");
            Console.WriteLine("typed interface: " + string.Join(", ", mapper.Names()));
            Console.WriteLine("sequence value: " + GSqlDataAccess.GetNextSequence("GUEST"));
            return 0;
        }
    }
}
