/*
 * Reads and writes a defined collection together with its disk path, which is kept in a separate
 * path row linked by DefId and held in the CollectionPaths object. The Get overloads load the
 * collection row first, then use its DefId to load the path row and copy that row's Path into
 * PathToTopDir. Add and AddProc insert the collection row, take the new DefId, and then insert the
 * path row under it; Update writes the collection row first and the path row after it.
 */
using System;
using System.Collections;
using MySql.Data.MySqlClient;
using System.Diagnostics;
using System.Data;

namespace BinaryLib
{
	/// <summary>
	/// Summary description for clsMyCollection. Models the table ppt.definedcollections
	/// </summary>
	public class clsMyCollection: clsAccBase
	{
		private uint _defId;
		private int _uid;
		private uint _typeId;
		private string _colName;
		private string _drive;
    
    private clsCollectionPaths _cPaths;
		/// <summary>
		/// Not a column in the collection insert or update; it reaches the database only through
		/// CollectionPaths.
		/// </summary>
		public string PathToTopDir;
    public clsCollectionPaths CollectionPaths 
    {
      get {return _cPaths;}
      set {_cPaths = value;}
    }

    public string DiskDrive 
    {
		  get {return _drive;}
      set {_drive = value;}
    }
    public string CollectionName
    {
      get {return _colName;}
      set {_colName = value;}
    }
    public uint TypeId
    {
      get {return _typeId;}
      set {_typeId = value;}
    }
    public int Uid 
		{
			get {return _uid;}
			set {_uid = value;}
		}
		public uint DefId 
		{
			get {return _defId;}
			set {_defId = value;}
		}

    public clsMyCollection()
		{
      Init();
      CollectionPaths = new clsCollectionPaths();
		}

    public clsMyCollection(string connectionString) : base(connectionString) 
		{
			Init();
      CollectionPaths = new clsCollectionPaths(connectionString);
		}
    public clsMyCollection(clsMyCollection mc) : base(mc.login.ConnectString)
    {
      Init();
      _defId = mc.DefId;
      _uid = mc.Uid;
      _typeId = mc.TypeId;
      _colName = mc.CollectionName;
      _drive = mc.DiskDrive;
      PathToTopDir = mc.PathToTopDir;
      // The copy gets a new, empty path object instead of the source's, so its path ukey stays 0
      // until Get is called on the copy.
      CollectionPaths = new clsCollectionPaths(mc.login.ConnectString);
    }
    public bool  IsValid()
    {
      // Unlike the checks in Add(), this check also requires PathToTopDir; DefId is not checked,
      // so a collection that has not been inserted yet can still be valid.
      if(_uid == 0 || _typeId == 0 || _colName == "" || _colName == null || _drive == "" || _drive == null || PathToTopDir == "" || PathToTopDir == null ) return false;
      else return true;
    }


