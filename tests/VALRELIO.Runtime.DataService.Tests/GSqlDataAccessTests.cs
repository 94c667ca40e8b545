/*
 * Tests the GSqlDataAccess layer against the "default" and "single" data sources. They cover
 * session use (open, execute, select, close), static one-shot calls keyed by data source name,
 * DefaultTransactionScope transactions, ConnectionHelper lookups, and the exceptions raised on
 * misuse. Each test drops and recreates its own table first, so row IDs and counts start from a
 * known empty state. Committed results are checked with TestRuntime.Count, which runs as a
 * separate one-shot call. Test parallelization is disabled for the assembly, so tables with shared
 * names never clash.
 */
using System.Data;
using VALRELIO.Runtime.Config;
using VALRELIO.Runtime.Core.Transactions;
using VALRELIO.Runtime.GSql.Client.ADO;
using VALRELIO.Runtime.GSql.Exception;
using Xunit;

namespace VALRELIO.Runtime.DataService.Tests
{
    public class GSqlDataAccessTests
    {
        /// <summary>
        /// Recreates the table with a serial primary key, so the first insert gets ID 1 and the
        /// second gets ID 2; later lookups by ID rely on this. The table name is concatenated
        /// straight into the SQL.
        /// </summary>
        private static void CreateTable(string table)
        {
            GSqlDataAccess.ExecuteNonQuery("default",
                "drop table if exists " + table + "; create table " + table + " (ID serial primary key, NAME varchar(50))");
        }

        [Fact]
        public void SessionCreatesTableInsertsAndSelectsRows()
        {
            // A session must be opened before any command runs; SessionAndDataSourceErrors shows
            // that a call before OpenDatabase throws GSqlException.
            GSqlDataAccess access = GSqlDataAccessFactory.GetDataAccess("default");
            access.OpenDatabase();
            access.ExecuteNonQuery("drop table if exists T_FIRST; create table T_FIRST (ID int, NAME varchar(50))");
            // Placeholders keep their colon prefix in the parameter name. One parameter gives an
            // explicit DbType and the other leaves it to the value, so both constructors are
            // exercised.
            access.ExecuteNonQuery("insert into T_FIRST (ID, NAME) values (:Id, :Name)",
                new DataParameter(":Id", 1), new DataParameter(":Name", "Ann", DbType.String));
            access.ExecuteNonQuery("insert into T_FIRST (ID, NAME) values (:Id, :Name)",
                new DataParameter(":Id", 2), new DataParameter(":Name", "Bob"));

            // The rows are read after CloseDatabase, so the test expects the DataSet to hold its
            // data without an open connection.
            DataSet dataSet = access.SelectDataSet("select ID, NAME from T_FIRST where ID >= :Id order by ID", new DataParameter(":Id", 1));
            access.CloseDatabase();

            DataTable table = dataSet.Tables[0];
            Assert.Equal(2, table.Rows.Count);
            // The column is looked up as lowercase "name", although the table declared NAME;
            // unquoted identifiers come back lowercase from PostgreSQL.
            Assert.Equal("Ann", table.Rows[0]["name"]);
            Assert.Equal("Bob", table.Rows[1]["name"]);
            Assert.Equal(ConnectionState.Closed, access.ConnState);
        }

