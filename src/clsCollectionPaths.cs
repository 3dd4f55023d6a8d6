using System;
using System.Collections;
using MySql.Data.MySqlClient;
using System.Diagnostics;

/* Paths pointing to disk locations for physical directories / collections, 
 * are eventually concatenated with path stated in disk file names, 
 * producing the full disk path as referenced  on a current PC
 * 
 * Multiple PC's may access the same collection, but would use different Collectionpath entries
 * due to differences in mapped drive assignments, hence the need for the DefId plus Path combo. *
 */

namespace BinaryLib
{
	/// <summary>
	/// One path per DefId per PC, joined later with file paths to form the full disk path.
	/// </summary>
	public class clsCollectionPaths : clsAccBase
	{
		private int    _ukey;
		private int    _defid;
		private string _path;

    /// <summary>
    /// Stored through AdjPath and read back through ExtPath, so the stored form may differ from
    /// what callers see.
    /// </summary>
    public string Path
    {
      get {return ExtPath(_path);}
      set {_path = AdjPath(value);}
    }
		public int DefId
		{
			get{return _defid;}
			set{_defid = value;}
		}

		public int ukey
		{
			get{return _ukey;}
			set{_ukey = value;}
		}
     
    public clsCollectionPaths()
    {
      Init();
    }
    
    public clsCollectionPaths(string connectionString) : base(connectionString)
    {
      Init();
    }
    public clsCollectionPaths(clsCollectionPaths cp) : base(cp.login.ConnectString)
    {
      Init();
      _ukey = cp.ukey;
      _defid = cp.DefId;
      _path = cp.Path;
    }
    //Used to download a Path from the class for stored procedure inserts.
    public string dbPath()
    {
      return _path;
    }
    /// <summary>
    /// Returns an empty string for a null path, otherwise the escaped external form for SQL
    /// literals.
    /// </summary>
    private string sqlPath()
    {
      return _path == null ? "" : MySqlHelper.EscapeString(Path);
    }
    public bool IsValid()
    {
      if(_defid == 0 || _path == "" || _path == null) return false;
      else return true;
    }
    public  void Init()
		{
			SqlCount = "select count(*) from ppt.collectionPaths;";
			SqlDelete = "delete from ppt.collectionPaths where DefId = '{0}';";
			SqlInsert = "insert into ppt.collectionPaths (`ukey`,`DefId`,`Path`) values (NULL,{0},'{1}');";
			// Only this path row, by its ukey, is updated; other PCs' rows for the DefId stay.
			SqlUpdate = "update ppt.collectionPaths set DefId = {0},Path = '{1}' where ukey = {2};";
			Sql = "select * from ppt.collectionPaths;";
			_ukey=0;
		}
    public void FillOne(clsCollectionPaths cp)
    {
      ukey   = cp.ukey;
      DefId  = cp.DefId;
      // cp.Path is already external, and the setter converts it back with AdjPath.
      Path   = ExtPath(cp.Path);
    }

    /// <summary>
    /// Once initializeed, Returns a list of collection paths
    /// </summary>
    /// <returns cref="ArrayList"></returns>
    public ArrayList Get()
		{
			Sql="select * from ppt.collectionpaths;";
			return QueryClassList(Sql,new clsCollectionPaths());
		}
    /// <summary>
    /// Throws when no row exists, so callers must handle a collection with no path.
    /// </summary>
    public void Get(int did)
    {
      Sql=String.Format("select * from ppt.collectionpaths where DefId = {0};", did.ToString());
      clsCollectionPaths tmp =(clsCollectionPaths)QueryClass(Sql,new clsCollectionPaths());
      if (tmp != null)
      { 
        FillOne(tmp);
      }
      else
      {
        string msg = String.Format("Collection path table is missing key {0}. Manually fix the table", did.ToString());
        throw new System.Exception(msg);
      }
    }

    public int AddProc()
    {
      string sql = "spAddCollPath";
      MySqlConnection conn  = new MySqlConnection(pptGlobal.userConnect);
      MySqlCommand cmd = new MySqlCommand(sql,conn);
      int retValue = 0;
      try 
      {
        cmd.CommandType = System.Data.CommandType.StoredProcedure; 
        MySqlParameter prm1 = new MySqlParameter("?defid", MySqlDbType.Int32);
        prm1.Direction = System.Data.ParameterDirection.Input;
        prm1.Value = DefId;
        cmd.Parameters.Add (prm1);
        MySqlParameter prm2 = new MySqlParameter("?pth", MySqlDbType.VarChar);
        prm2.Direction = System.Data.ParameterDirection.Input;
        // Passes the raw stored path, since parameters need no escaping.
        prm2.Value = dbPath();
        cmd.Parameters.Add (prm2);
        
        retValue = (int)Insert(cmd);
      }
      catch (MySqlException ex)
      {
        Debug.WriteLine(ex.Message);
        throw;
      }
      finally
      {
        cmd.Connection.Close();
      }
      return retValue;
    }

    public int Add()
    {
      string insertPth = sqlPath();
      string sql = string.Format(SqlInsert,
                            DefId.ToString(),
                            insertPth);
      if (IsValid())
      {
        try{
            Insert(sql);
            ukey = (int)GetLastInsert();
          }
          catch(MySqlException ex)
          {
            Debug.WriteLine(ex.Message);
            throw;
          }
      }
      return ukey;
    }

    /// <summary>
    /// Add() already sets ukey; reading the last insert id again here gives the same value only if
    /// nothing was inserted between.
    /// </summary>
    public int Add(int id, string pth)
    {
      DefId = id;
      Path = pth;
      if (IsValid())
      { 
        Add();
        ukey = (int)GetLastInsert();
        return ukey;
      }
      else return 0;
    }
    public long Update()
    {
      string sSql = string.Format(SqlUpdate,
                                  DefId.ToString(),
                                  sqlPath(),
                                  ukey.ToString());
      return UpdateRow(sSql);
    }

  }
}
