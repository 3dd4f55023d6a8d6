/*
 * Runs a SQL command against SQL Server and copies every returned row into an in-memory result
 * that outlives the connection. SqlReader collects the connection string, command text and named
 * parameters. Execute opens a connection, reads each row into a SqlRow keyed both by column
 * position and by lowercased column name, and appends it to a SqlData. SqlData answers lookups by
 * row and column, mapping database NULL and out-of-range requests to null, empty string or zero.
 * It can also write itself to a file with BinaryFormatter and read it back through SqlDataBinder,
 * which admits only types from this assembly and a narrow set of core system types.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace BinaryLib
{
    /// <summary>
    /// Instances come only from Create, but settings can still be changed through the properties
    /// before each Execute, and Result is replaced on every Execute after the first.
    /// </summary>
    [Serializable()]
    public class SqlReader
    {
        string _connectionString = string.Empty;
        CommandType _commandType = CommandType.Text;
        string _commandText = string.Empty;
        bool _returnData = true;
        /// <summary>
        /// Set by the first Execute; from then on each Execute starts a fresh SqlData, so a caller
        /// that kept an earlier Result still holds the old rows.
        /// </summary>
        bool _hasRun = false;

        /// <summary>
        /// Parameter names map to values; AddParam and the Parameters property both feed this map,
        /// and Execute passes each entry on as a command parameter.
        /// </summary>
        Dictionary<string, object> _parameters = new Dictionary<string, object>();

        SqlData _sqlData = new SqlData();

        private SqlReader() 
        {
        }

        /// <summary>
        /// Trim ignores leading and trailing spaces, so "dbo.GetUsers " is taken as a stored
        /// procedure, while "SELECT * FROM Users" contains a space and runs as text. A procedure
        /// call written with inline arguments, such as "EXEC GetUsers 1", also runs as text. A null
        /// commandText fails at the Trim call.
        /// </summary>
        public static SqlReader Create(string connectionString, string commandText)
        {
            SqlReader sqlReader = new SqlReader();
            sqlReader._connectionString = connectionString;
            sqlReader._commandText = commandText;

            //automatic command detection - no spaces means stored proc YEAH!
            if (commandText.Trim().Contains(" ")) sqlReader._commandType = CommandType.Text;
            else sqlReader._commandType = CommandType.StoredProcedure;

            return sqlReader;
        }

        /// <summary>
        /// This constructor has no callers; Create is the public entry point.
        /// </summary>
        private SqlReader(string connectionString, string commandText, CommandType commandType)
        {
            _connectionString = connectionString;
            _commandText = commandText;
            _commandType = commandType;
        }

        public SqlData Execute()
        {
            // On the first call the field's initial SqlData is filled; later calls start a new
            // one, so rows from earlier runs are never appended to.
            if (_hasRun) _sqlData = new SqlData();

            _hasRun = true;

            // Null or empty settings stop here, before any connection is opened, including values
            // cleared through the properties after Create.
            if (string.IsNullOrEmpty(_connectionString)) throw new Exception("Dramenix's Common Tasks - SqlReader - No Connection String Entered");
            if (string.IsNullOrEmpty(_commandText)) throw new Exception("Dramenix's Common Tasks - SqlReader - No Command to Perform");

            using (SqlConnection conn = new SqlConnection(_connectionString))
            {
                conn.Open();

                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandType = _commandType;
                    cmd.CommandText = _commandText;

                    //add the params to the command; a null value goes as DBNull, since a null one counts as not supplied
                    foreach (KeyValuePair<string, object> keyValuePair in _parameters) cmd.Parameters.AddWithValue(keyValuePair.Key, keyValuePair.Value ?? DBNull.Value);

                    // With ReturnData false the command runs through ExecuteNonQuery and Result
                    // stays empty. ExecuteNonQuery below sets it false, and it stays false for
                    // later Execute calls until set back through ReturnData.
                    if (_returnData)
                    {
                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            // A query matching nothing skips the loop, and Result keeps a RowCount
                            // of 0.
                            if (dr.HasRows)
                            {
                                while (dr.Read())
                                {
                                    SqlRow sqlRow = new SqlRow();

                                    //dr[name]
                                    for (int field = 0; field < dr.FieldCount; field++) 
                                    {
                                        // Columns without a name, such as SELECT COUNT(*), get
                                        // "column_" plus their zero-based position, so the third
                                        // unnamed column becomes "column_2". Named ones are
                                        // lowercased, so "UserName" is looked up as "username".
                                        // SQL NULL arrives here as DBNull.Value and is stored as
                                        // it is; SqlData turns it into null when read.
                                        if (string.IsNullOrEmpty(dr.GetName(field))) sqlRow.AddSqlData("column_" + field.ToString(), dr.GetValue(field));
                                        else sqlRow.AddSqlData(dr.GetName(field).ToLower(), dr.GetValue(field)); 
                                    }

                                    _sqlData.Add(sqlRow);
                                }
                            }
                        }
                    }
                    else
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }

            // This is the same object that Result returns, the one just filled.
            return Result;
        }

        /// <summary>
        /// The Result from this call holds no rows.
        /// </summary>
        public void ExecuteNonQuery()
        {
            _returnData = false;
            Execute();
        }

        public string ConnectionString
        {
            get { return _connectionString; }
            set { _connectionString = value; }
        }

        public string CommandText
        {
            get { return _commandText; }
            set { _commandText = value; }
        }

        public bool ReturnData
        {
            get { return _returnData; }
            set { _returnData = value; }
        }

        /// <summary>
        /// Replacing the dictionary drops any parameters added earlier with AddParam.
        /// </summary>
        public Dictionary<string, object> Parameters
        {
            get { return _parameters; }
            set { _parameters = value; }
        }

        public SqlReader AddParam(string parameterName, object value)
        {
            _parameters.Add(parameterName, value);
            return this;
        }

        public SqlData Result
        {
            get { return _sqlData; }
        }
    }

    /// <summary>
    /// This class holds a snapshot in time of the database query result set, rows and columns. 
    /// </summary>
    /// <remarks>This clas may be used to query more than one
    /// table at a time and may be serialized and deserialized via the .Save and Static .Fetch methods</remarks>
    [Serializable()]
    public class SqlData
    {
        List<SqlRow> _sqlRows = new List<SqlRow>();

        internal SqlData()
        {
        }

        internal void Add(SqlRow sqlRow)
        {
            _sqlRows.Add(sqlRow);
        }

        /// <summary>
        /// Column names come from the first row only. Every row from one Execute has the same
        /// columns, because each row is built from the same reader's FieldCount. An empty result
        /// gives null here, an empty list from GetColumnNames and 0 from ColumnCount.
        /// </summary>
        public string GetColumnName(int column)
        {
            if (_sqlRows.Count > 0)
            {
                return _sqlRows[0].GetColumnName(column);
            }

            return null;
        }

        public List<string> GetColumnNames()
        {
            if (_sqlRows.Count > 0)
            {
                return _sqlRows[0].GetColumnNames;
            }

            return new List<string>();
        }

        public int RowCount
        {
            get { return _sqlRows.Count; }
        }

        public int ColumnCount
        {
            get
            {
                if (_sqlRows.Count > 0)
                {
                    return _sqlRows[0].ColumnCount;
                }

                return 0;
            }
        }

        public bool HasRows
        {
            get
            {
                if (_sqlRows.Count > 0) return true;
                return false;
            }
        }

        #region Value Get

        /// <summary>
        /// Returns a list of objects holding the results for a column in the Sql .Result
        /// </summary>
        /// <param name="column">.Result column counting starts at 0</param>
        /// <returns></returns>
        public List<object> GetValueList(int column)
        {
            // An out-of-range position has no name and gives an empty list.
            if(!string.IsNullOrEmpty(GetColumnName(column))) return GetValueList(GetColumnName(column));

            return new List<object>();
        }

        /// <summary>
        /// Every row is read under the same name, giving one entry per row in row order. NULLs stay
        /// as DBNull.Value in this list, unlike the single-value getters. A name missing from the
        /// first row gives an empty list.
        /// </summary>
        public List<object> GetValueList(string columnName)
        {
            List<object> values = new List<object>();

            if (_sqlRows.Count > 0) if (_sqlRows[0].ContainsColumn(columnName))
            {
                foreach (SqlRow sqlRow in _sqlRows) values.Add(sqlRow.GetValue(columnName));
            }

            return values;
        }

        /// <summary>
        /// Returns a list of strings holding the results for a column in the Sql .Result
        /// </summary>
        /// <param name="column">.Result column counting starts at 0</param>
        /// <returns></returns>
        public List<string> GetStringList(int column)
        {
            List<object> values = GetValueList(column);
            List<string> returnValues = new List<string>();

            // Convert.ToString turns DBNull.Value into an empty string, so a NULL appears as "".
            foreach (object value in values) returnValues.Add(Convert.ToString(value));

            return returnValues;
        }

        public List<string> GetStringList(string columnName)
        {
            List<object> values = GetValueList(columnName);
            List<string> returnValues = new List<string>();

            foreach (object value in values) returnValues.Add(Convert.ToString(value));

            return returnValues;
        }

        /// <summary>
        /// Returns a list of 32 bit integers holding the results for a column in the Sql .Result
        /// </summary>
        /// <param name="column">.Result column counting starts at 0</param>
        /// <returns></returns>
        public List<int> GetInt32List(int column)
        {
            List<object> values = GetValueList(column);
            List<int> returnValues = new List<int>();

            // Convert.ToInt32 throws InvalidCastException on DBNull.Value, so a NULL anywhere in
            // the column makes the whole call fail. Decimal values round to even, so 2.5 becomes 2
            // and 3.5 becomes 4.
            foreach (object value in values) returnValues.Add(Convert.ToInt32(value));

            return returnValues;
        }

        public List<int> GetInt32List(string columnName)
        {
            List<object> values = GetValueList(columnName);
            List<int> returnValues = new List<int>();

            foreach (object value in values) returnValues.Add(Convert.ToInt32(value));

            return returnValues;
        }
 
        /// <summary>
        /// Returns a list of longs holding the results for a column in the Sql .Result
        /// </summary>
        /// <param name="column">.Result column counting starts at 0</param>
        /// <returns></returns>
        public List<long> GetInt64List(int column)
        {
            List<object> values = GetValueList(column);
            List<long> returnValues = new List<long>();

            foreach (object value in values) returnValues.Add(Convert.ToInt64(value));

            return returnValues;
        }

        public List<long> GetInt64List(string columnName)
        {
            List<object> values = GetValueList(columnName);
            List<long> returnValues = new List<long>();

            foreach (object value in values) returnValues.Add(Convert.ToInt64(value));

            return returnValues;
        }

        /// <summary>
        /// Returns an object from the Sql .Result set
        /// </summary>
        /// <param name="row">.Result row counting starts at 1</param>
        /// <param name="column">.Result column counting starts at 0</param>
        /// <returns></returns>
        public object GetValue(int row, int column)
        {
            // Rows count from 1 and columns from 0, so GetValue(1, 0) reads the first column of
            // the first row. A row of 0 or past RowCount, a negative column, a position with no
            // value and a database NULL all give null. This is why IsNull cannot tell a missing
            // cell from a NULL one.
            if (row <= _sqlRows.Count && row > 0) if (column > -1 && column <= _sqlRows[row - 1].ColumnCount) if (_sqlRows[row - 1].GetValue(column) != DBNull.Value) return _sqlRows[row - 1].GetValue(column);

            return null;
        }

        public object GetValue(int column)
        {
            if (_sqlRows.Count > 0)
            {
                // Single-argument lookups read only the first row, which suits queries that return
                // one row.
                if (_sqlRows[0].GetValue(column) != DBNull.Value) return _sqlRows[0].GetValue(column);
            } 

            return null;
        }

        /// <summary>
        /// The row lowercases the name, so "UserName" and "username" find the same column; an
        /// unknown name gives null.
        /// </summary>
        public object GetValue(string columnName)
        {
            if (_sqlRows.Count > 0)
            {
                if (_sqlRows[0].GetValue(columnName) != DBNull.Value) return _sqlRows[0].GetValue(columnName);
            }

            return null;
        }

        public object GetValue(int row, string columnName)
        {
            if (row <= _sqlRows.Count && row > 0)
            {
                if (_sqlRows[row - 1].GetValue(columnName) != DBNull.Value) return _sqlRows[row - 1].GetValue(columnName);
            }

            return null;
        }

        /// <summary>
        /// Returns true alike for a NULL, for a missing row or column, and for an empty result.
        /// </summary>
        public bool IsNull(int column)
        {
            return GetValue(column) == null;
        }

        public bool IsNull(int row, int column)
        {
            return GetValue(row, column) == null;
        }

        public bool IsNull(string columnName)
        {
            return GetValue(columnName) == null;
        }

        public bool IsNull(int row, string columnName)
        {
            return GetValue(row, columnName) == null;
        }

        public string GetString(int column)
        {
            object value = GetValue(column);

            // A null from GetValue, whether from NULL or a missing value, becomes "", so the
            // caller cannot tell an empty string from no value.
            if (value == null) return "";

            return value.ToString();
        }

        public string GetString(int row, int column)
        {
            object value = GetValue(row, column);

            if (value == null) return "";

            return value.ToString();
        }

        public string GetString(string columnName)
        {
            object value = GetValue(columnName);

            if (value == null) return "";

            return value.ToString();
        }

        public string GetString(int row, string columnName)
        {
            object value = GetValue(row, columnName);

            if (value == null) return "";

            return value.ToString();
        }

        public Int32 GetInt32(int column)
        {
            // Convert.ToInt32 of null returns 0, so a NULL or missing value reads as 0. A value
            // that cannot convert, such as the string "abc", throws FormatException.
            return Convert.ToInt32(GetValue(column));
        }

        public Int32 GetInt32(int row, int column)
        {
            return Convert.ToInt32(GetValue(row, column));
        }

        public Int32 GetInt32(string columnName)
        {
            return Convert.ToInt32(GetValue(columnName));
        }

        public Int32 GetInt32(int row, string columnName)
        {
            return Convert.ToInt32(GetValue(row, columnName));
        }

        public Int64 GetInt64(int column)
        {
            return Convert.ToInt64(GetValue(column));
        }

        public Int64 GetInt64(int row, int column)
        {
            return Convert.ToInt64(GetValue(row, column));
        }

        public Int64 GetInt64(string columnName)
        {
            return Convert.ToInt64(GetValue(columnName));
        }

        public Int64 GetInt64(int row, string columnName)
        {
            return Convert.ToInt64(GetValue(row, columnName));
        }

        #endregion

        #region Serialized Saving and Fetching
        /// <summary>
        /// Deleting first means the new file never keeps trailing bytes from a longer earlier file,
        /// since OpenOrCreate alone writes over old content from the start without truncating it.
        /// The whole object graph is written: the rows and both dictionaries of each row.
        /// </summary>
        public void Save(string filename)
        {
            if (new FileInfo(filename).Exists) new FileInfo(filename).Delete();

            using (Stream stream = new FileStream(filename ,FileMode.OpenOrCreate))
            {
                BinaryFormatter bf = new BinaryFormatter();
                bf.Serialize(stream, this);
            }
        }

        public static SqlData Fetch(string filename)
        {
            SqlData returnData = null;

            // A missing file gives null rather than an exception. A file that exists but holds
            // something else fails in Deserialize or in the cast.
            if (!new FileInfo(filename).Exists) return returnData;

            using (Stream stream = new FileStream(filename, FileMode.Open))
            {
                BinaryFormatter bf = new BinaryFormatter();
                // Every type named in the stream is resolved through SqlDataBinder, and a type it
                // rejects ends the read with SerializationException.
                bf.Binder = new SqlDataBinder();
                return (SqlData)bf.Deserialize(stream);
            }
        }
        #endregion
    }

    /// <summary>
    /// Restricts deserialization to the result set classes and plain system value and collection types.
    /// </summary>
    sealed class SqlDataBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            // The type is resolved by its assembly-qualified name. The false argument makes an
            // unknown name give null instead of an exception, and the check below then reports it
            // as not allowed.
            Type type = Type.GetType(typeName + ", " + assemblyName, false);

            if (type == null || !IsAllowed(type)) throw new SerializationException("Type not allowed: " + typeName);

            return type;
        }

        /// <summary>
        /// The check is recursive. int[] is judged by int, and Dictionary&lt;int, object&gt; by
        /// int, by object and then by the open Dictionary&lt;,&gt; definition, so a single
        /// disallowed argument rejects the whole type.
        /// </summary>
        static bool IsAllowed(Type type)
        {
            if (type.IsArray) return IsAllowed(type.GetElementType());

            if (type.IsGenericType && !type.IsGenericTypeDefinition)
            {
                foreach (Type argument in type.GetGenericArguments()) if (!IsAllowed(argument)) return false;
                type = type.GetGenericTypeDefinition();
            }

            // Types from this assembly, SqlData and SqlRow among them, are admitted outright.
            if (type.Assembly == typeof(SqlData).Assembly) return true;
            // Anything outside the core library that defines object is refused, whatever its
            // namespace.
            if (type.Assembly != typeof(object).Assembly) return false;
            // DelegateSerializationHolder is named explicitly because it sits in the System
            // namespace and is not itself a Delegate, so the namespace test alone would pass it.
            if (typeof(Delegate).IsAssignableFrom(type) || type.FullName == "System.DelegateSerializationHolder") return false;

            // Only these two exact namespaces are admitted, not nested ones such as System.IO.
            return type.Namespace == "System" || type.Namespace == "System.Collections.Generic";
        }
    }

    /// <summary>
    /// Holds one result row: each value and its name share a zero-based position key across two
    /// parallel dictionaries.
    /// </summary>
    [Serializable()]
    class SqlRow
    {
        Dictionary<int, object> _sqlDataIndex = new Dictionary<int, object>();
        Dictionary<int, string> _sqlColumnIndex = new Dictionary<int, string>();

        internal SqlRow()
        {
        }

        internal void AddSqlData(string columnName, object data)
        {
            // Count is read before the Add, so the first column gets key 0 and the next gets 1;
            // the name is then stored under Count - 1, the same key. Keeping both Adds together
            // keeps the two dictionaries aligned.
            _sqlDataIndex.Add(_sqlDataIndex.Count, data);
            _sqlColumnIndex.Add(_sqlDataIndex.Count - 1, columnName.ToLower());
        }

        internal int ColumnCount
        {
            get { return _sqlDataIndex.Count; }
        }

        internal bool ContainsColumn(string columnName)
        {
            return _sqlColumnIndex.ContainsValue(columnName.ToLower());
        }

        /// <summary>
        /// Searches the names one by one and gives -1 when the name is absent, which is why
        /// GetValue checks ContainsColumn first.
        /// </summary>
        int ColumnNumber(string columnName)
        {
            foreach (KeyValuePair<int, string> keyValuePair in _sqlColumnIndex) if (keyValuePair.Value == columnName.ToLower()) return keyValuePair.Key;
            return -1;
        }

        #region Value Get
        /// <summary>
        /// Names are looked up lowercased, as they are stored, so case doesn't matter.
        /// </summary>
        internal object GetValue(string columnName)
        {
            // Checking ContainsColumn first keeps the -1 from ColumnNumber away from the indexer,
            // which would throw KeyNotFoundException.
            if(ContainsColumn(columnName.ToLower())) return _sqlDataIndex[ColumnNumber(columnName)];

            return null;
        }

        /// <summary>
        /// A position that was never added, such as 5 in a three-column row, gives null.
        /// </summary>
        internal object GetValue(int columnNumber)
        {
            if (_sqlColumnIndex.ContainsKey(columnNumber)) return _sqlDataIndex[columnNumber];

            return null;
        }

        internal string GetString(string columnName)
        {
            return GetValue(columnName).ToString();
        }

        internal string GetString(int columnNumber)
        {
            return GetValue(columnNumber).ToString();
        }

        internal string GetColumnName(int column)
        {
            if (_sqlColumnIndex.ContainsKey(column)) return _sqlColumnIndex[column];

            return null;
        }

        internal List<string> GetColumnNames
        {
            get
            {
                List<string> returnValue = new List<string>();

                foreach (KeyValuePair<int, string> keyValuePair in _sqlColumnIndex)
                {
                    returnValue.Add(keyValuePair.Value);
                }

                return returnValue;
            }
        }
        #endregion
    }
}
