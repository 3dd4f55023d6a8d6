using System;
using System.Data;
using MySql.Data.MySqlClient;

namespace BinaryLib
{
    /// <summary>
    /// Base of the table classes: their SQL templates, inserts that remember the new row's id,
    /// updates, and the stored form of collection paths.
    /// </summary>
    public class clsAccBase : clsMySqlAccess
    {
        private string _sqlCount;
        private string _sqlDelete;
        private string _sqlInsert;
        private string _sqlUpdate;
        private string _sql;
        private long _lastInsert = 0;

        public string SqlCount
        {
            get { return _sqlCount; }
            set { _sqlCount = value; }
        }
        public string SqlDelete
        {
            get { return _sqlDelete; }
            set { _sqlDelete = value; }
        }
        public string SqlInsert
        {
            get { return _sqlInsert; }
            set { _sqlInsert = value; }
        }
        public string SqlUpdate
        {
            get { return _sqlUpdate; }
            set { _sqlUpdate = value; }
        }
        public string Sql
        {
            get { return _sql; }
            set { _sql = value; }
        }

        public clsAccBase()
        {
        }

        public clsAccBase(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Runs the command on a new connection and keeps the id of the row it inserted.
        /// </summary>
        private void runInsert(MySqlCommand cmd)
        {
            using (MySqlConnection conn = GetConnection())
            {
                cmd.Connection = conn;
                conn.Open();
                cmd.ExecuteNonQuery();
                _lastInsert = cmd.LastInsertedId;
            }
        }

        public void Insert(string sql)
        {
            runInsert(new MySqlCommand(sql));
        }

        /// <summary>
        /// Runs SqlInsert with its placeholders bound from pairs of name and value. A quoted
        /// placeholder would stay literal text, so its quotes go before binding.
        /// </summary>
        public void Insert(string[] items)
        {
            MySqlCommand cmd = new MySqlCommand();
            string sql = SqlInsert;
            for (int loop = 0; loop < items.Length - 1; loop += 2)
            {
                sql = sql.Replace("'" + items[loop] + "'", items[loop]);
                cmd.Parameters.AddWithValue(items[loop], items[loop + 1]);
            }
            cmd.CommandText = sql;
            runInsert(cmd);
        }

        /// <summary>
        /// Runs a stored-procedure insert on the command's own connection, which the caller
        /// closes. A CALL leaves LastInsertedId at 0, so the id is asked of the same session.
        /// </summary>
        public uint Insert(MySqlCommand cmd)
        {
            if (cmd.Connection.State != ConnectionState.Open) cmd.Connection.Open();
            cmd.ExecuteNonQuery();
            MySqlCommand idCmd = new MySqlCommand("select last_insert_id();", cmd.Connection);
            _lastInsert = Convert.ToInt64(idCmd.ExecuteScalar());
            return (uint)_lastInsert;
        }

        /// <summary>
        /// The id of this object's own last insert.
        /// </summary>
        public long GetLastInsert()
        {
            return _lastInsert;
        }

        public long UpdateRow(string sql)
        {
            return NonQuery(sql);
        }

        /// <summary>
        /// The stored form of a path: '/' separators, whatever machine wrote it.
        /// </summary>
        protected string AdjPath(string pth)
        {
            return pth == null ? null : pth.Replace('\\', '/');
        }

        /// <summary>
        /// The external form of a stored path: this machine's directory separator.
        /// </summary>
        protected string ExtPath(string pth)
        {
            return pth == null ? null : pth.Replace('/', System.IO.Path.DirectorySeparatorChar);
        }
    }
}
