/*
 * Tests SqlReader, SqlData and DataProvider over the Db.SqlServer connection, while preparing and
 * checking rows through the MariaDB helpers in Db. Each test class constructor rebuilds the items
 * table with Db.Items, so every test starts from the same three rows. A SqlReader comes from
 * Create, takes parameters through AddParam, and runs with Execute or ExecuteNonQuery, which
 * return or keep a SqlData whose values are read by column number or by name in any case.
 * SqlServerProviderTests reuses ProviderTests for scalar, non-query, DataSet and transaction
 * calls.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using BinaryLib;
using Xunit;

namespace BinaryLib.Tests
{
    public class SqlReaderTests
    {
        public SqlReaderTests()
        {
            Db.Items();
        }

        [Fact]
        public void ExecuteKeepsTheRowsByNumberAndByName()
        {
            // A column without a name, in MariaDB's spelling, and a NULL.
            SqlData data = SqlReader.Create(Db.SqlServer, "select id, name as Name, null as Missing, 1 as '' from items where qty > @q order by id")
                .AddParam("@q", 4).Execute();
            // qty > 4 keeps pear and plum, so there are two rows and the four selected columns.
            Assert.Equal((2, 4), (data.RowCount, data.ColumnCount));
            // Names come back lower-cased, and the unnamed fourth column is called column_3 after
            // its zero-based index.
            Assert.Equal(new[] { "id", "name", "missing", "column_3" }, data.GetColumnNames());
            // With a row argument, rows count from 1 and columns from 0: GetString(2, 1) is row 2,
            // column 1, which is plum. Without a row argument the first row is read.
            Assert.Equal((2, "plum"), (data.GetInt32(0), data.GetString(2, 1)));
            Assert.Equal(("pear", "plum"), (data.GetString("NAME"), data.GetString(2, "Name")));
            Assert.Equal(new[] { "pear", "plum" }, data.GetStringList("Name"));
            Assert.Equal(new[] { 2L, 3L }, data.GetInt64List("ID"));
            Assert.True(data.IsNull("Missing"));
            // A NULL reads as 0 through GetInt32 and as an empty string through GetString.
            Assert.Equal((0, ""), (data.GetInt32(1, "missing"), data.GetString(1, 2)));

            // A null value is sent as NULL.
            Assert.Equal(3, SqlReader.Create(Db.SqlServer, "select count(*) from items where @n is null").AddParam("@n", null).Execute().GetInt32(0));
        }

        [Fact]
        public void ACommandWithoutSpacesRunsAsAStoredProcedure()
        {
            // The procedure is created through clsMySqlAccess on the MariaDB connection, then
            // called by name through the SqlServer connection.
            new clsMySqlAccess(Db.Connect).NativeExec("create or replace procedure spHeavyItems(q int) select name from items where qty > q order by id");
            // With q 6 only plum, qty 7, qualifies.
            SqlData data = SqlReader.Create(Db.SqlServer, "spHeavyItems").AddParam("@q", 6).Execute();
            Assert.Equal(new[] { "plum" }, data.GetStringList(0));
        }

        [Fact]
        public void ExecuteNonQueryKeepsNoRowsAndASecondExecuteReplacesThem()
        {
            SqlReader delete = SqlReader.Create(Db.SqlServer, "delete from items where name = @n").AddParam("@n", "pear");
            delete.ExecuteNonQuery();
            // ExecuteNonQuery leaves a Result that has no rows.
            Assert.False(delete.Result.HasRows);
            Assert.Equal(0, Db.Count("name = 'pear'"));

            SqlReader select = SqlReader.Create(Db.SqlServer, "select name from items");
            Assert.Equal(2, select.Execute().RowCount);
            // A changed CommandText and a second Execute replace the earlier result, so the count
            // goes from 2 to 1.
            select.CommandText = "select name from items where id = 1";
            Assert.Equal(1, select.Execute().RowCount);
        }

        [Fact]
        public void MissingSettingsAndServerErrorsReachTheCaller()
        {
            // An empty connection string and an empty command each throw a plain Exception, while
            // a server error keeps its SqlException type.
            Assert.Contains("No Connection String", Assert.Throws<Exception>(() => SqlReader.Create("", "select 1 as one").Execute()).Message);
            Assert.Contains("No Command", Assert.Throws<Exception>(() => SqlReader.Create(Db.SqlServer, "").Execute()).Message);
            Assert.Contains("no_such_table", Assert.Throws<SqlException>(() => SqlReader.Create(Db.SqlServer, "select * from no_such_table").Execute()).Message);
        }

        [Fact]
        public void SaveThenFetchGivesTheRowsBack()
        {
            string file = Path.GetTempFileName();
            // Save writes the whole SqlData to a file, and Fetch reads it back.
            SqlReader.Create(Db.SqlServer, "select id, name from items order by id").Execute().Save(file);
            SqlData fetched = SqlData.Fetch(file);
            Assert.Equal(new[] { "apple", "pear", "plum" }, fetched.GetStringList("name"));

            File.Delete(file);
            // Fetch of a file that no longer exists gives null instead of throwing.
            Assert.Null(SqlData.Fetch(file));

            // A file holding some other serialized object, here an ArrayList, makes Fetch throw
            // SerializationException.
            using (FileStream stream = File.Create(file)) new BinaryFormatter().Serialize(stream, new ArrayList { 1 });
            Assert.Throws<SerializationException>(() => SqlData.Fetch(file));
            File.Delete(file);
        }
    }

    public class SqlServerProviderTests : ProviderTests
    {
        public SqlServerProviderTests() : base(Db.SqlServer, DataProvider.DBType.SqlServer)
        {
        }

        [Fact]
        public void ScalarNonQueryAndDataSet()
        {
            // count(*) comes back as a long, so the expected value is 3L.
            Assert.Equal(3L, provider.ExecuteScalar("select count(*) from items"));
            Assert.Equal(1, provider.ExecuteNonQuery(Command("update items set name = @n where id = 2", "@n", "fig")));
            // A null parameter value stores NULL, which Db.Count then finds through MariaDB.
            Assert.Equal(1, provider.ExecuteNonQuery(Command("update items set name = @n where id = 3", "@n", null)));
            Assert.Equal(1, Db.Count("name is null"));
            DataSet ds = provider.FillDataSet("select name from items order by id");
            // Row 1 is id 2, which the first update renamed to fig.
            Assert.Equal("fig", ds.Tables[0].Rows[1]["name"]);
        }

        [Fact]
        public void ExecuteTransactionCommitsOrRollsBack()
        {
            // Both commands commit: the count for id 1 is now 0 and id 2 has qty 0, so the sum is
            // 1.
            provider.ExecuteTransaction(new[] { Command("delete from items where id = @i", "@i", 1), Command("update items set qty = @q where id = 2", "@q", 0) });
            Assert.Equal(1, Db.Count("id = 1") + Db.Count("id = 2 and qty = 0"));

            // The insert fails, so the delete of id 3 in the same transaction is rolled back and
            // the SqlException reaches the caller.
            Assert.Throws<SqlException>(() => provider.ExecuteTransaction(new[] { Command("delete from items where id = @i", "@i", 3), provider.CreateCommand("insert into no_such_table values (1)") }));
            Assert.Equal(1, Db.Count("id = 3"));
        }
    }
}
