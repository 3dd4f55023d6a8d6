using System;
using MySql.Data.MySqlClient;

namespace BinaryLib
{
    /// <summary>
    /// The MySQL login that a clsMySqlAccess connects with. Without arguments it takes
    /// pptGlobal.userConnect; with a user and password it takes server and database from
    /// pptGlobal.userConnect and signs on as that user.
    /// </summary>
    public class clsMySqlLogin : IDisposable
    {
        private string _connectString;

        public string ConnectString
        {
            get { return _connectString; }
            set { _connectString = value; }
        }

        public clsMySqlLogin() : this(pptGlobal.userConnect)
        {
        }

        public clsMySqlLogin(string connectString)
        {
            ConnectString = connectString;
        }

        public clsMySqlLogin(string usr, string pwd)
        {
            MySqlConnectionStringBuilder csb = new MySqlConnectionStringBuilder(pptGlobal.userConnect);
            csb.UserID = usr;
            csb.Password = pwd;
            ConnectString = csb.ConnectionString;
        }

        /// <summary>
        /// A login holds no open connection, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
