/*
 * Runs MySQL queries, commands and transactions using a connect string held in a login object.
 * Each call builds its own DataProvider or MySqlConnection from login.ConnectString, so no
 * connection stays open between calls and the login is the only shared state. Name/value parameter
 * pairs are passed as one flat string array. Dispose, or the finalizer when Dispose was never
 * called, disposes the login, and Reset swaps it for a new one.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using System.Data;
using System.Diagnostics;

namespace BinaryLib
{
    public class clsMySqlAccess : IDisposable
    {
        private clsMySqlLogin _login = null;

        DataProvider.DBType DbType = DataProvider.DBType.MySql;
        /// <summary>
        /// Set before the login is disposed, so a second Dispose call does nothing.
        /// </summary>
        private bool disposed = false;  //true if disposed


        //Properties
        public clsMySqlLogin login
        {
            get { return _login; }
            set { _login = value; }
        }

        //Constructors and Destructors

        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                _login.Dispose();
                // No finalizer run is needed once the login has been disposed here.
                GC.SuppressFinalize(this);
            }
        }

        ~clsMySqlAccess()
        {
            // Runs Dispose only when no earlier call has done so.
            if (!disposed) Dispose();
        }


        public clsMySqlAccess()
        {
            login = new clsMySqlLogin();
        }

        public clsMySqlAccess(clsMySqlLogin signon)
        {
            login = signon;
        }

        public clsMySqlAccess(string connectString)
        {
            login = new clsMySqlLogin(connectString);
        }

        public clsMySqlAccess(string usr, string pwd)
        {
            login = new clsMySqlLogin(usr, pwd);
        }


        /// <summary>
        /// The adapter opens the closed connection itself for Fill and closes it afterwards. Rows
        /// are added to the caller's dataset, and that same instance is returned.
        /// </summary>
        public DataSet QueryDS(DataSet dataset, string sql)
        {
            //build the connection and command
            MySqlConnection cn = new MySqlConnection(login.ConnectString);
            MySqlDataAdapter mySqlDataAdpt = new MySqlDataAdapter();
            mySqlDataAdpt.SelectCommand = new MySqlCommand(sql, cn);

            //fill the dataset
            mySqlDataAdpt.Fill(dataset);

            //and give it back to the application
            return dataset;
        }

        public DataSet QueryDS(string sql)
        {
            //lets try this the way the library was meant
            DataProvider d = new DataProvider(login.ConnectString, DbType);

            //return the dataset
            DataSet returnDS = d.FillDataSet(sql);
            return returnDS;
        }

        /// <summary>
        /// Only the first table is read. A table with no rows gives null rather than an empty list,
        /// and a dataset with no tables fails at Tables[0]. A NULL cell becomes "" through
        /// DBNull.ToString.
        /// </summary>
        public List<string> QueryDsForList(DataSet ds, string columnName)
        {
            //empty list
            List<string> returnVal = new List<string>();

            //validate dataset contents
            if (ds.Tables[0].Rows.Count > 0)
            {
                foreach(DataRow dr in ds.Tables[0].Rows)
                {
                    returnVal.Add(dr[columnName].ToString());
                }
                return returnVal;
            }

            return null;
        }

        public void Reset(string connectString)
        {
            // The old login is disposed before it is replaced.
            if (_login != null) _login.Dispose();

            login = new clsMySqlLogin(connectString);
        }

        public object Scalar(string sql)
        {
            DataProvider d = new DataProvider(login.ConnectString, DbType);
            return d.ExecuteScalar(sql);
        }

        public object Scalar(string sql, params string[] items)
        {
            DataProvider d = new DataProvider(login.ConnectString, DbType);
            DataProvider.Command cmd = d.CreateCommand(sql);

            if (items != null && items.Length % 2 == 0)
            {
                // The bound of Length - 1 stops at the last pair; with four items, loop takes the
                // values 0 and 2.
                for (int loop = 0; loop < items.Length - 1; loop += 2)
                {
                    cmd.AddParameter(items[loop], items[loop + 1]);
                }
            }

            return d.ExecuteScalar(cmd);
        }

        /// <summary>
        /// The command must already have a connection. A MySqlException is written to debug output
        /// and not rethrown, giving 0 rows, and the connection is closed in every case.
        /// </summary>
        public uint NativeProc(MySqlCommand cmd)
        {
            uint rowsAffected = 0;

            try
            {
                cmd.Connection.Open();
                rowsAffected = (uint)cmd.ExecuteNonQuery();

            }
            catch (MySqlException e)
            {
                Debug.WriteLine(e.Message);
            }
            finally
            {
                cmd.Connection.Close();
            }

            return rowsAffected;
        }

        /// <summary>
        /// Unlike NativeProc, the error is logged and then rethrown, and the command gets a
        /// 30-second timeout. The connection closes in finally either way.
        /// </summary>
        public int NativeExec(string sql)
        {
            int rowsAffected = 0;

            MySqlConnection conn = new MySqlConnection(login.ConnectString);

            try
            {
                MySqlCommand cmd = new MySqlCommand(sql);
                cmd.Connection = conn;
                cmd.CommandTimeout = 30;
                cmd.CommandType = CommandType.Text;

                conn.Open();
                rowsAffected = cmd.ExecuteNonQuery();
            }
            catch (MySqlException e)
            {
                Debug.WriteLine(e.Message);
                throw;
            }
            finally
            {
                conn.Close();
            }
            return rowsAffected;
        }

        public long NonQuery(string sql)
        {
            DataProvider d = new DataProvider(login.ConnectString, DbType);
            DataProvider.Command cmd = d.CreateCommand(sql);
            return d.ExecuteNonQuery(cmd);
        }

        //old signature
        public long NonQuery(string sql, string replace, string parm)
        {
            // Adds a single parameter named replace with the value parm.
            DataProvider d = new DataProvider(login.ConnectString, DbType);
            DataProvider.Command cmd = d.CreateCommand(sql);
            cmd.AddParameter(replace, parm);
            return d.ExecuteNonQuery(cmd);
        }

        public long NonQuery(string sql, params string[] items)
        {
            DataProvider d = new DataProvider(login.ConnectString, DbType);
            DataProvider.Command cmd = d.CreateCommand(sql);

            if (items != null && items.Length % 2 == 0)
            {
                for (int loop = 0; loop < items.Length - 1; loop += 2)
                {
                    cmd.AddParameter(items[loop], items[loop + 1]);
                }
            }
            
            return d.ExecuteNonQuery(cmd);
        }

        /// <summary>
        /// Only the type of obj is used and its values are ignored; a null obj fails at GetType.
        /// </summary>
        public System.Collections.ArrayList QueryClassList(string sql, object obj)
        {
            System.Collections.ArrayList returnval;

            DataProvider d = new DataProvider(login.ConnectString, DbType);

            returnval = (System.Collections.ArrayList)d.ReflectCollection(sql, obj.GetType());

            return returnval;
        }

        public object QueryClass(string sql, object obj)
        {
            object returnval;

            DataProvider d = new DataProvider(login.ConnectString, DbType);

            returnval = d.ReflectObject(sql, obj.GetType());

            return returnval;
        }

        /// <summary>
        /// Commands are made from the strings and all run in one transaction on a new connection,
        /// which is disposed afterwards.
        /// </summary>
        public string runTransactions(string[] sqla)
        {
            
            using (MySqlConnection conn = GetConnection())
            {
                // The commands are created from this connection, but only their text is used in
                // the overload below.
                MySqlCommand[] cmda = GetCommandArray(conn, sqla);

                return runTransactions(conn, cmda);
            }
        }

        /// <summary>
        /// conn must be closed on entry, since Open is called on it. Each command is rebuilt from
        /// its CommandText alone, so parameters or timeouts set on the given commands are not
        /// carried into the transaction. A MySqlException rolls back all earlier commands and
        /// returns its message, while success returns "OK", so callers compare the string.
        /// </summary>
        public string runTransactions(MySqlConnection conn, MySqlCommand[] cmds)
        {
            conn.Open();
            MySqlTransaction trn = conn.BeginTransaction();
 
            try
            {
 
                foreach (MySqlCommand cmd in cmds )
                {
                    // Binding to trn is what puts each command inside the transaction; the given
                    // cmd itself is never executed.
                    MySqlCommand cmdi = new MySqlCommand(cmd.CommandText, conn, trn);
                    cmdi.ExecuteNonQuery();
                }
                trn.Commit();
 
            }
            catch (MySqlException r)
            {
 
                trn.Rollback();
                return (r.Message);
 
            }
 
            return "OK";

        }

        /// <summary>
        /// The commands run through DataProvider.ExecuteTransaction, and any exception from it
        /// passes on to the caller.
        /// </summary>
        public void runTransactions(DataProvider.Command[] cmds)
        {
            DataProvider d = new DataProvider(login.ConnectString, DbType);

            try
            {
                d.ExecuteTransaction(cmds);
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }

        /// <summary>
        /// Creates one command per string, in the same order, each from connection; an empty array
        /// gives an empty array.
        /// </summary>
        public MySqlCommand[] GetCommandArray(MySqlConnection connection, string[] sql)
        {
            // create the array of commands to send to database
            string cmdstring;
            MySqlCommand[] cmda = new MySqlCommand[sql.Length];

            for (int i = 0; i < sql.Length; i++)
            {
                MySqlCommand newCmd = connection.CreateCommand();

                cmdstring = sql[i];

                // put all command strings into array
                newCmd.CommandText = cmdstring;
                cmda[i] = newCmd;
            }
            return cmda;
        }

        public void AddParm(string name, string val, ref MySqlCommand cmd)
        {
            cmd.Parameters.AddWithValue(name, val);
        }


        /// <summary>
        /// Each call returns a new, unopened connection, which the caller opens and disposes.
        /// </summary>
        public MySqlConnection GetConnection()
        {
            return new MySqlConnection(login.ConnectString);
        }
    }
}
