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
            ?? "server=127.0.0.1;port=3307;user id=ppt;password=ppt;database=ppt";

        [ModuleInitializer]
        internal static void Init()
        {
            pptGlobal.userConnect = Connect;
        }

        public static string Unique(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        public static object Scalar(string sql, string name, object value)
        {
            DataProvider provider = new DataProvider(Connect, DataProvider.DBType.MySql);
            DataProvider.Command cmd = provider.CreateCommand(sql);
            cmd.AddParameter(name, value);
            return provider.ExecuteScalar(cmd);
        }
    }
}
