/*
 * Tests clsMySqlAccess, DataProvider and clsRawBase against a live MySQL server. clsMySqlAccess is
 * tested on its queries, scalars, non-queries, native calls, row-to-object mapping and transaction
 * batches. DataProvider is tested on its commands, readers, data sets, transactions and
 * reflection, and clsRawBase on connection strings, its cursor, row writes and its long-lived
 * connection. The assertions expect an items table holding apple, pear and plum, with ids 1 to 3
 * and quantities 3, 5 and 7. Many tests read that table back after a change to check it. xUnit
 * builds a new instance of a test class for each test, so each constructor runs before every test.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BinaryLib;
using MySql.Data.MySqlClient;
using Xunit;

namespace BinaryLib.Tests
{
    public class MySqlAccessTests
    {
        readonly clsMySqlAccess access = new clsMySqlAccess(Db.Connect);

        public MySqlAccessTests()
        {
            Db.Items();
        }

        [Fact]
        public void SignsOnWithAUserAndPasswordAtTheGlobalServer()
        {
            MySqlConnectionStringBuilder csb = new MySqlConnectionStringBuilder(Db.Connect);
            // The user and password come from the test connection string, so only the password
            // differs between the two calls. The wrong one must surface as a MySqlException rather
            // than as a null or empty result.
            Assert.Equal(1L, Convert.ToInt64(new clsMySqlAccess(csb.UserID, csb.Password).Scalar("select 1")));
            Assert.Throws<MySqlException>(() => new clsMySqlAccess(csb.UserID, "wrong").Scalar("select 1"));
        }

        [Fact]
        public void QueryDsAndItsColumnAsAList()
        {
            // QueryDsForList turns one column of the data set into a list in row order. The filled
            // overload with qty > 4 keeps pear (5) and plum (7) and drops apple (3).
            Assert.Equal(new[] { "apple", "pear", "plum" }, access.QueryDsForList(access.QueryDS("select name from items order by id"), "name"));
            DataSet filled = access.QueryDS(new DataSet(), "select name from items where qty > 4 order by id");
            Assert.Equal(new[] { "pear", "plum" }, access.QueryDsForList(filled, "name"));
            // No row has id 0, and for that empty result the list is null, not empty.
            Assert.Null(access.QueryDsForList(access.QueryDS("select name from items where id = 0"), "name"));
        }

        [Fact]
        public void ScalarPlainAndWithParameters()
        {
            Assert.Equal(3L, Convert.ToInt64(access.Scalar("select count(*) from items")));
            // The value is passed as the string "5" and compared with the integer qty column, so
            // MySQL's conversion makes the match.
            Assert.Equal("pear", access.Scalar("select name from items where qty = ?q", "?q", "5"));
        }

        [Fact]
        public void NonQueryWithNamesAndValues()
        {
            // The count returned is the number of rows changed: the one row with id 2.
            Assert.Equal(1, access.NonQuery("update items set name = ?n where id = ?i", "?n", "fig", "?i", "2"));
            Assert.Equal(1, Db.Count("name = 'fig' and id = 2"));
        }

        [Fact]
        public void NativeExecAndNativeProc()
        {
            Assert.Equal(1, access.NativeExec("delete from items where id = 3"));
            // Create or replace lets the test run again on a server where the procedure is already
            // defined. The "?nm" parameter added below binds to the procedure's nm argument.
            access.NativeExec("create or replace procedure spAddItem(nm varchar(50)) insert into items (name, qty) values (nm, 1)");
            MySqlCommand cmd = new MySqlCommand("spAddItem", access.GetConnection()) { CommandType = CommandType.StoredProcedure };
            cmd.Parameters.AddWithValue("?nm", "kiwi");
            Assert.Equal(1u, access.NativeProc(cmd));
            Assert.Equal(1, Db.Count("name = 'kiwi'"));
            Assert.Throws<MySqlException>(() => access.NativeExec("delete from no_such_table"));
        }

        [Fact]
        public void QueryClassAndQueryClassListMapRowsOntoObjects()
        {
            // QueryClass returns an object, hence the cast. The row's id, name and qty columns
            // land in the Item members of the same names.
            Item pear = (Item)access.QueryClass("select * from items where id = 2", new Item());
            Assert.Equal((2, "pear", 5), (pear.id, pear.name, pear.qty));
            IEnumerable<Item> all = access.QueryClassList("select * from items order by id", new Item()).Cast<Item>();
            Assert.Equal(new[] { "apple", "pear", "plum" }, all.Select(i => i.name));
        }

        [Fact]
        public void RunTransactionsCommitsOrRollsBackAndReturnsTheMessage()
        {
            Assert.Equal("OK", access.runTransactions(new[] { "delete from items where id = 1", "update items set qty = 0 where id = 2" }));
            // After the commit, id 1 is gone (count 0) and id 2 has qty 0 (count 1), so the sum is
            // 1.
            Assert.Equal(1, Db.Count("id = 2 and qty = 0") + Db.Count("id = 1"));

            // The insert fails on the missing table, and the string overload reports this through
            // its returned message, which carries the server's error text, instead of throwing.
            // The delete of id 3 is rolled back, so the row is still counted below.
            string message = access.runTransactions(new[] { "delete from items where id = 3", "insert into no_such_table values (1)" });
            Assert.Contains("no_such_table", message);
            Assert.Equal(1, Db.Count("id = 3"));

            // Each run hands its connection back, so a pool of one serves the next.
            clsMySqlAccess single = new clsMySqlAccess(Db.Connect + ";Max Pool Size=1;Connection Timeout=2");
            // The two-second connection timeout makes the second call fail quickly if the first
            // one had kept the pool's only connection.
            Assert.Equal("OK", single.runTransactions(new[] { "select 1" }));
            Assert.Equal("OK", single.runTransactions(new[] { "select 1" }));
        }

        [Fact]
        public void RunTransactionsOfCommandsRollsBackAndThrows()
        {
            DataProvider provider = new DataProvider(Db.Connect, DataProvider.DBType.MySql);
            DataProvider.Command delete = provider.CreateCommand("delete from items where id = ?i");
            delete.AddParameter("?i", 1);
            // Unlike the string overload, the Command overload lets the MySqlException through.
            // The delete of id 1 is still undone, so the row remains.
            Assert.Throws<MySqlException>(() => access.runTransactions(new[] { delete, provider.CreateCommand("insert into no_such_table values (1)") }));
            Assert.Equal(1, Db.Count("id = 1"));
        }
    }

    public class DataProviderTests : ProviderTests
    {
        public DataProviderTests() : base(Db.Connect, DataProvider.DBType.MySql)
        {
        }

        [Fact]
        public void NonQueryAndScalarTakeTheCommandsParameters()
        {
            DataProvider.Command update = Command("update items set qty = ?q where name = ?n", "?q", 9);
            update.AddParameter("?n", "plum");
            Assert.Equal(1, provider.ExecuteNonQuery(update));
            Assert.Equal(9, provider.ExecuteScalar(Command("select qty from items where name = ?n", "?n", "plum")));
        }

        [Fact]
        public void ReaderAndDataSet()
        {
            List<string> names = new List<string>();
            using (IDataReader reader = provider.ExecuteReader(Command("select name from items where qty > ?q order by id", "?q", 4)))
            {
                while (reader.Read()) names.Add(reader.GetString(0));
            }
            Assert.Equal(new[] { "pear", "plum" }, names);
            Assert.Equal(3, provider.FillDataSet("select * from items").Tables[0].Rows.Count);
            // FillDataSet takes either plain SQL or a Command with parameters; id 2 matches
            // exactly one row.
            Assert.Single(provider.FillDataSet(Command("select * from items where id = ?i", "?i", 2)).Tables[0].Rows);
        }

        [Fact]
        public void ExecuteTransactionCommitsEveryCommand()
        {
            provider.ExecuteTransaction(new[] { Command("delete from items where id = ?i", "?i", 1), Command("update items set qty = 0 where id = ?i", "?i", 2) });
            Assert.Equal(0, Db.Count("id = 1"));
            Assert.Equal(1, Db.Count("id = 2 and qty = 0"));
        }

        [Fact]
        public void ReflectObjectAndCollectionByCommand()
        {
            // No row has id 0, and ReflectObject gives null for it rather than an empty Item.
            Assert.Null(provider.ReflectObject(Command("select * from items where id = ?i", "?i", 0), typeof(Item)));
            Assert.Equal("pear", ((Item)provider.ReflectObject(Command("select * from items where id = ?i", "?i", 2), typeof(Item))).name);
            IEnumerable<Item> big = provider.ReflectCollection(Command("select * from items where qty > ?q order by id", "?q", 4), typeof(Item)).Cast<Item>();
            // With qty > 4 and ordered by id, the collection holds pear and plum, so the
            // quantities are 5 then 7.
            Assert.Equal(new[] { 5, 7 }, big.Select(i => i.qty));
        }
    }

    public class RawBaseTests
    {
        readonly clsRawBase raw = new clsRawBase();

        public RawBaseTests()
        {
            Db.Items();
            MySqlConnectionStringBuilder csb = new MySqlConnectionStringBuilder(Db.Connect);
            // mkConStr names no port, so a server on another port is named with its port.
            string host = csb.Port == 3306 ? csb.Server : csb.Server + ";port=" + csb.Port;
            raw.mkConStr(host, csb.UserID, csb.Password, csb.Database);
        }

        [Fact]
        public void ConnectsAndChangesDatabase()
        {
            Assert.True(raw.testConnect());
            string constr = raw.ConStr;
            // A change to a database that does not exist returns false and leaves ConStr exactly
            // as it was. A successful change rewrites the database key in the string.
            Assert.False(raw.changeDatabase("no_such_database"));
            Assert.Equal(constr, raw.ConStr);
            Assert.True(raw.changeDatabase("information_schema"));
            Assert.Contains("database=information_schema", raw.ConStr);
        }

        [Fact]
        public void CursorHandsOutTheRows()
        {
            Assert.True(raw.openCursor("select * from items order by id", "items"));
            Assert.Equal(3, raw.Count);
            Assert.Equal(new object[] { "apple", "pear", "plum" }, new[] { raw.fetch(), raw.fetch(), raw.fetch() }.Select(r => r["name"]));
            // After the three rows, fetch gives null. getFirst and getNext then walk the rows from
            // the start again: apple, then pear.
            Assert.Null(raw.fetch());
            Assert.Equal("apple", raw.getFirst()["name"]);
            Assert.Equal("pear", raw.getNext()["name"]);
            // getList hands the column's values back as strings, so the quantities 3, 5 and 7
            // become "3", "5" and "7".
            Assert.Equal(new[] { "3", "5", "7" }, raw.getList("qty"));
        }

        [Fact]
        public void UpdateRowAndInsertRowReachTheTable()
        {
            raw.openCursor("select * from items order by id", "items");
            DataRow changed = raw.getNewRow();
            // Copying the fetched row's values keeps id 1, which is how the updated row below is
            // matched to the table. The added row sets no id, so the check finds it by name and
            // quantity.
            changed.ItemArray = raw.fetch().ItemArray;
            changed["qty"] = 42;
            raw.updateRow(changed);
            DataRow added = raw.getNewRow();
            added["name"] = "lime";
            added["qty"] = 8;
            raw.insertRow(added);
            Assert.Equal(1, Db.Count("id = 1 and qty = 42"));
            Assert.Equal(1, Db.Count("name = 'lime' and qty = 8"));
        }

        [Fact]
        public void SelectsGiveNullOnNoRowsAndExecNonQueryCounts()
        {
            Assert.Equal("pear", raw.selectItem("select name from items where id = 2")["name"]);
            Assert.Null(raw.selectItem("select name from items where id = 0"));
            Assert.Equal(3, raw.selectMulti("select * from items").Rows.Count);
            Assert.Null(raw.selectMulti("select * from items where id = 0"));
            // Ids 2 and 3 are deleted, so the count is 2.
            Assert.Equal(2, raw.execNonQuery("delete from items where id > 1"));
        }

        [Fact]
        public void LongLivedConnectionKeepsItsSession()
        {
            Assert.True(raw.ldoConnect());
            // A temporary table exists only in the session that created it. Selecting from it
            // afterwards therefore shows that the l-prefixed calls share one open connection until
            // ldisconnect.
            raw.lexecNonQuery("create temporary table seen (id int)");
            Assert.Equal(0L, Convert.ToInt64(raw.lselectItem("select count(*) as n from seen")["n"]));
            Assert.Equal(1, raw.lexecNonQuery("delete from items where id = 1"));
            raw.ldisconnect();
        }
    }
}