        [Fact]
        public void SessionRunsQueriesOutputParametersAndTransactions()
        {
            CreateTable("T_SESSION");
            using (GSqlDataAccess access = GSqlDataAccessFactory.GetDataAccess())
            {
                access.OpenDatabase();
                // An output parameter with no value is filled from the returning ID clause. The
                // table was just recreated, so the value is 1.
                DataParameter id = new DataParameter { ParameterName = ":ID", Direction = ParameterDirection.Output };
                access.ExecuteNonQuery("insert into T_SESSION (NAME) values (:Name) returning ID", new DataParameter(":Name", "Ann"), id);
                Assert.Equal(1, id.Value);

                // The rolled-back 'Rolled' row must not count. Ann plus the committed Bob gives 2.
                // count(*) comes back as a long, hence 2L.
                access.BeginTrans();
                access.ExecuteNonQuery("insert into T_SESSION (NAME) values ('Rolled')");
                access.RollBack();
                access.BeginTrans();
                access.ExecuteNonQuery("insert into T_SESSION (NAME) values ('Bob')");
                access.Commit();
                Assert.Equal(2L, access.SelectScalar("select count(*) from T_SESSION"));
                using (IDataReader reader = access.SelectReader("select NAME from T_SESSION order by ID"))
                {
                    Assert.True(reader.Read());
                    Assert.Equal("Ann", reader.GetString(0));
                    Assert.True(reader.Read());
                    Assert.Equal("Bob", reader.GetString(0));
                }
                // A transaction is left open when the using block disposes the session. The count
                // of 2 on the next line shows that 'Open' is discarded rather than committed.
                access.BeginTrans();
                access.ExecuteNonQuery("insert into T_SESSION (NAME) values ('Open')");
            }
            Assert.Equal(2, TestRuntime.Count("T_SESSION"));
        }

        [Fact]
        public void OneShotCallsRunByDataSourceName()
        {
            CreateTable("T_ONESHOT");
            DataParameter name = new DataParameter(":Name", "Ann");
            // The static overloads take the data source name first and return the number of
            // affected rows.
            Assert.Equal(1, GSqlDataAccess.ExecuteNonQuery("default", "insert into T_ONESHOT (NAME) values (:Name)", name));
            Assert.Equal(1, GSqlDataAccess.ExecuteNonQuery("default", "insert into T_ONESHOT (NAME) values ('Bob')", true));
            // Bob is the second row inserted into the fresh serial table, so his ID is 2.
            Assert.Equal("Bob", GSqlDataAccess.SelectScalar("default", "select NAME from T_ONESHOT where ID = :Id", new DataParameter(":Id", 2)));
            Assert.Equal(2, GSqlDataAccess.SelectDataSet("default", "select * from T_ONESHOT").Tables[0].Rows.Count);
            // The reader returned by a one-shot call is disposed by the caller, which ends its use
            // of the connection.
            using (IDataReader reader = GSqlDataAccess.SelectReader("default", "select NAME from T_ONESHOT where NAME = :Name", name))
            {
                Assert.True(reader.Read());
                Assert.Equal("Ann", reader.GetString(0));
            }
            // 数据源single的连接池只有一个连接：读取器关闭或查询出错后连接都须归还
            Assert.ThrowsAny<System.Exception>(() => GSqlDataAccess.SelectReader("single", "select * from T_NOWHERE"));
            // Two iterations: if either the failed call above or the first reader kept the pool's
            // only connection, the next SelectReader could not get one.
            for (int i = 0; i < 2; i++)
            {
                using (IDataReader reader = GSqlDataAccess.SelectReader("single", "select 1"))
                {
                    Assert.True(reader.Read());
                }
            }

            Assert.Equal(1, GSqlDataAccess.ExecuteNonQuery("default", "delete T_ONESHOT where NAME = :Name;", name));
            // When no row matches, SelectScalar returns null, not DBNull.
            Assert.Null(GSqlDataAccess.SelectScalar("default", "select NAME from T_ONESHOT where NAME = 'Ann'"));
        }

