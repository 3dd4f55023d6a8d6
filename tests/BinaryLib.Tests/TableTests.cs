/*
 * Tests the table classes clsUsers, clsMyCollection and clsCollectionPaths against MariaDB at
 * Db.Connect. Each test makes its own names with Db.Unique or its own random DefIds, so they don't
 * clash with rows already in the tables, and checks raw rows through Db.Scalar. The usual round
 * trip is Add, which returns the new key or 0 when it inserts nothing, then Get by key or by name
 * into a fresh object, compared field by field. Collection paths are stored with forward slashes
 * and read back with this machine's directory separator.
 */
using System;
using System.IO;
using System.Linq;
using BinaryLib;
using Xunit;

namespace BinaryLib.Tests
{
    public class UsersTests
    {
        [Fact]
        public void AddThenGetGivesTheUserBack()
        {
            string name = Db.Unique("user");
            clsUsers user = new clsUsers(Db.Connect) { User = name, Admin = 'N', DbUser = "db" + name };
            // Add returns the new uid, which is positive on success.
            int uid = user.Add();
            Assert.True(uid > 0);

            clsUsers byId = new clsUsers(Db.Connect);
            byId.Get(uid);
            Assert.Equal((name, 'N', "db" + name), (byId.User, byId.Admin, byId.DbUser));

            clsUsers byName = new clsUsers(Db.Connect);
            byName.Get(name);
            Assert.Equal(uid, byName.Uid);

            // Get with no arguments returns a collection of clsUsers, and the new user is picked
            // out of it by uid.
            clsUsers listed = new clsUsers(Db.Connect).Get().Cast<clsUsers>().Single(u => u.Uid == uid);
            Assert.Equal((name, 'N'), (listed.User, listed.Admin));

            // An unset admin flag gives no admin rights.
            int plain = new clsUsers(0, Db.Unique("user"), '\0', "db").Add();
            byId.Get(plain);
            Assert.Equal('N', byId.Admin);
        }

        [Fact]
        public void AddWithoutDbUserAddsNothing()
        {
            string name = Db.Unique("user");
            // Without DbUser, Add returns 0, and the count below shows that no row exists under
            // the name.
            Assert.Equal(0, new clsUsers(Db.Connect) { User = name }.Add());
            Assert.Equal(0L, Convert.ToInt64(Db.Scalar("select count(*) from users where User = ?n", "?n", name)));
        }
    }

    public class MyCollectionTests
    {
        static clsMyCollection NewCollection(string name)
        {
            // All fields are set and TypeId is nonzero, so the collection passes IsValid; the path
            // ends with the name, so each test's path is distinct.
            return new clsMyCollection(Db.Connect) { Uid = 7, TypeId = 2, CollectionName = name, DiskDrive = "D:", PathToTopDir = "/music/" + name };
        }

        /// <summary>
        /// Add and AddProc are expected to write exactly one collectionpaths row for each
        /// collection.
        /// </summary>
        static long PathRows(uint defId)
        {
            return Convert.ToInt64(Db.Scalar("select count(*) from collectionpaths where DefId = ?d", "?d", defId));
        }

        [Fact]
        public void AddThenGetByIdAndByNameGiveTheCollectionAndItsPath()
        {
            string name = Db.Unique("coll");
            uint defId;
            // Reads and writes go through the given connection string, not the global one.
            pptGlobal.userConnect = "server=127.0.0.1;port=1";
            // Port 1 on the local host makes the global connection unusable, so the test fails if
            // any call here uses it.
            try
            {
                defId = NewCollection(name).Add();
                Assert.True(defId > 0);

                clsMyCollection byId = new clsMyCollection(Db.Connect);
                byId.Get(defId);
                Assert.Equal((name, 7, 2u, "D:", "/music/" + name), (byId.CollectionName, byId.Uid, byId.TypeId, byId.DiskDrive, byId.PathToTopDir));

                clsMyCollection byName = new clsMyCollection(Db.Connect);
                byName.Get(name);
                Assert.Equal((defId, "/music/" + name), (byName.DefId, byName.PathToTopDir));
            }
            finally
            {
                // Restored even when an assertion fails, so later tests see the MariaDB connection
                // again.
                pptGlobal.userConnect = Db.Connect;
            }
            // Add also wrote one collectionpaths row for the new collection.
            Assert.Equal(1, PathRows(defId));
        }

        [Fact]
        public void AddWithNameDriveAndPathAddsOnePathRow()
        {
            string name = Db.Unique("coll");
            clsMyCollection coll = new clsMyCollection(Db.Connect) { Uid = 7, TypeId = 2 };
            // This overload takes the name, drive and path as arguments; Uid and TypeId still come
            // from the properties.
            uint defId = coll.Add(name, "E:", "/top/" + name);
            Assert.True(defId > 0);
            Assert.Equal(1, PathRows(defId));

            // A drive too long for its column fails the insert, so no id is handed back.
            Assert.Equal(0u, coll.Add(name, new string('E', 300), "/top/" + name));
        }

