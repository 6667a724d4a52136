namespace Sage.Data
{
	using System;
	using System.Data;
	using System.Data.SqlClient;
	using System.Data.OleDb;
	using System.IO;
	using System.Collections;
	using _tls = Sage.Data.CRE;
	using Syncfusion.Windows.Forms.Grid;

	/// <summary>
	/// Keeps one connection per ConnectionType. Connect must have opened the connection for a type
	/// before the list and schema methods use it, or they dereference null.
	/// </summary>
	public class BinderEngine
	{
		public enum ConnectionType
		{
            /// <summary>
            /// The sql server
            /// </summary>
            SQLServer, 
            /// <summary>
            /// The ole database
            /// </summary>
            OleDb, 
            /// <summary>
            /// The timberline
            /// </summary>
            Timberline
		}
		private IDbConnection _oleDbConnection;
		private IDbConnection _tsdbConnection;
		private IDbConnection _sqlConnection;
		private string _uid = "";
		private string _pwd = "";
		private string _connectionType = "";
		private string _dbq = "";
		private string _server = "";
		/// <summary>
		/// Chooses which Timberline stored procedures GetColumns and UpdateList call. Data is the
		/// default.
		/// </summary>
		public enum DataMode
		{
			System,
			Data
		}

		DataMode _mode = DataMode.Data;
		/// <summary>
		/// Gets or sets the mode.
		/// </summary>
		/// <value>The mode.</value>
		public DataMode Mode
		{
			get { return _mode;}
			set { _mode = value; }
		}

		/// <summary>
		/// Gets or sets the TS database connection.
		/// </summary>
		/// <value>The TS database connection.</value>
		public IDbConnection TSDbConnection
		{
			get { return _tsdbConnection; }
			set { _tsdbConnection = value; }
		}

        /// <summary>
        /// Gets or sets the OLEDB connection.
        /// </summary>
        /// <value>The OLEDB connection.</value>
		public System.Data.IDbConnection OLEDBConnection
		{
			get { return _oleDbConnection; }
			set { _oleDbConnection = value; }
		}

        /// <summary>
        /// Gets or sets the SQL connection.
        /// </summary>
        /// <value>The SQL connection.</value>
		public System.Data.IDbConnection SQLConnection
		{
			get { return _sqlConnection; }
			set { _sqlConnection = value; }
		}

		/// <summary>
		/// Gets or sets the user.
		/// </summary>
		/// <value>The user.</value>
		public string User
		{
			get { return _uid; }
			set { _uid = value; }
		}

		/// <summary>
		/// Gets or sets the password.
		/// </summary>
		/// <value>The password.</value>
		public string Password
		{
			get { return _pwd; }
			set { _pwd = value; }
		}

		/// <summary>
		/// Gets or sets the type of the connection.
		/// </summary>
		/// <value>The type of the connection.</value>
		public string connectionType
		{
			get { return _connectionType; }
			set { _connectionType = value; }
		}

		/// <summary>
		/// Gets or sets the database.
		/// </summary>
		/// <value>The database.</value>
		public string Database
		{
			get { return _dbq; }
			set { _dbq = value; }
		}

		/// <summary>
		/// Gets or sets the server.
		/// </summary>
		/// <value>The server.</value>
		public string Server
		{
			get { return _server; }
			set { _server = value; }
		}

		/// <summary>
		/// Disconnects the specified type.
		/// </summary>
		/// <param name="type">The type.</param>
		public void Disconnect(ConnectionType type)
		{
			// Credentials and locations are cleared for every type, not just the one being closed,
			// so these properties read empty while other connections stay open.
			_uid = "";
			_pwd = "";
			_server = "";
			_dbq = "";
			switch(type)
			{
				case ConnectionType.SQLServer:
					if(SQLConnection != null)
						SQLConnection.Close();
					SQLConnection = null;
					break;
				case ConnectionType.Timberline:
					if(TSDbConnection != null)
						TSDbConnection.Close();
					TSDbConnection = null;
					break;
				case ConnectionType.OleDb:
					if(OLEDBConnection != null)
						OLEDBConnection.Close();
					OLEDBConnection = null;
					break;
			}
		}

		/// <summary>
		/// Connects the specified type.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <param name="userId">The user id.</param>
		/// <param name="password">The password.</param>
		/// <param name="connectionType">Type of the connection.</param>
		/// <param name="server">The server.</param>
		/// <param name="databaseLocation">The database location.</param>
		/// <exception cref="System.ArgumentException">database cannot be empty.</exception>
		/// <exception cref="ArgumentException">database cannot be empty.</exception>
		public void Connect(ConnectionType type, string userId, string password, string connectionType, string server, string databaseLocation)
		{
			// A null databaseLocation throws NullReferenceException here rather than
			// ArgumentException. Nothing has been changed yet when either exception is thrown.
			if(databaseLocation.Length == 0)
				throw new ArgumentException("database cannot be empty.");

			// The fields are set before Open. If Open throws, they keep the new values and the
			// property keeps the unopened connection.
			_uid = userId;
			_pwd = password;
			_connectionType = connectionType;
			_server = server;
			_dbq = databaseLocation;
			switch(type)
			{
				case ConnectionType.SQLServer:
					// The previous connection of this type is closed before being replaced, so
					// repeated Connect calls leave at most one open.
					if(SQLConnection != null)
						SQLConnection.Close();

					// A non-empty user id selects SQL authentication, while an empty one uses
					// Windows integrated security and ignores the password. For example, server
					// "db1" and location "Jobs" give "Integrated Security=SSPI;Data
					// Source=db1;Initial Catalog=Jobs;".
					if(_uid.Length > 0)
						SQLConnection = new SqlConnection(string.Format("UID={1};PWD={2};Data Source={0};Initial Catalog={3};", server, userId, password, databaseLocation));
					else
						SQLConnection = new SqlConnection(string.Format("Integrated Security=SSPI;Data Source={0};Initial Catalog={1};", server, databaseLocation));
					SQLConnection.Open();
					break;
				case ConnectionType.Timberline:
					if(TSDbConnection != null)
						TSDbConnection.Close();

					TSDbConnection = new _tls.tsDbConnection();
					// The placeholders are positional: {0} location, {1} connectionType as
					// Provider, {2} user, {3} password, {4} devid.
					TSDbConnection.ConnectionString = string.Format("devid={4};dbq={0};Provider={1};uid={2};pwd={3};", databaseLocation, connectionType, userId, password, "{DEVELOPER-ID-PLACEHOLDER}");
					TSDbConnection.Open();
					break;
				case ConnectionType.OleDb:
					if(OLEDBConnection != null)
						OLEDBConnection.Close();

					// For OLE DB, connectionType is used as the provider name.
					OLEDBConnection = new OleDbConnection(string.Format("Provider={0};Data Source={1};User ID={2};Password={3};", connectionType, databaseLocation, userId, password));
					OLEDBConnection.Open();
					break;
			}

		}

		/// <summary>
		/// Gets the columns.
		/// </summary>
		/// <param name="tableName">Name of the table.</param>
		/// <param name="type">The type.</param>
		/// <param name="addTable">if set to <c>true</c> [add table].</param>
		/// <returns>System.String[].</returns>
		public string[] GetColumns(string tableName, ConnectionType type, bool addTable)
		{
			ArrayList list = new ArrayList();
			switch(type)
			{
				case ConnectionType.SQLServer:
					SqlCommand cmd = (SqlCommand)SQLConnection.CreateCommand();
					cmd.Parameters.AddWithValue("@table_name", tableName);
					// sp_columns returns the column name in ordinal 3. With addTable, "Name" in
					// table "Job" becomes "Job.Name".
					ExecuteCommand(cmd, "sp_columns", 3, list, (addTable ? tableName + "." : ""));
					break;
				case ConnectionType.Timberline:
					// System mode calls sp_getFieldDefinitions, and Data mode calls
					// sp_getSchemaData with @Type "SYSTEM". Both read ordinal 0.
					if(Mode == DataMode.System)
					{
						_tls.tsDbCommand tscmd = (_tls.tsDbCommand)TSDbConnection.CreateCommand();
						tscmd.Parameters.Add(new _tls.tsDbDataParameter("@TableName", tableName));
						ExecuteCommand(tscmd, "sp_getFieldDefinitions",0, list, (addTable ? tableName + "." : ""));
					}
					else
					{
						_tls.tsDbCommand tscmd = (_tls.tsDbCommand)TSDbConnection.CreateCommand();
						tscmd.Parameters.Add(new _tls.tsDbDataParameter("@TableName", tableName));
						tscmd.Parameters.Add(new _tls.tsDbDataParameter("@Type", "SYSTEM"));
						ExecuteCommand(tscmd, "sp_getSchemaData",0, list, (addTable ? tableName + "." : ""));
					}
					break;
				case ConnectionType.OleDb:
					OleDbConnection oleconn = (OleDbConnection)OLEDBConnection;
					// The restrictions are catalog, schema, table and column, so only tableName
					// filters. In the result, row[3] is COLUMN_NAME.
					DataTable dt = oleconn.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new object[] {null, null, tableName, null});
					foreach(DataRow row in dt.Rows)
						list.Add((addTable ? tableName + "." : "") + (row[3]).ToString());
					break;
			}

			return (string[])list.ToArray(typeof(System.String));
		}


		/// <summary>
		/// Gets the databases.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <param name="list">The list.</param>
		public void GetDatabases(ConnectionType type, IList list)
		{
			// Only SQL Server lists databases. For other types the list is left unchanged.
			if(type != ConnectionType.SQLServer) 
				return;
			SqlCommand cmd = (SqlCommand)SQLConnection.CreateCommand();
			cmd.CommandText = "sp_databases";
			cmd.CommandType = CommandType.StoredProcedure;

			IDataReader reader = cmd.ExecuteReader();
			while (reader.Read()) 
			{
				// Names are appended and the list is never cleared here.
				list.Add (reader.GetString (0));
			}

			reader.Close();
		}
		/// <summary>
		/// Updates the list.
		/// </summary>
		/// <param name="list">The list.</param>
		/// <param name="type">The type.</param>
		public void UpdateList(IList list, ConnectionType type)
		{
			// Table names are appended without clearing the list, so calling twice with the same
			// list duplicates every entry.
			switch(type)
			{
				case ConnectionType.SQLServer:
					SqlCommand cmd = (SqlCommand)SQLConnection.CreateCommand();
					cmd.Parameters.AddWithValue("@table_type", "'TABLE'");
					// sp_tables returns the table name in ordinal 2.
					ExecuteCommand(cmd, "sp_tables", 2, list, "");
					break;
				case ConnectionType.Timberline:
					IDbCommand tscmd = TSDbConnection.CreateCommand();
					if(Mode == DataMode.System)
						ExecuteCommand(tscmd,"sp_getTableNames",0, list, "");
					else
						ExecuteCommand(tscmd,"sp_getDataTableNames",0, list, "");
					break;
				case ConnectionType.OleDb:
					OleDbConnection oleconn = (OleDbConnection)OLEDBConnection;
                    // Restriction index 3 is TABLE_TYPE, and row[2] is TABLE_NAME.
                    DataTable dt = oleconn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" });
					foreach(DataRow row in dt.Rows)
						list.Add(row[2].ToString());
					break;
			}
		}

		#region _schema

		/// <summary>
		/// Updates the specified type.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <param name="queryText">The query text.</param>
		/// <param name="componentGenerator">The component generator.</param>
		/// <param name="binderObject">The binder object.</param>
		public void Update(BinderEngine.ConnectionType type, string queryText, IGenerateBoundComponents componentGenerator, BinderBase binderObject)
		{
			DataTable dt = null;
			switch(type)
			{
				case ConnectionType.SQLServer:
					// The SQL Server path parses queryText and reads per-table schema over
					// SQLConnection.
					dt = GetTimberlineOfficeSchema(queryText);
					break;
				case ConnectionType.Timberline:
					dt = GetTimberlineSchema(queryText);
					break;
				case ConnectionType.OleDb:
					dt = GetSchema(OLEDBConnection.CreateCommand(), queryText);
					break;
			}
			// The engine is passed along so the generator can use its connections and helpers such
			// as NumericComponent.
			componentGenerator.Generate(dt, this, binderObject);
		}

		/// <summary>
		/// Executes the command.
		/// </summary>
		/// <param name="command">The command.</param>
		/// <param name="commandName">Name of the command.</param>
		/// <param name="index">The index.</param>
		/// <param name="list">The list.</param>
		/// <param name="prepend">The prepend.</param>
		private void ExecuteCommand(IDbCommand command, string commandName, int index, IList list, string prepend)
		{
			// Only CommandText and CommandType are overwritten, so parameters the caller added are
			// kept. GetString throws if a value in that ordinal is NULL or not a string.
			command.CommandText = commandName;
			command.CommandType = CommandType.StoredProcedure;

			IDataReader reader = command.ExecuteReader();
			while (reader.Read()) 
				list.Add(prepend + reader.GetString (index));
			reader.Close();
		} // end of void ExecuteCommand(

		#endregion

		/// <summary>
		/// Copies the file.
		/// </summary>
		/// <param name="source">The source.</param>
		/// <param name="target">The target.</param>
		/// <param name="file">The @file.</param>
		private void CopyFile(string source, string target, string file)
		{
			try
			{
				// An existing target file is not overwritten. That failure, and every other
				// exception from the copy, is ignored.
				File.Copy(Path.Combine(source, file), Path.Combine(target, file), false);
			}
			catch{}
		}


		/// <summary>
		/// Cleans the name.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <returns>System.String.</returns>
		public string CleanName(string name)
		{
			// For example, "Amt.Due?" becomes "Amt_Dueqmark". The two replacements cannot affect
			// each other.
			name = name.Replace("?", "qmark");  
			name = name.Replace(".", "_");  

			return name;
		}

		/// <summary>
		/// Gets the timberline office schema.
		/// </summary>
		/// <param name="queryText">The query text.</param>
		/// <returns>DataTable.</returns>
		public DataTable GetTimberlineOfficeSchema(string queryText)
		{
			// The query is wrapped in a dummy procedure so the parser accepts it. Only the first
			// parsed element is used, and it must be a StoredProcedure.
			Sage.Data.CRE.xSQLController xss = new Sage.Data.CRE.xSQLController();
			ArrayList schema = xss.Parse(string.Format("create procedure temp () as {0}", queryText));
			Sage.Data.CRE.StoredProcedure sp = (Sage.Data.CRE.StoredProcedure)schema[0];
			// With more than one table, names are qualified as "table.column" to match
			// SelectFields, for example "Job.Name". With a single table they stay bare.
			bool multitables = sp.TableNames.Count > 1;
			DataTable mergedTbl = null;
			foreach(string table in sp.TableNames)
			{
				IDbCommand cmd = SQLConnection.CreateCommand();
				cmd.CommandText = "sp_getSchemaData";
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@TableName", table));
				DataTable schematbl = new DataTable();
				SqlDataAdapter adapter = new SqlDataAdapter(cmd as SqlCommand);
				adapter.Fill(schematbl);
				// ListData is replaced by a DataSet-typed column so each row can hold its list
				// items. Any values the fill put in it are discarded.
				schematbl.Columns.Remove("ListData");
				schematbl.Columns.Add("ListData", typeof(DataSet));

				ArrayList rows = new ArrayList();
				// Unselected rows are collected here and removed after the loop, because removing
				// them during foreach would break the enumeration.
				foreach(DataRow dr in schematbl.Rows)
				{
					string columnName = string.Format("{0}{2}{1}", (multitables ? table : ""), dr["ColumnName"], (multitables ? "." : ""));
					if(!sp.SelectFields.Contains(columnName))
					{
						rows.Add(dr);
						continue;
					}
					dr["ColumnName"] = columnName;
                   
					// One extra query per selected column fetches its en-us list items.
					cmd = SQLConnection.CreateCommand();
					cmd.CommandText = "GetAlphaListItemsByTableAndField";
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@TableName", table));
					cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@FieldName", columnName));
					cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@LanguageCode", "en-us"));
			
					DataSet listdata = new DataSet();
					adapter = new SqlDataAdapter(cmd as SqlCommand);
					adapter.Fill(listdata);
					dr["ListData"] = listdata;
				}
				foreach(DataRow dr in rows)
					schematbl.Rows.Remove(dr);

				// The first table becomes the result. Later rows are copied by ItemArray, since a
				// DataRow cannot belong to two tables, and they must match the first table's
				// column layout. When no tables are parsed, null is returned.
				if(mergedTbl == null) mergedTbl = schematbl;
				else
				{
					foreach(DataRow dr in schematbl.Rows)
						mergedTbl.Rows.Add(dr.ItemArray);
				}
			}
			
			return mergedTbl;
		}

		/// <summary>
		/// Gets the timberline schema.
		/// </summary>
		/// <param name="queryText">The query text.</param>
		/// <returns>DataTable.</returns>
		private DataTable GetTimberlineSchema(string queryText)
		{
			Sage.Data.CRE.xSQLController xss = new Sage.Data.CRE.xSQLController();
			ArrayList schema = xss.Parse(string.Format("create procedure temp () as {0}", queryText));
			Sage.Data.CRE.StoredProcedure sp = (Sage.Data.CRE.StoredProcedure)schema[0];
			bool multitables = sp.TableNames.Count > 1;
			DataTable mergedTbl = null;
			foreach(string table in sp.TableNames)
			{
				_tls.tsDbCommand cmd = (_tls.tsDbCommand)TSDbConnection.CreateCommand();
				cmd.CommandText = "sp_getSchemaData";
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.Parameters.Add(new _tls.tsDbDataParameter("@TableName", table));
				cmd.Parameters.Add(new _tls.tsDbDataParameter("@Type", "SYSTEM"));
				int rc = 0;
				// Only the first table of the returned DataSet is read.
				DataSet ds = (DataSet)cmd.Execute(out rc);
				DataTable dt = ds.Tables[0];
				ArrayList rows = new ArrayList();
				foreach(DataRow dr in dt.Rows)
				{
					string columnName = string.Format("{0}{2}{1}", (multitables ? table : ""), dr["ColumnName"], (multitables ? "." : ""));
					if(!sp.SelectFields.Contains(columnName))
					{
						rows.Add(dr);
						continue;
					}
					dr["ColumnName"] = columnName;
				}
				foreach(DataRow dr in rows)
					dt.Rows.Remove(dr);
				if(mergedTbl == null) mergedTbl = ds.Tables[0];
				else
				{
					foreach(DataRow dr in dt.Rows)
						mergedTbl.Rows.Add(dr.ItemArray);
				}
			}
			return mergedTbl;
		}


		/// <summary>
		/// Gets the schema.
		/// </summary>
		/// <param name="command">The command.</param>
		/// <param name="queryText">The query text.</param>
		/// <returns>DataTable.</returns>
		private DataTable GetSchema(IDbCommand command, string queryText)
		{
			command.CommandText = queryText;
			command.CommandType = CommandType.Text;
			IDataReader reader = command.ExecuteReader(CommandBehavior.KeyInfo);
			// The result has one row per result column, describing it; no data rows are returned.
			return reader.GetSchemaTable();
		}
		/// <summary>
		/// Numerics the component.
		/// </summary>
		/// <param name="info">The information.</param>
		/// <param name="type">The type.</param>
		public void NumericComponent(GridStyleInfo info, string type)
		{
			// type must be a name Type.GetType resolves, such as "System.Int32", and that type
			// must have public static MaxValue and MinValue fields. For "System.Int32" the range
			// is -2147483648 to 2147483647.
			Type t = Type.GetType(type);
			info.ValidateValue.NumberRequired = true;
			info.ValidateValue.Maximum = (double)Convert.ChangeType(t.GetField("MaxValue").GetValue(t), typeof(double));

			info.ValidateValue.Minimum = (double)Convert.ChangeType(t.GetField("MinValue").GetValue(t), typeof(double));
		}

	}
}
