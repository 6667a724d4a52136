// Stand-in for Sage.Data.CRE, Sage's Timberline data access (served by no registry).
// A Timberline database is a data folder (dbq); here a data folder holds one <Table>.csv file a table:
// first line Name:Type,... (Type a System type name), then one row a line, comma-separated, no quoting.
// The stored procedures that BinderEngine calls are answered from those files.
namespace Sage.Data.CRE
{
	using System;
	using System.Collections;
	using System.Data;
	using System.Data.Common;
	using System.Globalization;
	using System.IO;
	using System.Text.RegularExpressions;

	public class tsDbConnection : IDbConnection
	{
		private string _connectionString = "";
		private ConnectionState _state = ConnectionState.Closed;

		/// <summary>
		/// devid=...;dbq=folder;Provider=...;uid=...;pwd=...; devid, Provider, uid and pwd are taken, not judged.
		/// </summary>
		public string ConnectionString
		{
			get { return _connectionString; }
			set { _connectionString = value; }
		}

		/// <summary>
		/// The data folder (dbq).
		/// </summary>
		public string Database
		{
			get
			{
				DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
				builder.ConnectionString = _connectionString;
				return builder.ContainsKey("dbq") ? (string)builder["dbq"] : "";
			}
		}

		public int ConnectionTimeout { get { return 0; } }
		public ConnectionState State { get { return _state; } }

		public void Open()
		{
			if(!Directory.Exists(Database))
				throw new DirectoryNotFoundException("Timberline data folder not found: " + Database);
			_state = ConnectionState.Open;
		}

		public void Close() { _state = ConnectionState.Closed; }
		public void Dispose() { Close(); }
		public IDbCommand CreateCommand() { return new tsDbCommand(this); }
		public IDbTransaction BeginTransaction() { throw new NotSupportedException(); }
		public IDbTransaction BeginTransaction(IsolationLevel il) { throw new NotSupportedException(); }
		public void ChangeDatabase(string databaseName) { throw new NotSupportedException(); }
	}

	public class tsDbDataParameter : IDbDataParameter
	{
		public tsDbDataParameter(string name, object value)
		{
			ParameterName = name;
			Value = value;
		}

		public string ParameterName { get; set; }
		public object Value { get; set; }
		public DbType DbType { get; set; }
		public ParameterDirection Direction { get; set; }
		public bool IsNullable { get { return true; } }
		public string SourceColumn { get; set; }
		public DataRowVersion SourceVersion { get; set; }
		public byte Precision { get; set; }
		public byte Scale { get; set; }
		public int Size { get; set; }
	}

	public class tsDbParameterCollection : ArrayList, IDataParameterCollection
	{
		public object this[string parameterName]
		{
			get { return this[IndexOf(parameterName)]; }
			set { this[IndexOf(parameterName)] = value; }
		}

		public bool Contains(string parameterName) { return IndexOf(parameterName) >= 0; }
		public void RemoveAt(string parameterName) { RemoveAt(IndexOf(parameterName)); }

		public int IndexOf(string parameterName)
		{
			for(int i = 0; i < Count; i++)
				if(string.Compare(((IDataParameter)this[i]).ParameterName, parameterName, true) == 0)
					return i;
			return -1;
		}
	}

	public class tsDbCommand : IDbCommand
	{
		private tsDbConnection _connection;
		private tsDbParameterCollection _parameters = new tsDbParameterCollection();

		public tsDbCommand(tsDbConnection connection)
		{
			_connection = connection;
		}

		public string CommandText { get; set; }
		public CommandType CommandType { get; set; }
		public int CommandTimeout { get; set; }
		public IDbConnection Connection { get { return _connection; } set { _connection = (tsDbConnection)value; } }
		public IDataParameterCollection Parameters { get { return _parameters; } }
		public IDbTransaction Transaction { get; set; }
		public UpdateRowSource UpdatedRowSource { get; set; }