        [Fact]
        public void AddProcAddsTheCollectionAndItsPath()
        {
            string name = Db.Unique("coll");
            // The Get below checks that the collection and its path both came through AddProc.
            uint defId = NewCollection(name).AddProc();
            Assert.True(defId > 0);

            clsMyCollection read = new clsMyCollection(Db.Connect);
            read.Get(defId);
            Assert.Equal((name, "/music/" + name), (read.CollectionName, read.PathToTopDir));
        }

        [Fact]
        public void UpdateChangesTheCollectionAndItsPath()
        {
            clsMyCollection coll = NewCollection(Db.Unique("coll"));
            uint defId = coll.Add();
            string renamed = Db.Unique("renamed");
            coll.PathToTopDir = "/moved/" + renamed;
            // SqlUpdate is a format string filled in order with uid, type, new name, drive and
            // defId, and the new path comes from the PathToTopDir property.
            coll.Update(string.Format(coll.SqlUpdate, coll.Uid, coll.TypeId, renamed, coll.DiskDrive, defId));

            clsMyCollection read = new clsMyCollection(Db.Connect);
            read.Get(defId);
            Assert.Equal((renamed, "/moved/" + renamed), (read.CollectionName, read.PathToTopDir));
        }

        [Fact]
        public void IsValidRejectsACollectionWithoutAType()
        {
            clsMyCollection coll = NewCollection(Db.Unique("coll"));
            // TypeId 0 alone makes the collection fail IsValid, and Add then returns 0.
            Assert.True(coll.IsValid());
            coll.TypeId = 0;
            Assert.False(coll.IsValid());
            Assert.Equal(0u, coll.Add());
        }
    }

    public class CollectionPathsTests
    {
        static int NewDefId()
        {
            // Random.Next excludes its upper bound, so the DefId falls between 1000000 and
            // int.MaxValue - 1.
            return new Random().Next(1000000, int.MaxValue);
        }

        [Fact]
        public void AddGetAndUpdateAPath()
        {
            int defId = NewDefId();
            int ukey = new clsCollectionPaths(Db.Connect).Add(defId, "/first");
            Assert.True(ukey > 0);

            clsCollectionPaths path = new clsCollectionPaths(Db.Connect);
            path.Get(defId);
            // Path is read back with this machine's separator, so the expected value is converted
            // the same way.
            Assert.Equal((ukey, "/first".Replace('/', Path.DirectorySeparatorChar)), (path.ukey, path.Path));

            // Another PC's path to the same collection stays as it is.
            int other = new clsCollectionPaths(Db.Connect).Add(defId, "/other");
            // Update writes through this object's ukey and returns one affected row.
            path.Path = "/second";
            Assert.Equal(1, path.Update());
            path.Get(defId);
            Assert.Equal("/second".Replace('/', Path.DirectorySeparatorChar), path.Path);
            // Db.Scalar reads the value as it is stored, with forward slashes.
            Assert.Equal("/other", Db.Scalar("select Path from collectionpaths where ukey = ?k", "?k", other));
        }

        [Fact]
        public void AddProcAddsAPath()
        {
            clsCollectionPaths path = new clsCollectionPaths(Db.Connect) { DefId = NewDefId(), Path = "/proc" };
            // AddProc takes DefId and Path from the properties and returns the new ukey.
            int ukey = path.AddProc();
            Assert.True(ukey > 0);

            clsCollectionPaths read = new clsCollectionPaths(Db.Connect);
            read.Get(path.DefId);
            Assert.Equal(ukey, read.ukey);
        }

        [Fact]
        public void GetOfADefIdWithoutAPathThrows()
        {
            // A DefId with no path row makes Get throw a plain Exception that mentions the missing
            // key.
            Exception e = Assert.Throws<Exception>(() => new clsCollectionPaths(Db.Connect).Get(NewDefId()));
            Assert.Contains("missing key", e.Message);
        }

        [Fact]
        public void BackslashesAreStoredAsSlashesAndReadInThisMachinesForm()
        {
            int defId = NewDefId();
            // The raw read shows that Add stored every backslash as a forward slash.
            int ukey = new clsCollectionPaths(Db.Connect).Add(defId, @"C:\music\rock");
            Assert.Equal("C:/music/rock", Db.Scalar("select Path from collectionpaths where ukey = ?k", "?k", ukey));

            clsCollectionPaths read = new clsCollectionPaths(Db.Connect);
            read.Get(defId);
            Assert.Equal("C:/music/rock".Replace('/', Path.DirectorySeparatorChar), read.Path);
        }
    }
}
