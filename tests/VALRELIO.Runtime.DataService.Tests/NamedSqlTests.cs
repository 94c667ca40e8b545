/*
 * Tests named SQL. NamedSqlListener loads sqlMap files on start and again on refresh.
 * NamedSqlUtils.GetExecutor resolves "Namespace.Id" names, with or without a data source, into
 * executors that insert, update, delete and query in several result shapes. A test can also attach
 * its own session to an executor and detach it afterwards. Temporary map files are written under
 * the business config directory and removed in finally blocks.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Ibatis.DataMapper.Exceptions;
using Ibatis.DataMapper.Session;
using VALRELIO.Runtime.Config;
using VALRELIO.Runtime.Config.Runtime;
using VALRELIO.Runtime.Core;
using VALRELIO.Runtime.Core.Databases;
using VALRELIO.Runtime.NamedSql;
using VALRELIO.Runtime.NamedSql.Ibatis;
using Xunit;

namespace VALRELIO.Runtime.DataService.Tests
{
    public class NamedSqlTests
    {
        /// <summary>
        /// Temporary map files go here. Leaving the directory behind would make later starts load
        /// them, and the Broken map would make OnStart throw.
        /// </summary>
        private static readonly string MapDirectory = Path.Combine(VALRELIOConfigurationManager.BizConfigDirectory, "Ibatis", "Added");

        [Fact]
        public void StartLoadsMapsAndExecutorRunsTheStatements()
        {
            // Starts from Ann (ID 1, age 30) and Bob (ID 2, age 40). Cid and Dan therefore get IDs
            // 3 and 4, which Insert returns.
            TestRuntime.StartWithPeople();

            // Insert parameters can be a Hashtable, a Dictionary or an object with properties, and
            // the data source argument can be omitted.
            Assert.Equal(3, NamedSqlUtils.GetExecutor("default", "Person.Insert").Insert(new Hashtable { { "name", "Cid" }, { "age", 20 } }));
            Assert.Equal(4, NamedSqlUtils.GetExecutor("Person.Insert").Insert(new Person { Name = "Dan", Age = 50 }));
            Assert.Equal(1, NamedSqlUtils.GetExecutor("Person.UpdateAge").Update(new Dictionary<string, object> { { "name", "Cid" }, { "age", 21 } }));
            Assert.Equal(1, NamedSqlUtils.GetExecutor("Person.DeleteByName").Delete("Dan"));

            ISqlStatementExecutor byName = NamedSqlUtils.GetExecutor("Person.SelectByName");
            // With no result object, a new Person is built. Cid's age is 21 from the update above.
            Assert.Equal(21, ((Person)byName.QueryForObject("Cid")).Age);
            Person given = new Person();
            // When a result object is passed, it is filled and that same instance is returned.
            Assert.Same(given, byName.QueryForObject("Bob", given));
            Assert.Equal(40, given.Age);
            Assert.Equal(30, byName.QueryForObject<Person>("Ann").Age);
            Assert.Null(byName.QueryForObject<Person>("Nobody"));
            // 3 matches the rows left after Dan's delete: Ann, Bob and Cid.
            Assert.Equal(3, NamedSqlUtils.GetExecutor("Other.Count").QueryForObject<int>(null));

            ISqlStatementExecutor all = NamedSqlUtils.GetExecutor("Person.SelectAll");
            Assert.Equal("Ann", ((Person)all.QueryForList(null)[0]).Name);
            IList list = new ArrayList();
            // This overload and the generic one below fill a list supplied by the caller instead
            // of returning a new one.
            all.QueryForList(null, list);
            Assert.Equal(3, list.Count);
            // Parameters can be an anonymous object. With minAge 35, only Bob (40) qualifies; Cid
            // is 21 and Ann is 30.
            Assert.Equal(new[] { "Bob" }, NamedSqlUtils.GetExecutor("Person.SelectNames").QueryForList<string>(new { minAge = 35 }));
            List<Person> people = new List<Person>();
            all.QueryForList<Person>(null, people);
            Assert.Equal("Cid", people[2].Name);

            ISqlStatementExecutor rows = NamedSqlUtils.GetExecutor("Person.SelectRows");
            // SelectRows gives one Hashtable per row, keyed by lowercase column name.
            Assert.Equal("Bob", ((Hashtable)rows.QueryForList(null)[1])["name"]);
            Assert.Equal(3, rows.QueryForDataTable(null).Rows.Count);
            // The DataSet overload names its table after the second argument.
            Assert.Equal(3, rows.QueryForDataSet(null, "people").Tables["people"].Rows.Count);

            // GetDbCommand builds the command without running it. The text keeps the :name
            // placeholder and the value is bound as a parameter. The test runs it and closes its
            // connection afterwards.
            IDbCommand command = byName.GetDbCommand("Ann");
            Assert.Contains("NAME = :name", command.CommandText);
            Assert.Equal("Ann", ((IDataParameter)command.Parameters[0]).Value);
            Assert.Equal(1, command.ExecuteScalar());
            command.Connection.Close();

            // A session built by hand is attached to the executor and then detached. Detaching
            // returns the same session and leaves it open; only ReleaseSession closes it.
            INamedSqlMappingFactory factory = NamedSqlMappingFactoryFactory.GetNamedSqlFactory("default", true);
            IGTPDbProvider provider = VALRELIODbProviderFactory.GetDbProvider("default");
            ISession session = NamedSqlSessionUtils.GetSession(factory.SessionFactory, provider, true);
            byName.AttachSession(session);
            Assert.Equal("Bob", byName.QueryForObject<Person>("Bob").Name);
            Assert.Same(session, byName.DetachSession());
            Assert.True(session.IsOpen);
            NamedSqlSessionUtils.ReleaseSession(session, factory.SessionFactory, provider);
            Assert.False(session.IsOpen);
        }

        [Fact]
        public void RefreshLoadsAChangedMapFile()
        {
            // Only the file loader is configured. When OnStart runs the Added directory does not
            // exist, so Added.Answer is unknown until the file is written and OnRefresh loads it.
            NamedSqlConfigSection section = new NamedSqlConfigSection
            {
                Loaders = new List<AppNamedSqlLoader> { new AppNamedSqlLoader { LoaderType = typeof(SqlMapLoaderFromFile).AssemblyQualifiedName } }
            };
            VALRELIOConfiguration config = new VALRELIOConfiguration();
            config.Sections.Add("namedSql", section);
            NamedSqlListener listener = new NamedSqlListener();
            listener.OnStart(new RuntimeEventArgs { SysConfig = config });
            Assert.Throws<DataMapperException>(() => NamedSqlUtils.GetExecutor("Added.Answer"));

            Directory.CreateDirectory(MapDirectory);
            try
            {
                File.WriteAllText(Path.Combine(MapDirectory, "Added.ibm.xml"),
                    "<sqlMap namespace=\"Added\"><select id=\"Answer\" resultClass=\"int\">select 42</select></sqlMap>");
                listener.OnRefresh(new RuntimeEventArgs { SysConfig = config });
                Assert.Equal(42, NamedSqlUtils.GetExecutor("Added.Answer").QueryForObject(null));
            }
            finally
            {
                Directory.Delete(MapDirectory, true);
            }
        }

        [Fact]
        public void StartAndLookupErrors()
        {
            NamedSqlListener listener = new NamedSqlListener();
            // OnStart with no SysConfig throws a configuration error carrying 000025.
            Assert.Contains("000025", Assert.Throws<VALRELIOConfigurationException>(() => listener.OnStart(new RuntimeEventArgs())).Message);

            listener.OnStart(new RuntimeEventArgs { SysConfig = new VALRELIOConfiguration() });
            // An unknown data source gives a named-SQL exception with 000001. An unknown statement
            // id surfaces as the mapper library's DataMapperException.
            Assert.Contains("000001", Assert.Throws<VALRELIONamedSqlException>(() => NamedSqlUtils.GetExecutor("nowhere", "Person.SelectAll")).Message);
            Assert.Throws<DataMapperException>(() => NamedSqlUtils.GetExecutor("Person.NoSuchStatement"));

            Directory.CreateDirectory(MapDirectory);
            try
            {
                // A map file with unclosed XML makes OnStart fail with 000003, and the message
                // names the file.
                File.WriteAllText(Path.Combine(MapDirectory, "Broken.ibm.xml"), "<sqlMap namespace=\"Broken\"><select id=\"A\">");
                VALRELIONamedSqlException ex = Assert.Throws<VALRELIONamedSqlException>(
                    () => listener.OnStart(new RuntimeEventArgs { SysConfig = new VALRELIOConfiguration() }));
                Assert.Contains("000003", ex.Message);
                Assert.Contains("Broken.ibm.xml", ex.Message);
            }
            finally
            {
                Directory.Delete(MapDirectory, true);
            }
        }

        [Fact]
        public void EscapeInvalidCharsEscapesBracesAndQuestionMarks()
        {
            // In the expected string, each '{' becomes '{{}' while '}' stays unchanged. Each '?'
            // becomes '{?}', and that brace is not escaped again.
            Assert.Equal("select {{}0} where a = {?}", NamedSqlUtils.NamedSqlEscapeInvalidChars("select {0} where a = ?"));
        }
    }
}