        [Fact]
        public void AmbientScopesCommitOrRollBack()
        {
            CreateTable("T_SCOPE");
            // Inside the scope, the session and the one-shot calls must see each other's
            // uncommitted inserts; the count of 2 at the end of the block depends on it.
            using (DefaultTransactionScope scope = new DefaultTransactionScope())
            {
                using (GSqlDataAccess access = GSqlDataAccessFactory.GetDataAccess())
                {
                    access.OpenDatabase();
                    access.ExecuteNonQuery("insert into T_SCOPE (NAME) values ('Ann')");
                }
                GSqlDataAccess.ExecuteNonQuery("default", "insert into T_SCOPE (NAME) values ('Bob')");
                using (IDataReader reader = GSqlDataAccess.SelectReader("default", "select NAME from T_SCOPE"))
                {
                    Assert.True(reader.Read());
                }
                Assert.Equal(2L, GSqlDataAccess.SelectScalar("default", "select count(*) from T_SCOPE"));
                // Complete before disposal commits the scope, which the count taken outside the
                // block confirms.
                scope.Complete();
            }
            Assert.Equal(2, TestRuntime.Count("T_SCOPE"));

            // The outer scope is never completed, so 'Lost' is discarded. The inner RequiresNew
            // scope commits 'Kept' on its own, giving 2 + 1 = 3 rows.
            using (new DefaultTransactionScope())
            {
                GSqlDataAccess.ExecuteNonQuery("default", "insert into T_SCOPE (NAME) values ('Lost')");
                using (DefaultTransactionScope inner = new DefaultTransactionScope(PropagationOption.RequiresNew))
                {
                    GSqlDataAccess.ExecuteNonQuery("default", "insert into T_SCOPE (NAME) values ('Kept')");
                    inner.Complete();
                }
            }
            Assert.Equal(3, TestRuntime.Count("T_SCOPE"));
            Assert.Equal(1L, GSqlDataAccess.SelectScalar("default", "select count(*) from T_SCOPE where NAME = 'Kept'"));
        }

        [Fact]
        public void ConnectionHelperGivesConnectionsAndTheScopeTransaction()
        {
            // GetConnection returns a connection that the test opens itself.
            GSqlConnection connection = ConnectionHelper.GetConnection("default");
            connection.Open();
            using (IDbCommand command = connection.CreateCommand())
            {
                command.CommandText = "select 41 + 1";
                Assert.Equal(42, command.ExecuteScalar());
            }
            // With a null second argument, DisposeConnection closes the underlying native
            // connection, as the assertion below checks.
            ConnectionHelper.DisposeConnection(connection, null);
            Assert.Equal(ConnectionState.Closed, connection.NativeConnection.State);

            // An unknown data source gives null here, whereas GSqlDataAccessFactory.GetDataAccess
            // throws for the same name.
            Assert.Null(ConnectionHelper.GetConnection("nowhere"));
            Assert.Contains("NativeProvider=Npgsql", ConnectionHelper.GetGSqlConnectionString("default"));
            // Outside any scope there is no ADO transaction. Inside one, after a statement has
            // run, the same open transaction instance is returned on each lookup.
            Assert.Null(ConnectionHelper.GetAdoTransaction("default"));
            using (new DefaultTransactionScope())
            {
                GSqlDataAccess.ExecuteNonQuery("default", "select 1");
                IDbTransaction transaction = ConnectionHelper.GetAdoTransaction("default");
                Assert.NotNull(transaction);
                Assert.Same(transaction, ConnectionHelper.GetAdoTransaction("default"));
                Assert.Equal(ConnectionState.Open, transaction.Connection.State);
            }
        }

        [Fact]
        public void SessionAndDataSourceErrors()
        {
            // These misuses throw GSqlException: a command before OpenDatabase, a second
            // OpenDatabase, and Commit or RollBack with no BeginTrans. An unknown data source name
            // in the factory throws a configuration exception whose message carries 000033.
            GSqlDataAccess access = GSqlDataAccessFactory.GetDataAccess();
            Assert.Throws<GSqlException>(() => access.SelectScalar("select 1"));
            access.OpenDatabase();
            Assert.Throws<GSqlException>(() => access.OpenDatabase());
            Assert.Throws<GSqlException>(() => access.Commit());
            Assert.Throws<GSqlException>(() => access.RollBack());
            access.CloseDatabase();

            VALRELIOConfigurationException ex = Assert.Throws<VALRELIOConfigurationException>(() => GSqlDataAccessFactory.GetDataAccess("nowhere"));
            Assert.Contains("000033", ex.Message);
        }
    }
}
