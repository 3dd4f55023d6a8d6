using System;
using System.Collections;
using MySql.Data.MySqlClient;

namespace BinaryLib
{
	// models the DB table.
	public class clsUsers: clsAccBase
	{
		private int    _uid;
		private string _user;
		private char   _admin;
		private string _dbuser;

    public string DbUser
		{
			get{return _dbuser;}
			set{_dbuser = value;}
		}
		/// <summary>
		/// A char value of 0 is stored as 'N', so an unset admin flag gives no admin rights.
		/// </summary>
		public char Admin
		{
			get{return _admin;}
			set{
        _admin = value;
        if (_admin == 0) _admin = 'N';
      } 
		}
		public string User
		{
			get{return _user;}
			set{_user = value;}
		}
		public int Uid
		{
			get{return _uid;}
			set{_uid = value;}
		}

    public clsUsers(int id,string usr,char root, string dbname)
		{
			Init();
			Uid = id;
			User = usr;
			Admin = root;
			DbUser = dbname;
		}
		
		public clsUsers(string connectionString) : base(connectionString) 
		{
			Init();
		}
    public clsUsers()
    {
      Init();
    }
    /// <summary>
    /// Sets up basic sql
    /// </summary>
    public  void Init()
		{
			SqlCount = "select count(*) from users;";
			// These templates use ?name placeholders that the base Insert fills from name/value
			// pairs.
			SqlDelete = "delete from users where Uid = '?id';";
			SqlInsert = "insert into users (Uid,User,Admin,DbUser) values (NULL,'?uname','?admin','?dname');";
			SqlUpdate = "update users set User = '?uname', Admin = '?admin', DbUser = '?dname' where Uid = '?id';";
			Sql = "select * from users;";
		  Uid=0;
		}
    /// <summary>
    /// Once initializeed, Returns a list of users
    /// </summary>
    /// <returns></returns>
    public ArrayList Get()
		{
			Sql="select * from users;";
			return QueryClassList(Sql,new clsUsers());
		}
    public void Get(int uid)
    {
      Sql=String.Format("select * from users where Uid = {0};", uid.ToString());
      clsUsers tmp =(clsUsers)QueryClass(Sql,new clsUsers());
      Uid = tmp.Uid;
      User = tmp.User;
      Admin = tmp.Admin;
      DbUser = tmp.DbUser;
    }
    public void Get(string unm)
    {
      Sql=String.Format("select * from users where User = '{0}';", MySqlHelper.EscapeString(unm ?? ""));
      clsUsers tmp =(clsUsers)QueryClass(Sql,new clsUsers());
      Uid = tmp.Uid;
      User = tmp.User;
      Admin = tmp.Admin;
      DbUser = tmp.DbUser;
    }

    /// <summary>
		/// Create a new user, which is also a new database
		/// </summary>
    /// <returns cref="int">returns uid created in users</returns>
    public int Add()
    {     
      // A user is only added with both a user name and a database user name; otherwise the current
      // Uid is returned unchanged.
      if (User != "" && User!=null && DbUser !="" && DbUser != null )
      {
        // Pairs of placeholder and value, in the order the base Insert expects.
        String[] items = new String[6];
        items[0] = "?uname";
        items[1] = User;
        items[2] = "?admin";
        items[3] = Admin.ToString();
        items[4] = "?dname";
        items[5] = DbUser;
        Insert (items);
        Uid = (int)GetLastInsert();
      }
      return Uid;
    }

  }
}
