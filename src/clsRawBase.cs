/*
 * Keeps MySQL state across calls: a connection string built from host, user, password and database
 * parts, plus a cursor made of a DataSet, an adapter and a command builder. openCursor loads a
 * query result into ds and closes its connection. fetch, getFirst and getNext then walk
 * ds.Tables[0] through the shared current index, and updateRow and insertRow write changes back
 * through the same adapter. selectItem, selectMulti and execNonQuery each open and close their own
 * connection from constr, while the l-prefixed methods reuse lconn, which ldoConnect must open and
 * ldisconnect closes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MySql.Data.MySqlClient;

namespace BinaryLib
{
    public class clsRawBase
    {
        public string constr;
        protected string host;
        protected string user;
        protected string pwd;
        protected string dbname;
        protected string tblname;
        protected string csrsql;
        /// <summary>
        /// Index of the row last handed out; -1 before the first fetch, so fetch's pre-increment
        /// lands on row 0.
        /// </summary>
        int current = 0;
        int startRow;
        int endRow;
        /// <summary>
        /// Row window size: fetchRow sets endRow to startRow plus this, then lowers it to the rows
        /// actually loaded.
        /// </summary>
        int maxRow = 32767;

        protected MySqlConnection conn;
        protected MySqlConnection csrConn = null;
        protected MySqlConnection lconn = null;
        protected DataTable data;
        protected DataSet ds;
        protected MySqlDataAdapter da;
        protected MySqlCommandBuilder cb;
        public clsRawBase()
        {
        }
        public DataSet getDs() { return ds; }
        public DataTable getTable() { return ds.Tables[0]; }
        /// <summary>
        /// Needs da and ds from openCursor. Example: with current at 5 and 10 rows loaded, endRow
        /// becomes 32772 and then 15; with no rows it equals startRow.
        /// </summary>
        protected void fetchRow()
        {
            startRow = current;
            endRow = startRow + maxRow;
            da.Fill(ds);
            if (Count < maxRow)
                endRow = startRow + Count;
            if (!(Count > 0))
                endRow = startRow;
        }
        /// <summary>
        /// Any failure surfaces as an exception, never as false, after the cursor connection is
        /// closed.
        /// </summary>
        public bool openCursor(String sql, String tbl)
        {
            try
            {
                current = -1;
                startRow = 0;
                endRow = maxRow;
                tblname = tbl;
                csrsql = sql;
                csrConn = new MySqlConnection(constr);
                csrConn.Open();
                ds = new DataSet();
                da = new MySqlDataAdapter(sql, csrConn);
                // Loading the schema first gives the table its key columns, which the command
                // builder needs to generate the update and insert commands used by updateRow and
                // insertRow.
                da.FillSchema(ds, SchemaType.Mapped, tblname);
                cb = new MySqlCommandBuilder(da);
                // The adapter reopens its closed connection by itself on later Update calls, so
                // closing csrConn after this fill does not stop write-back.
                da.Fill(ds, tblname);
                // If Fill throws, the catch below closes csrConn.
                csrConn.Close();
            }
            catch (Exception s)
            {
                if (csrConn != null) csrConn.Close();
                throw s;
            }
            return true;
        }
        /// <summary>
        /// Afterwards ds is null, so Count, fetch and the other cursor methods need a new
        /// openCursor first.
        /// </summary>
        public void closeCursor()
        {
            this.ds = null;
            this.da = null;
            current = -1;
            csrConn = null;
        }
        /// <summary>
        /// Advances before reading, so repeated calls return rows 0, 1, 2 and so on, then null once
        /// current reaches Count.
        /// </summary>
        public DataRow fetch()
        {
            current++;
            if (!(Count > 0))
                return null;
            if (current < Count)
            {
                return ds.Tables[0].Rows[current];
            }
            return null;
        }
        /// <summary>
        /// Resets current to 0, so a following getNext returns row 1; null on an empty result.
        /// </summary>
        public DataRow getFirst()
        {
            current = 0;
            if (current < Count)
                return ds.Tables[0].Rows[current];
            return null;
        }
        public DataRow getNext()
        {
            current++;
            if (current < Count)
                return ds.Tables[0].Rows[current];
            return null;
        }
        /// <summary>
        /// Returns null instead of an empty list when there are no rows; NULL cells become empty
        /// strings through DBNull's ToString, and an unknown colName throws.
        /// </summary>
        public List<string> getList(string colName)
        {
            if (Count > 0)
            {
                List<string> sl = new List<string>();
                foreach (DataRow ro in ds.Tables[0].Rows)
                {
                    sl.Add(ro[colName].ToString());
                }
                return sl;
            }
            return null;
        }
        /// <summary>
        /// Overwrites the row at current, so a fetch must have positioned the cursor, and ro must
        /// contain every column of the cursor table.
        /// </summary>
        public void updateRow(DataRow ro)
        {
            foreach (DataColumn col in ds.Tables[0].Columns)
            {
                ds.Tables[0].Rows[current][col.ColumnName] = ro[col.ColumnName];
            }
            // The cursor's adapter writes the row through its command builder and accepts it.
            da.Update(ds.Tables[0]);
        }
        public DataRow getNewRow()
        {
            return ds.Tables[0].NewRow();
        }
        /// <summary>
        /// ro should come from getNewRow, since Rows.Add rejects a row that belongs to another
        /// table; Update then sends the insert through the command builder.
        /// </summary>
        public void insertRow(DataRow ro)
        {
            ds.Tables[0].Rows.Add(ro);
            da.Update(ds.Tables[0]);
        }

        /// <summary>
        /// Uses its own short-lived connection from constr, independent of the cursor and of conn
        /// and lconn.
        /// </summary>
        public DataRow selectItem(String sql)
        {
            DataTable dt;
            MySqlDataAdapter myda;
            MySqlCommandBuilder scb;
            MySqlConnection slconn = null;

            try
            {
                slconn = new MySqlConnection(constr);
                slconn.Open();
                dt = new DataTable();
                myda = new MySqlDataAdapter(sql, slconn);
                scb = new MySqlCommandBuilder(myda);
                myda.Fill(dt);
                slconn.Close();
                slconn.Dispose();
                slconn = null;
            }
            catch
            {
                if (slconn != null) slconn.Dispose();
                throw;
            }
            if (slconn != null)
                slconn.Close();
            // Only the first row is returned, or null when the query matched nothing; the row
            // stays readable because the DataTable holds copied values.
            if (dt.Rows.Count == 0)
                return null;
            return dt.Rows[0];

        }
        /// <summary>
        /// Requires lconn opened by ldoConnect; the adapter leaves an already open connection open,
        /// so one connection serves many calls.
        /// </summary>
        public DataRow lselectItem(String sql)
        {
            DataTable dt;
            try
            {
                dt = new DataTable();
                MySqlDataAdapter myda = new MySqlDataAdapter(sql, lconn);
                MySqlCommandBuilder scb = new MySqlCommandBuilder(myda);
                myda.Fill(dt);
            }
            catch
            {
                throw;
            }
            if (dt.Rows.Count == 0)
                return null;
            return dt.Rows[0];

        }

        /// <summary>
        /// Zero rows give null rather than an empty table, so callers must check for null before
        /// using Rows.
        /// </summary>
        public DataTable selectMulti(String sql)
        {
            DataTable dt;
            MySqlDataAdapter myda;
            MySqlCommandBuilder scb;
            MySqlConnection slconn = null;
            try
            {
                slconn = new MySqlConnection(constr);
                slconn.Open();
                dt = new DataTable();
                myda = new MySqlDataAdapter(sql, slconn);
                scb = new MySqlCommandBuilder(myda);
                myda.Fill(dt);

                slconn.Close();
                slconn.Dispose();
                slconn = null;

            }
            catch
            {
                if (slconn != null) slconn.Dispose();
                throw;
            }
            if (slconn != null)
                slconn.Close();
            slconn = null;
            if (dt.Rows.Count == 0)
                return null;
            return dt;

        }

        /// <summary>
        /// Returns the number of rows the statement affected, on a connection opened only for this
        /// call.
        /// </summary>
        public int execNonQuery(String sql)
        {
            MySqlConnection sconn = null;
            int ret = 0;
            try
            {
                sconn = new MySqlConnection(constr);
                sconn.Open();
                MySqlCommand cmd = new MySqlCommand(sql, sconn);
                ret = cmd.ExecuteNonQuery();
                sconn.Close();
                sconn.Dispose();
                sconn = null;
            }
            catch
            {
                if (sconn != null) sconn.Dispose();
                throw;
            }
            if (sconn != null)
            {
                sconn.Close();
                sconn.Dispose();
            }
            sconn = null;
            return ret;
        }
        /// <summary>
        /// Runs on lconn, so consecutive calls share one session until ldisconnect.
        /// </summary>
        public int lexecNonQuery(String sql)
        {
            int ret = 0;
            try
            {
                MySqlCommand cmd = new MySqlCommand(sql, lconn);
                ret = cmd.ExecuteNonQuery();
            }
            catch
            {
                throw;
            }
            return ret;
        }
        public void setConStr(string c)
        {
            constr = c;
        }
        /// <summary>
        /// Builds "server=HOST;user id=USER;password=PWD;database=DB; pooling=true" and keeps the
        /// parts so genConStr and genNoDb can rebuild it later.
        /// </summary>
        public void mkConStr(String host, String user, String pwd, String db)
        {
            constr = "server=" + host;
            constr = constr + ";user id=" + user;
            constr = constr + ";password=" + pwd;
            constr = constr + ";database=" + db;
            constr += "; pooling=true";

            this.host = host;
            this.user = user;
            this.pwd = pwd;
            this.dbname = db;


        }
        public void genConStr()
        {
            constr = "server=" + host;
            constr = constr + ";user id=" + user;
            constr = constr + ";password=" + pwd;
            constr = constr + ";database=" + dbname;
            constr += "; pooling=true";
        }
        /// <summary>
        /// Same string without the database key, so connections open with no default database
        /// selected.
        /// </summary>
        public void genNoDb()
        {
            constr = "server=" + host;
            constr = constr + ";user id=" + user;
            constr = constr + ";password=" + pwd;
            constr += "; pooling=true";
        }

        /// <summary>
        /// On success the new name stays in dbname and constr; on any failure both are restored and
        /// false is returned. doConnect reports a failed open as false, which also reaches the
        /// restore path.
        /// </summary>
        public bool changeDatabase(String db)
        {
            String olddbname = dbname;
            dbname = db;
            genConStr();
            try
            {
                if (doConnect())
                {
                    conn.ChangeDatabase(db);
                    disconnect();
                    return true;
                }
            }
            catch (Exception)
            {
                dbname = olddbname;
                genConStr();
                return false;
            }
            dbname = olddbname;
            genConStr();
            return false;
        }


        /// <summary>
        /// Only MySqlException turns into false; any other exception type propagates to the caller.
        /// </summary>
        public bool doConnect()
        {
            try
            {
                conn = new MySqlConnection(constr);
                conn.Open();
                return true;
            }
            catch (MySqlException)
            {
                return false;
            }

        }
        public void disconnect()
        {
            if (conn != null) { conn.Close(); conn.Dispose(); }
            conn = null;
        }

        public bool ldoConnect()
        {
            try
            {
                lconn = new MySqlConnection(constr);
                lconn.Open();
                return true;
            }
            catch (MySqlException)
            {
                return false;
            }

        }

        public void ldisconnect()
        {
            if (lconn != null) { lconn.Close(); lconn.Dispose(); }
            lconn = null;
        }
        public bool testConnect()
        {
            try
            {
                conn = new MySqlConnection(constr);
                conn.Open();
                conn.Close();
                conn.Dispose();
                return true;
            }
            catch (MySqlException)
            {
                return false;
            }


        }
        public string ConStr
        {
            get { return constr; }
            set { constr = value; }
        }
        /// <summary>
        /// Reads ds.Tables[0], so it needs an open cursor and throws while ds is null.
        /// </summary>
        public int Count
        {
            get { return ds.Tables[0].Rows.Count; }
        }

    }
}