		/// <summary>
		/// Runs the stored procedure named by CommandText against the data folder.
		/// </summary>
		/// <param name="rc">The row count of the result.</param>
		/// <returns>A DataSet of one table.</returns>
		public DataSet Execute(out int rc)
		{
			string folder = _connection.Database;
			DataTable result = new DataTable("Result");
			switch(CommandText)
			{
				case "sp_getTableNames":
				case "sp_getDataTableNames":
					result.Columns.Add("TableName");
					string[] files = Directory.GetFiles(folder, "*.csv");
					Array.Sort(files);
					foreach(string file in files)
						result.Rows.Add(Path.GetFileNameWithoutExtension(file));
					break;
				case "sp_getFieldDefinitions":
					result.Columns.Add("FieldName");
					foreach(DataColumn column in LoadTable(folder, Parameter("@TableName")).Columns)
						result.Rows.Add(column.ColumnName);
					break;
				case "sp_getSchemaData":
					result.Columns.Add("ColumnName");
					result.Columns.Add("DataType");
					result.Columns.Add("ListData", typeof(DataSet));
					foreach(DataColumn column in LoadTable(folder, Parameter("@TableName")).Columns)
						result.Rows.Add(column.ColumnName, column.DataType.FullName, null);
					break;
				default:
					throw new InvalidOperationException("Unknown stored procedure: " + CommandText);
			}
			DataSet ds = new DataSet();
			ds.Tables.Add(result);
			rc = result.Rows.Count;
			return ds;
		}

		/// <summary>
		/// Reads the table of a data folder from its CSV file.
		/// </summary>
		internal static DataTable LoadTable(string folder, string table)
		{
			string path = Path.Combine(folder, table + ".csv");
			if(!File.Exists(path))
				throw new ArgumentException("Table not found: " + table);
			string[] lines = File.ReadAllLines(path);
			DataTable dt = new DataTable(table);
			dt.Locale = CultureInfo.InvariantCulture;
			foreach(string header in lines[0].Split(','))
			{
				string[] parts = header.Split(':');
				dt.Columns.Add(parts[0], Type.GetType("System." + parts[1], true));
			}
			for(int i = 1; i < lines.Length; i++)
				if(lines[i].Length > 0)
					dt.Rows.Add(lines[i].Split(','));
			return dt;
		}

		private string Parameter(string name)
		{
			if(!_parameters.Contains(name))
				throw new ArgumentException(CommandText + " needs the parameter " + name);
			return (string)((IDataParameter)_parameters[name]).Value;
		}

		public IDataReader ExecuteReader()
		{
			int rc;
			return Execute(out rc).Tables[0].CreateDataReader();
		}

		public IDataReader ExecuteReader(CommandBehavior behavior) { return ExecuteReader(); }
		public int ExecuteNonQuery() { throw new NotSupportedException(); }
		public object ExecuteScalar() { throw new NotSupportedException(); }
		public IDbDataParameter CreateParameter() { return new tsDbDataParameter("", null); }
		public void Prepare() { }
		public void Cancel() { }
		public void Dispose() { }
	}

	public class StoredProcedure
	{
		public ArrayList TableNames = new ArrayList();
		public ArrayList SelectFields = new ArrayList();
	}

	public class xSQLController
	{
		private static Regex _procedure = new Regex(@"^\s*create\s+procedure\s+\w+\s*\(.*?\)\s*as\s+select\s+(.+?)\s+from\s+(.+?)(\s+(where|order\s+by)\s.*)?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

		/// <summary>
		/// Parses "create procedure NAME (...) as SELECT f1, f2 FROM t1, t2 [WHERE ...|ORDER BY ...]".
		/// </summary>
		/// <returns>An ArrayList holding one StoredProcedure.</returns>
		public ArrayList Parse(string text)
		{
			Match match = _procedure.Match(text.Trim());
			if(!match.Success)
				throw new ArgumentException("Not a 'create procedure NAME (...) as SELECT ... FROM ...' statement: " + text);
			StoredProcedure sp = new StoredProcedure();
			foreach(string field in match.Groups[1].Value.Split(','))
				sp.SelectFields.Add(field.Trim());
			foreach(string table in match.Groups[2].Value.Split(','))
				sp.TableNames.Add(table.Trim());
			ArrayList list = new ArrayList();
			list.Add(sp);
			return list;
		}
	}
}
