/*
 * Runs ADO.NET work against one database for each DataProvider instance. DatabaseType decides
 * which provider classes GetConnection, GetCommand and GetDataAdapter create: SQL Server, OLE DB
 * or MySQL, with MySQL also taking the default branch. Each public method opens a fresh connection
 * from ConnectionString and builds a command from raw SQL or from a Command carrying ordered named
 * parameters. It runs the command and disposes the connection before returning, except
 * ExecuteReader, which leaves the connection's lifetime to the returned reader. The Reflect
 * methods copy columns into same-named properties of a given type, and ExecuteTransaction runs
 * several Commands on one connection inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.Odbc;
using System.Data.Common;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Collections;
using MySql.Data.MySqlClient;

namespace BinaryLib
{
	/// <summary>
	/// DataProvider objects are used for general data access tasks. The provider is strongly tied to
	/// a specific database type/object model (i.e. MySQL)
	/// </summary>
	/// <remarks>Instance members of a DataProvider provide the interaction wit databases an
	/// database objects. They manage the existance of connections to databases and can be used to
	/// create new connections. Support is provided for MySQL, Microsoft SQLServer and OLE-DB based
	/// data sources.</remarks>
	public class DataProvider
	{
		#region DBType

		/// <summary>
		/// Picks the provider family used by every factory method below; a value outside these
		/// three takes the MySQL default branch in each switch.
		/// </summary>
		public enum DBType
		{
			OleDb,
			SqlServer,
            MySql
		}

		#endregion

		#region DatabaseType

		public DataProvider.DBType DatabaseType
		{
			get
			{
				return this.mDatabaseType;
			}
			set
			{
				this.mDatabaseType = value;
			}
		}

		private DataProvider.DBType mDatabaseType = DBType.MySql;

		#endregion

		#region ConnectionString

		public string ConnectionString
		{
			get
			{
				return this.mConnectionString;
			}
			set
			{
				this.mConnectionString = value;
			}
		}
		private string mConnectionString = "";

		#endregion

		#region instance members

		#region .ctor

		/// <summary>
		/// No connection is opened here; every call builds its own connection from these two
		/// values, so changing either property later affects only later calls.
		/// </summary>
		public DataProvider(string connectionstring, DataProvider.DBType dbtype )
        {
			this.mConnectionString = connectionstring;
			this.mDatabaseType = dbtype;
		}

		#endregion

		#region CreateCommand

		/// <summary>
		/// Command's constructor is internal, so this is how outside code gets one; the returned
		/// Command is not tied to this instance and any DataProvider can run it.
		/// </summary>
		public DataProvider.Command CreateCommand(string sqlstring)
		{
			return new DataProvider.Command(sqlstring);
		}

		#endregion

		#region ExecuteNonQuery

		/// <summary>
		/// Executes database command, such as UPDATE, INSERT or DELETE
		/// </summary>
		/// <param name="commandstring">An SQL statement like 'DELETE FROM MyTableNmae'</param>
		/// <returns>The number of rows affected by the command</returns>
		public int ExecuteNonQuery(string commandstring)
		{
            IDbCommand command = null;
            IDbConnection connection = null;
            
			// The using block disposes the connection even though the return sits inside it; the
			// result is the provider's count of affected rows.
			using(connection = this.GetConnection())
			{
				command = this.GetCommand(commandstring,connection);
				connection.Open();
				return command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Same as the string overload, but GetCommand first copies the Command's parameters onto
		/// the provider command.
		/// </summary>
		public int ExecuteNonQuery(DataProvider.Command command)
		{
			IDbConnection connection = null;
            IDbCommand cmd;
			using(connection = this.GetConnection())
			{
				cmd = this.GetCommand(command,connection);
				connection.Open();
				return cmd.ExecuteNonQuery();
			}
		}

		#endregion

		#region ExecuteReader

		/// <summary>
		/// The connection is not disposed here unless the command fails. CloseConnection ties its
		/// lifetime to the reader, so the caller must close or dispose the reader.
		/// </summary>
		public System.Data.IDataReader ExecuteReader(string commandstring)
		{
            IDbCommand command = null;
            IDbConnection connection = null;

			connection = this.GetConnection();
			command = this.GetCommand(commandstring,connection);
			try
			{
				connection.Open();
				return command.ExecuteReader(CommandBehavior.CloseConnection);
			}
			catch
			{
				// No reader owns the connection yet, so it is disposed here.
				connection.Dispose();
				throw;
			}
		}

		public System.Data.IDataReader ExecuteReader(DataProvider.Command command)
		{
			IDbConnection connection = this.GetConnection();
			IDbCommand cmd = this.GetCommand(command, connection);
			try
			{
				connection.Open();
				return cmd.ExecuteReader(CommandBehavior.CloseConnection);
			}
			catch
			{
				connection.Dispose();
				throw;
			}
		}

		#endregion

		#region ExecuteScalar

		/// <summary>
		/// Yields the first column of the first row, null when the query returns no rows and
		/// DBNull.Value when that cell is SQL NULL.
		/// </summary>
		public object ExecuteScalar(string commandstring)
		{
			IDbCommand command = null;
			IDbConnection connection = null;
			using(connection = this.GetConnection())
			{
				command	= this.GetCommand(commandstring,connection);
				connection.Open();
				return command.ExecuteScalar();
			}
		}

		public object ExecuteScalar(DataProvider.Command command)
		{
			IDbConnection connection = null;
            IDbCommand cmd;
			using(connection = this.GetConnection())
			{
				cmd = this.GetCommand(command,connection);
				connection.Open();
				return cmd.ExecuteScalar();
			}
		}

		#endregion

		#region FillDataSet

		/// <summary>
		/// The connection is never opened here; the adapter's Fill opens and closes it itself. The
		/// returned DataSet holds copied values, so it stays usable after the connection is
		/// disposed, with one table per result set.
		/// </summary>
		public System.Data.DataSet FillDataSet(string commandstring)
		{
			DataSet ds = null;
			IDataAdapter adapter = null;
			IDbCommand command = null;
			IDbConnection connection = null;
			using(connection = this.GetConnection())
			{
				command = this.GetCommand(commandstring,connection);
				adapter = this.GetDataAdapter(command);
				ds = new DataSet();
				adapter.Fill(ds);
				return ds;
			}
		}

		/// <summary>
		/// Same flow as the string overload, with the Command's parameters copied onto the command
		/// that the adapter fills from.
		/// </summary>
		public System.Data.DataSet FillDataSet(DataProvider.Command command)
		{
			DataSet ds = null;
			IDataAdapter adapter = null;
            IDbCommand cmd;
			IDbConnection connection = null;
			using(connection = this.GetConnection())
			{
				cmd = this.GetCommand(command,connection);
				adapter = this.GetDataAdapter(cmd);
				ds = new DataSet();
				adapter.Fill(ds);
				return ds;
			}
		}

		#endregion

		#region ExecuteTransaction

		/// <summary>
		/// Either every command commits together or, on the first exception, all earlier ones are
		/// rolled back and the exception rethrown; an empty array just commits an empty
		/// transaction.
		/// </summary>
		public void ExecuteTransaction(DataProvider.Command[] commands)
		{
			IDbConnection connection = null;
			IDbTransaction transaction = null;
			using(connection = this.GetConnection())
			{
				try
				{
					connection.Open();
					// BeginTransaction needs an open connection, so Open must come first.
					transaction = connection.BeginTransaction();
					IDbCommand cm = null;
					foreach(DataProvider.Command command in commands)
					{
						// The three-argument GetCommand enlists each command in the transaction;
						// SqlClient refuses to run a command on a connection with a pending
						// transaction unless it is enlisted.
						cm = this.GetCommand(command,connection,transaction);
						cm.CommandText = command.CommandString;
						cm.ExecuteNonQuery();
					}
					transaction.Commit();
				}
				catch(Exception ex)
				{
					// The rollback runs while the connection is still open.
					if (transaction != null)
						transaction.Rollback();
					throw ex;
				}
			}
		}

		#endregion

		#region Relection

		#region ReflectObject

		/// <summary>
		/// Maps all fetched columns to public property members of the passed in type.
		/// Returns the first fetched record.
		/// </summary>
		/// <param name="commandstring"></param>
		/// <param name="objecttype"></param>
		/// <returns>Object of type objecttype, for the first matching database record on null for no matching records</returns>
		public object ReflectObject(string commandstring, Type objecttype)
		{
			IDbCommand command = null;
			IDbConnection connection = null;
			using(connection = this.GetConnection())
			{
				command = this.GetCommand(commandstring,connection);
				connection.Open();
				// CloseConnection lets the reader close the connection, and the outer using still
				// disposes it, so both exits release it.
				using(IDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow | CommandBehavior.CloseConnection))
				{
					if(reader.Read())
					{
						// objecttype needs a public parameterless constructor, or CreateInstance
						// throws before any column is read.
						object instance = Activator.CreateInstance(objecttype);
						for(int i=0;i<reader.FieldCount;i++)
						{
							// NULL columns are skipped, so the matching property keeps whatever
							// the constructor gave it.
							if(reader.IsDBNull(i)==false)
							{
								try
								{
									// A column with no settable property of the same name raises
									// MissingMemberException, which is only written to debug
									// output, so such columns are silently left out of the
									// mapping.
									instance.GetType().InvokeMember(reader.GetName(i), BindingFlags.SetProperty, null, instance, new object[] {ToPropertyType(objecttype, reader.GetName(i), reader.GetValue(i))});
								}
								catch(MissingMemberException ex)
								{
									Debug.WriteLine(ex.Message);
								}
							}
						}
						reader.Close();
						return instance;
					}
				}
			}
			// Reached only when Read found no row, giving null rather than an empty instance.
			return null;
		}
		/// <summary>
		/// Same mapping as the string overload, only the command comes from a Command with its
		/// parameters.
		/// </summary>
		public object ReflectObject(DataProvider.Command command, Type objecttype)
		{
			IDbConnection connection = null;
            IDbCommand cmd;
			using(connection = this.GetConnection())
			{
				cmd = this.GetCommand(command,connection);
				connection.Open();
				using(IDataReader reader = cmd.ExecuteReader(CommandBehavior.SingleRow | CommandBehavior.CloseConnection))
				{
					if(reader.Read())
					{
						object instance = Activator.CreateInstance(objecttype);
						for(int i=0;i<reader.FieldCount;i++)
						{
							if(reader.IsDBNull(i)==false)
							{
								try
								{
									instance.GetType().InvokeMember(reader.GetName(i), BindingFlags.SetProperty, null, instance, new object[] {ToPropertyType(objecttype, reader.GetName(i), reader.GetValue(i))});
								}
								catch(MissingMemberException ex)
								{
									Debug.WriteLine(ex.Message);
								}
							}
						}
						reader.Close();
						return instance;
					}
				}
			}
			return null;
		}

		#endregion

		#region ReflectCollection

		/// <summary>
		/// Maps all fetched columns to public property members of the passed in type. Returns
		/// a List of all fetched records.
		/// </summary>
		/// <param name="commandstring"></param>
		/// <param name="objecttype"></param>
		/// <returns>ArrayList of objectstype containing all fetche records</returns>
		public System.Collections.ICollection ReflectCollection(string commandstring, Type objecttype)
		{
            IDbCommand command = null;
            IDbConnection connection = null;
			using(connection = this.GetConnection())
			{
				command = this.GetCommand(commandstring,connection);
				connection.Open();
				using(IDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection))
				{
					ArrayList list = new ArrayList();
					while(reader.Read())
					{
						// A new instance is created for each row, so list entries never share
						// state; unmatched columns are skipped per row exactly as in
						// ReflectObject.
						object instance = Activator.CreateInstance(objecttype);
						for(int i=0;i<reader.FieldCount;i++)
						{
							if(reader.IsDBNull(i) == false)
							{
								try
								{
									instance.GetType().InvokeMember(reader.GetName(i), BindingFlags.SetProperty, null, instance, new object[] {ToPropertyType(objecttype, reader.GetName(i), reader.GetValue(i))});
								}
								catch(MissingMemberException ex)
								{
									Debug.WriteLine(ex.Message);
								}
							}
						}
						list.Add(instance);
					}
					reader.Close();
					return list;
				}
			}
		}

		/// <summary>
		/// Same as the string overload, reading rows from a parameterised Command.
		/// </summary>
		public System.Collections.ICollection ReflectCollection(DataProvider.Command command, Type objecttype)
		{
			IDbConnection connection = null;
            IDbCommand cmd;
			using(connection = this.GetConnection())
			{
				cmd = this.GetCommand(command,connection);
				connection.Open();
				using(IDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection))
				{
					ArrayList list = new ArrayList();
					while(reader.Read())
					{
						object instance = Activator.CreateInstance(objecttype);
						for(int i=0;i<reader.FieldCount;i++)
						{
							if(reader.IsDBNull(i) == false)
							{
								try
								{
									instance.GetType().InvokeMember(reader.GetName(i), BindingFlags.SetProperty, null, instance, new object[] {ToPropertyType(objecttype, reader.GetName(i), reader.GetValue(i))});
								}
								catch(MissingMemberException ex)
								{
									Debug.WriteLine(ex.Message);
								}
							}
						}
						list.Add(instance);
					}
					reader.Close();
					return list;
				}
			}
		}

		/// <summary>
		/// A column value as the type of the property it is handed to, e.g. a CHAR(1) string as a
		/// char.
		/// </summary>
		private static object ToPropertyType(Type objecttype, string name, object value)
		{
			// When no public property has this exact name, the value passes through unchanged and
			// the following InvokeMember raises MissingMemberException, which the caller logs.
			// Otherwise Convert.ChangeType converts it, e.g. a decimal 5.0 becomes 5 for an int
			// property.
			PropertyInfo property = objecttype.GetProperty(name);
			return property == null ? value : Convert.ChangeType(value, property.PropertyType);
		}

		#endregion

		#endregion

		#endregion

		#region static members

		#region GetConnection

		/// <summary>
		/// Returns a new, unopened connection on every call; the caller owns it and must dispose
		/// it.
		/// </summary>
		private IDbConnection GetConnection()
		{
			switch(this.DatabaseType)
			{
				case DBType.SqlServer:
					return new SqlConnection(this.ConnectionString);
				case DBType.OleDb:
					return new OleDbConnection(this.ConnectionString);
                case DBType.MySql:
                    return new MySqlConnection(this.ConnectionString);
                default:
                    return new MySqlConnection(this.ConnectionString);
            }
		}

		#endregion

		#region GetCommand
		/// <summary>
		/// The connection cast assumes it came from GetConnection under the same DatabaseType,
		/// which holds since each public method calls both back to back.
		/// </summary>
		private IDbCommand GetCommand(string commandstring, IDbConnection connection)
		{
			switch(this.DatabaseType)
			{
				case DBType.SqlServer:
					return new SqlCommand(commandstring,(SqlConnection)connection);
				case DBType.OleDb:
					return new OleDbCommand(commandstring,(OleDbConnection)connection);
                case DBType.MySql:
                    return new MySqlCommand(commandstring, (MySqlConnection)connection);
                default:
                    return new MySqlCommand(commandstring, (MySqlConnection)connection);
            }
		}

		/// <summary>
		/// Parameters are copied in the order they were added, which OLE DB, binding by position,
		/// needs.
		/// </summary>
		private IDbCommand GetCommand(DataProvider.Command command, IDbConnection connection)
		{
			IDbCommand cmd = null;
			switch(this.DatabaseType)
			{
				case DBType.SqlServer:
					cmd = new SqlCommand(command.CommandString,(SqlConnection)connection);
					// AddWithValue infers the database type from each value's runtime type; with
					// SqlClient the key has to match the name used in the SQL text.
					foreach(string key in command.Parameters.Keys)
					{
						 ((SqlCommand)cmd).Parameters.AddWithValue(key,command.Parameters[key]);
					}
					return cmd;
				case DBType.OleDb:
					cmd = new OleDbCommand(command.CommandString,(OleDbConnection)connection);
					foreach(string key in command.Parameters.Keys)
					{
						 ((OleDbCommand)cmd).Parameters.AddWithValue(key,command.Parameters[key]);
					}
					return cmd;
                case DBType.MySql:
                    cmd = new MySqlCommand(command.CommandString, (MySqlConnection)connection);
                    foreach (string key in command.Parameters.Keys)
                    {
                        ((MySqlCommand)cmd).Parameters.AddWithValue(key, command.Parameters[key]);
                    }
                    return cmd;
                default:
                    cmd = new MySqlCommand(command.CommandString, (MySqlConnection)connection);
                    foreach (string key in command.Parameters.Keys)
                    {
                        ((MySqlCommand)cmd).Parameters.AddWithValue(key, command.Parameters[key]);
                    }
                    return cmd;
            }

		}

		/// <summary>
		/// Same as the two-argument overload, but it also enlists the command in the transaction,
		/// whose runtime type must match the provider family.
		/// </summary>
		private IDbCommand GetCommand(DataProvider.Command command, IDbConnection connection, IDbTransaction transaction)
		{
			IDbCommand cmd = null;
			switch(this.DatabaseType)
			{
				case DBType.SqlServer:
					cmd = new SqlCommand(command.CommandString,(SqlConnection)connection,(SqlTransaction)transaction);
					foreach(string key in command.Parameters.Keys)
					{
						((SqlCommand)cmd).Parameters.AddWithValue(key,command.Parameters[key]);
					}
					return cmd;
				case DBType.OleDb:
					cmd = new OleDbCommand(command.CommandString,(OleDbConnection)connection,(OleDbTransaction)transaction);
					foreach(string key in command.Parameters.Keys)
					{
						 ((OleDbCommand)cmd).Parameters.AddWithValue(key,command.Parameters[key]);
					}
					return cmd;
                case DBType.MySql:
                    cmd = new MySqlCommand(command.CommandString, (MySqlConnection)connection,(MySqlTransaction)transaction);
                    foreach (string key in command.Parameters.Keys)
                    {
                        ((MySqlCommand)cmd).Parameters.AddWithValue(key, command.Parameters[key]);
                    }
                    return cmd;
                default:
                    cmd = new MySqlCommand(command.CommandString, (MySqlConnection)connection, (MySqlTransaction)transaction);
                    foreach (string key in command.Parameters.Keys)
                    {
                        ((MySqlCommand)cmd).Parameters.AddWithValue(key, command.Parameters[key]);
                    }
                    return cmd;
            }
		}

		#endregion

		#region GetDataAdapter

		/// <summary>
		/// The adapter uses the given command as its select command, so Fill runs exactly that SQL
		/// with its parameters.
		/// </summary>
		private IDataAdapter GetDataAdapter(IDbCommand command)
		{
			switch(this.DatabaseType)
			{
				case DBType.SqlServer:
					return new SqlDataAdapter((SqlCommand)command);
				case DBType.OleDb:
					return new OleDbDataAdapter((OleDbCommand)command);
                case DBType.MySql:
                    return new MySqlDataAdapter((MySqlCommand)command);
                default:
                    return new MySqlDataAdapter((MySqlCommand)command);
            }
			
		}

		#endregion

		#region class Command

        /// <summary>
        /// Holds only SQL text and its parameters, with no connection of its own, so it can be
        /// built once and run by any of the public methods.
        /// </summary>
        public class Command
        {
            #region .ctor
            internal Command(string commandstring)
			{
                mCommandString = commandstring;
			}

			#endregion

			#region Parameters

            /// <summary>
            /// This exposes the dictionary itself, so entries added through it bypass
            /// AddParameter's DBNull substitution.
            /// </summary>
            public System.Collections.Specialized.OrderedDictionary Parameters
            {
                get
                {
                    return mParameters;
                }
            }
            private System.Collections.Specialized.OrderedDictionary mParameters = new System.Collections.Specialized.OrderedDictionary();

			#endregion

			#region CommandString

            public string CommandString
            {
                get
                {
                    return this.mCommandString;
                }
                set
                {
                    this.mCommandString = value;
                }
            }
			private string mCommandString;

			#endregion

			#region Provider

			internal DataProvider Provider
			{
				get
				{
					return this.mDataProvider;
				}
				set
				{
					this.mDataProvider = value;
				}
			}
			private DataProvider mDataProvider;

			#endregion
			#region AddParameter
			/// <summary>
			/// Setting the same name again replaces the earlier value instead of adding a
			/// duplicate. A null value is kept as DBNull, since SQL Server and OLE DB take a null
			/// one as not supplied.
			/// </summary>
			public void AddParameter(string parameter,object value)
			{
				this.Parameters[parameter] = value ?? DBNull.Value;
			}
			#endregion

		}

		#endregion

		#endregion
	}
}