    public  void Init()
		{
			SqlCount = "select count(*) from ppt.definedcollections;";
			SqlDelete = "delete from ppt.definedcollections where DefId = '{0}';";
			SqlInsert = "insert into ppt.definedcollections (`DefId`,`Uid`,`TypeId`,`CollectionName`,`DiskDrive`) values (NULL,{0},{1},'{2}','{3}');";
			SqlUpdate = "update ppt.definedcollections set Uid = {0},TypeId = {1},CollectionName = '{2}',DiskDrive = '{3}' where DefId = {4};";
			Sql = "select * from ppt.definedcollections;";
			TypeId=0;
		}
    public void FillOne(clsMyCollection tmp)
    {
      DefId = tmp.DefId;
      Uid = tmp.Uid;
      TypeId = tmp.TypeId;
      CollectionName = tmp.CollectionName;   
      DiskDrive = tmp.DiskDrive;
      PathToTopDir = tmp.PathToTopDir;
    }
    /// <summary>
    /// Once initializeed, Returns a list of definedcollections
    /// </summary>
    /// <returns></returns>
    public ArrayList Get()
		{
			Sql="select * from ppt.definedcollections;";
			return QueryClassList(Sql,new clsMyCollection());
		}
    public void Get(uint did)
    {
      Sql=String.Format("select * from ppt.definedcollections where DefId = {0};", did.ToString());
      clsMyCollection tmp = (clsMyCollection)QueryClass(Sql,new clsMyCollection());
      FillOne(tmp);
      // DefId must be set by FillOne before this step, because the path row is looked up by it,
      // and the path class throws when no row has that DefId.
      CollectionPaths.DefId = (int)DefId;
      CollectionPaths.Get(CollectionPaths.DefId);
      // Overwrites the value FillOne copied, so after a Get, PathToTopDir holds the path row's
      // Path.
      PathToTopDir = CollectionPaths.Path;
    }
    public void Get(string nm)
    {
      Sql=String.Format("select * from ppt.definedcollections where CollectionName = '{0}';", MySqlHelper.EscapeString(nm ?? ""));
      clsMyCollection tmp = (clsMyCollection)QueryClass(Sql,new clsMyCollection());
      FillOne(tmp);
      CollectionPaths.DefId = (int)DefId;
      CollectionPaths.Get(CollectionPaths.DefId);
      PathToTopDir = CollectionPaths.Path;
    }
    public uint AddProc()
    {
      string sql = "spAddDefinedCollections";
      // Opens its connection from pptGlobal.userConnect, not from this object's own connection
      // string.
      MySqlConnection conn  = new MySqlConnection(pptGlobal.userConnect);
      MySqlCommand cmd = new MySqlCommand(sql,conn);
      uint retValue = 0;
      try {
        cmd.CommandType = CommandType.StoredProcedure; 
        MySqlParameter prm1 = new MySqlParameter("?usr", MySqlDbType.UInt32);
        prm1.Direction = ParameterDirection.Input;
        prm1.Value = Uid;
        cmd.Parameters.Add (prm1);
        MySqlParameter prm2 = new MySqlParameter("?typ", MySqlDbType.Int32);
        prm2.Direction = ParameterDirection.Input;
        prm2.Value = TypeId;
        cmd.Parameters.Add (prm2);
        MySqlParameter prm3 = new MySqlParameter("?cnm", MySqlDbType.VarChar);
        prm3.Direction = ParameterDirection.Input;
        prm3.Value = CollectionName;
        cmd.Parameters.Add (prm3);
        MySqlParameter prm4 = new MySqlParameter("?dd", MySqlDbType.VarChar);
        prm4.Direction = ParameterDirection.Input;
        prm4.Value = DiskDrive;
        cmd.Parameters.Add (prm4);

        // The value Insert returns is taken as the new DefId and reused as the key of the path
        // row, so the path row is added only after the collection row.
        retValue = Insert(cmd);
        CollectionPaths.DefId = (int)retValue;
        CollectionPaths.Path = PathToTopDir;
        CollectionPaths.AddProc();
      }
      catch (MySqlException ex)
      {
        // A MySqlException is only logged here, so the method returns 0 if the collection insert
        // failed, or the new DefId if only the path insert failed.
        Debug.WriteLine(ex.Message);
      }
      finally
      {
        cmd.Connection.Close();
      }
      return retValue;
    }
    /// <summary>
    /// Create a new collection
    /// </summary>
    /// <returns>defined id created</returns>
    public uint Add()
		{
			// Built before validation. With Uid 3, TypeId 1, name Rock's and drive E:, the values
			// become (NULL,3,1,'Rock\'s','E:'), with the quote escaped by MySqlHelper.
			string sql = string.Format(SqlInsert,
                                  Uid.ToString(),
                                  TypeId.ToString(),
                                  MySqlHelper.EscapeString(CollectionName ?? ""),
                                  MySqlHelper.EscapeString(DiskDrive ?? ""));
      // When this check fails, nothing is inserted and the current DefId is returned, which is 0
      // on a new object.
      if (CollectionName != "" && CollectionName!=null && DiskDrive !="" && DiskDrive != null && Uid !=0 && TypeId !=0 )
      {
        try{
					Insert(sql);
					// The new key must be read right after the collection insert, because the path
					// row that follows is stored under it.
					DefId = (uint)GetLastInsert();
          CollectionPaths.Path = PathToTopDir;
          CollectionPaths.DefId = (int)DefId;
          CollectionPaths.Add();
				}
				catch(MySqlException ex)
				{
					Debug.WriteLine(ex.Message);
					throw;
				}
			}
			return DefId;
		}
    /// <summary>
    /// Unlike Add(), this also requires a top-level path and returns 0 on failure rather than the
    /// old DefId or the MySqlException.
    /// </summary>
    public uint Add(string nm, string drive, string pth)
    {
      CollectionName = nm;
      DiskDrive = drive;
      // These properties are set even when the validation below fails, so a failed call still
      // changes the object.
      PathToTopDir = pth;
      if (CollectionName != "" && CollectionName!=null && DiskDrive !="" && DiskDrive != null && PathToTopDir !="" && PathToTopDir != null  && Uid !=0 && TypeId !=0 )
      {
        try
        {
          // Add() inserts the path row too.
          Add();
          return DefId;
        }
        catch(MySqlException ex)
        {
          // If the path insert throws after the collection row was added, 0 is returned even
          // though DefId already holds the new key.
          Debug.WriteLine(ex.Message);
        }
      }
      return 0;
    }

		/// <summary>
		/// The caller supplies the collection SQL, for example SqlUpdate filled in. The path row is
		/// then written by the ukey held in CollectionPaths, so this object should come from Get. A
		/// MySqlException from either step is only logged, and a failure in the path step leaves
		/// the collection row already changed.
		/// </summary>
		public void Update(string sql)
		{
			try{
				UpdateRow(sql);
        CollectionPaths.DefId = (int)DefId;
        CollectionPaths.Path = PathToTopDir;
        CollectionPaths.Update();
			}
			catch(MySqlException ex)
			{
				Debug.WriteLine(ex.Message);
			}
		}

	}
}
