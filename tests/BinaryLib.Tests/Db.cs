using System;
using System.Runtime.CompilerServices;
using BinaryLib;
using Xunit;

// The tests share one database and pptGlobal.userConnect, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BinaryLib.Tests
{
    /// <summary>
    /// The MariaDB that test.sh starts: BINARYLIB_MYSQL, or its default on this machine.
    /// </summary>
    static class Db
    {
        public static readonly string Connect = Environment.GetEnvironmentVariable("BINARYLIB_MYSQL")
            ?? "server=127.0.0.1;port=3306;user id=ppt;password=ppt;database=ppt";

        /// <summary>
        /// The SQL Server stand-in that test.sh starts beside MariaDB.
        /// </summary>
        public static readonly string SqlServer = Environment.GetEnvironmentVariable("BINARYLIB_SQLSERVER")
            ?? "Server=127.0.0.1,14330;User ID=ppt;Password=ppt;Encrypt=false";

        static readonly DataProvider MySql = new DataProvider(Connect, DataProvider.DBType.MySql);

        [ModuleInitializer]
        internal static void Init()
        {
            pptGlobal.userConnect = Connect;
        }

        public static string Unique(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        /// <summary>
        /// A fresh table of three items: apple 3, pear 5, plum 7 (ids 1 to 3).
        /// </summary>
        public static void Items()
        {
            MySql.ExecuteNonQuery("drop table if exists items");
            MySql.ExecuteNonQuery("create table items (id int auto_increment primary key, name varchar(50), qty int)");
            MySql.ExecuteNonQuery("insert into items (name, qty) values ('apple', 3), ('pear', 5), ('plum', 7)");
        }

        public static long Count(string where)
        {
            return Convert.ToInt64(MySql.ExecuteScalar("select count(*) from items where " + where));
        }

        public static object Scalar(string sql, string name, object value)
        {
            return MySql.ExecuteScalar(Command(MySql, sql, name, value));
        }

        /// <summary>
        /// A command of the provider's with one parameter.
        /// </summary>
        public static DataProvider.Command Command(DataProvider provider, string sql, string name, object value)
        {
            DataProvider.Command cmd = provider.CreateCommand(sql);
            cmd.AddParameter(name, value);
            return cmd;
        }
    }

    /// <summary>
    /// A row of the items table, for the row-to-object mapping.
    /// </summary>
    public class Item
    {
        public int id { get; set; }
        public string name { get; set; }
        public int qty { get; set; }
    }

    /// <summary>
    /// A DataProvider on a fresh items table.
    /// </summary>
    public abstract class ProviderTests
    {
        protected readonly DataProvider provider;

        protected ProviderTests(string connect, DataProvider.DBType type)
        {
            provider = new DataProvider(connect, type);
            Db.Items();
        }

        protected DataProvider.Command Command(string sql, string name, object value)
        {
            return Db.Command(provider, sql, name, value);
        }
    }
}
