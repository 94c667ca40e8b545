/*
 * Defines mapper interfaces whose attributes name sqlMap statements, and tests the implementations
 * that NamedSqlUtils.GetStrongTypedSqlStatement creates for them. Each method's attribute picks a
 * statement id within the interface's namespace, and its return type picks the shape of the
 * result. The error cases show when binding fails: an interface without IbatisMapper fails on
 * creation, while a method with no statement attribute or an unsupported return type fails on the
 * call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using VALRELIO.Runtime.NamedSql;
using VALRELIO.Runtime.NamedSql.Bindings;
using Xunit;

namespace VALRELIO.Runtime.DataService.Tests
{
    [IbatisMapper(Namespace = "Person")]
    public interface IPersonMapper
    {
        /// <summary>
        /// The Argument attribute binds the parameter 'who' as "name", while 'age' keeps its own
        /// name. The result is the new ID.
        /// </summary>
        [Insert("Insert")]
        object Add([Argument(ParameterName = "name")] string who, int age);

        [Update("UpdateAge")]
        int UpdateAge(IDictionary parameters);

        [Delete("DeleteByName")]
        int Remove(string name);

        [SelectOne("SelectByName")]
        Person Find(string name);

        /// <summary>
        /// The attribute's Namespace overrides the interface namespace for this one method.
        /// </summary>
        [SelectOne("Count", Namespace = "Other")]
        int Count();

        /// <summary>
        /// The same statement returns a DataTable, a DataSet or an IList depending only on the
        /// declared return type.
        /// </summary>
        [SelectList("SelectAll")]
        DataTable AllAsTable();

        [SelectList("SelectAll")]
        DataSet AllAsDataSet();

        [SelectList("SelectAll")]
        IList AllAsList();

        [SelectList("SelectNames")]
        IList<string> NamesFrom(int minAge);
    }

    /// <summary>
    /// Has no IbatisMapper attribute, so creating an implementation throws BindingException.
    /// </summary>
    public interface INotMapped
    {
        int Count();
    }

    /// <summary>
    /// Is mapped, but its method has no statement attribute. The BindingException comes on the
    /// call, not on creation.
    /// </summary>
    [IbatisMapper(Namespace = "Other")]
    public interface IMissingStatementAttribute
    {
        int Count();
    }

    /// <summary>
    /// SelectList methods returning a string or a concrete List&lt;T&gt; throw
    /// NotSupportedException when called.
    /// </summary>
    [IbatisMapper(Namespace = "Person")]
    public interface IUnsupportedListType
    {
        [SelectList("SelectAll")]
        string AllAsText();

        [SelectList("SelectAll")]
        List<Person> AllAsConcreteList();
    }

    public class StrongTypedSqlTests
    {
        [Fact]
        public void InterfaceMethodsRunTheirMappedStatements()
        {
            TestRuntime.StartWithPeople();
            IPersonMapper mapper = NamedSqlUtils.GetStrongTypedSqlStatement<IPersonMapper>("default");

            // After Ann is removed, Bob and Cid remain: the count is 2, Bob comes first, and only
            // Bob is 30 or older, since Cid is now 25.
            Assert.Equal(3, mapper.Add("Cid", 20));
            Assert.Equal(1, mapper.UpdateAge(new Hashtable { { "name", "Cid" }, { "age", 25 } }));
            Assert.Equal(25, mapper.Find("Cid").Age);
            Assert.Equal(1, mapper.Remove("Ann"));
            Assert.Equal(2, mapper.Count());
            Assert.Equal(2, mapper.AllAsTable().Rows.Count);
            Assert.Equal(2, mapper.AllAsDataSet().Tables[0].Rows.Count);
            Assert.Equal("Bob", ((Person)mapper.AllAsList()[0]).Name);
            Assert.Equal(new[] { "Bob" }, mapper.NamesFrom(30));
        }

        [Fact]
        public void BindingErrors()
        {
            TestRuntime.StartWithPeople();
            Assert.Throws<BindingException>(() => NamedSqlUtils.GetStrongTypedSqlStatement<INotMapped>("default"));
            Assert.Throws<BindingException>(() => NamedSqlUtils.GetStrongTypedSqlStatement<IMissingStatementAttribute>("default").Count());
            Assert.Throws<NotSupportedException>(() => NamedSqlUtils.GetStrongTypedSqlStatement<IUnsupportedListType>("default").AllAsText());
            Assert.Throws<NotSupportedException>(() => NamedSqlUtils.GetStrongTypedSqlStatement<IUnsupportedListType>("default").AllAsConcreteList());
        }
    }
}
