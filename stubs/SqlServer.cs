// Stand-in for SQL Server (a server these machines lack): speaks just enough TDS on 127.0.0.1 for
// System.Data.SqlClient to run BinderEngine's SQL Server calls. Each subfolder of the data folder is a
// database, read through the Sage.Data.CRE stand-in. Any SQL login is taken (there is no user store);
// Integrated Security (SSPI) is not served.
// Usage: Stubs.exe <data folder> <port>
namespace Stubs
{
	using System;
	using System.Collections;
	using System.Data;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;
	using System.Threading;
	using Sage.Data.CRE;

	public class SqlServer
	{
		private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		/// <summary>
		/// PRELOGIN reply: VERSION 14.0.1000, ENCRYPTION not supported.
		/// </summary>
		private static readonly byte[] PreloginReply = { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 0x0E, 0x00, 0x03, 0xE8, 0x00, 0x00, 0x02 };

		public static void Main(string[] args)
		{
			if(args.Length != 2)
			{
				Console.Error.WriteLine("usage: Stubs.exe <data folder> <port>");
				Environment.Exit(2);
			}
			Start(args[0], int.Parse(args[1]));
			Console.WriteLine("SQL Server stand-in serving {0} on 127.0.0.1,{1}", Path.GetFullPath(args[0]), args[1]);
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>
		/// Listens on 127.0.0.1 (port 0: a free one) and serves each connection on a thread of its own,
		/// until the listener is stopped.
		/// </summary>
		public static TcpListener Start(string dataFolder, int port)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Thread accept = new Thread(delegate()
			{
				try
				{
					while(true)
					{
						TcpClient client = listener.AcceptTcpClient();
						Thread connection = new Thread(delegate() { Serve(client, dataFolder); });
						connection.IsBackground = true;
						connection.Start();
					}
				}
				catch(Exception) { } // the listener was stopped
			});
			accept.IsBackground = true;
			accept.Start();
			return listener;
		}

		private static void Serve(TcpClient client, string dataFolder)
		{
			using(client)
			{
				Stream stream = client.GetStream();
				string folder = null;
				int type;
				byte[] message;
				try
				{
					while((message = ReadMessage(stream, out type)) != null)
					{
						MemoryStream reply = new MemoryStream();
						BinaryWriter w = new BinaryWriter(reply);
						switch(type)
						{
							case 0x12:
								w.Write(PreloginReply);
								break;
							case 0x10:
								string database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), 2 * BitConverter.ToUInt16(message, 70));
								folder = Path.Combine(dataFolder, database);
								// An empty database name gets error 4060 here, whereas SQL Server
								// would open the login's default database.
								if(database.Length > 0 && Directory.Exists(folder))
									WriteLoginAck(w);
								else
									WriteError(w, 4060, "Cannot open database \"" + database + "\" requested by the login.");
								break;
							case 0x03:
								try
								{
									WriteTable(w, Call(dataFolder, folder, message));
								}
								catch(Exception e)
								{
									WriteError(w, 50000, e.Message);
								}
								break;
							// Any other message type, a SQL batch among them, gets error 50000
							// here, whereas SQL Server would run a batch.
							default:
								WriteError(w, 50000, "TDS message type " + type + " is not served.");
								break;
						}
						WritePackets(stream, reply.ToArray());
					}
				}
				catch(IOException) { } // the client has gone
			}
		}

		/// <summary>
		/// Runs an RPC call: the procedure's result from the database's folder.
		/// </summary>
		private static DataTable Call(string dataFolder, string folder, byte[] p)
		{
			int pos = BitConverter.ToInt32(p, 0);
			int length = BitConverter.ToUInt16(p, pos);
			string procedure = Encoding.Unicode.GetString(p, pos + 2, 2 * length);
			pos += 2 + 2 * length + 2;
			Hashtable parameters = new Hashtable(StringComparer.OrdinalIgnoreCase);
			while(pos < p.Length)
			{
				string name = Encoding.Unicode.GetString(p, pos + 1, 2 * p[pos]);
				pos += 1 + 2 * p[pos] + 1;
				// Only nvarchar parameters are read here, while SQL Server accepts parameters of
				// any type.
				if(p[pos] != 0xE7)
					throw new NotSupportedException("Parameter " + name + ": only nvarchar is served.");
				int size = BitConverter.ToUInt16(p, pos + 8);
				pos += 10;
				if(size != 0xFFFF)
				{
					parameters[name] = Encoding.Unicode.GetString(p, pos, size);
					pos += size;
				}
			}

			string database = Path.GetFileName(folder);
			DataTable dt = new DataTable();
			switch(procedure)
			{
				case "sp_databases":
					AddColumns(dt, "DATABASE_NAME", "DATABASE_SIZE", "REMARKS");
					foreach(DirectoryInfo dir in new DirectoryInfo(dataFolder).GetDirectories().OrderBy(d => d.Name))
						dt.Rows.Add(dir.Name, dir.GetFiles().Sum(f => f.Length) / 1024, null);
					return dt;
				case "sp_tables":
					AddColumns(dt, "TABLE_QUALIFIER", "TABLE_OWNER", "TABLE_NAME", "TABLE_TYPE", "REMARKS");
					// SQL Server's sp_tables also lists views and matches @table_type against a
					// quoted list; here any value containing TABLE, or none, lists every CSV file
					// as a table, and other values list nothing.
					string tableType = (string)parameters["@table_type"];
					if(tableType == null || tableType.IndexOf("TABLE") >= 0)
						foreach(DataRow row in Timberline(folder, "sp_getTableNames", null).Rows)
							dt.Rows.Add(database, "dbo", row["TableName"], "TABLE", null);
					return dt;
				case "sp_columns":
					// SQL Server's sp_columns returns many more columns, such as DATA_TYPE,
					// PRECISION, LENGTH and NULLABLE; here there are five, and TYPE_NAME comes
					// from SqlTypeName.
					AddColumns(dt, "TABLE_QUALIFIER", "TABLE_OWNER", "TABLE_NAME", "COLUMN_NAME", "TYPE_NAME");
					string table = Required(parameters, procedure, "@table_name");
					foreach(DataRow row in Timberline(folder, "sp_getSchemaData", table).Rows)
						dt.Rows.Add(database, "dbo", table, row["ColumnName"], SqlTypeName((string)row["DataType"]));
					return dt;
				case "sp_getSchemaData":
					return Timberline(folder, procedure, Required(parameters, procedure, "@TableName"));
				case "GetAlphaListItemsByTableAndField":
					string field = Required(parameters, procedure, "@FieldName");
					field = field.Substring(field.LastIndexOf('.') + 1);
					DataTable data = tsDbCommand.LoadTable(folder, Required(parameters, procedure, "@TableName"));
					if(!data.Columns.Contains(field))
						throw new ArgumentException("Invalid column name '" + field + "'.");
					DataTable items = data.DefaultView.ToTable(true, field);
					items.Columns[0].ColumnName = "ListItem";
					return data.Columns[field].DataType == typeof(string) ? items : items.Clone();
				default:
					throw new ArgumentException("Could not find stored procedure '" + procedure + "'.");
			}
		}

		private static string Required(Hashtable parameters, string procedure, string name)
		{
			if(parameters[name] == null)
				throw new ArgumentException("Procedure or function '" + procedure + "' expects parameter '" + name + "', which was not supplied.");
			return (string)parameters[name];
		}

		private static void AddColumns(DataTable dt, params string[] names)
		{
			foreach(string name in names)
				dt.Columns.Add(name);
		}

		private static string SqlTypeName(string dataType)
		{
			switch(dataType)
			{
				case "System.String": return "nvarchar";
				case "System.Int32": return "int";
				// Other types get their lowercased short .NET name: System.Decimal gives decimal,
				// but System.Boolean gives boolean where SQL Server would say bit.
				default: return dataType.Substring(dataType.LastIndexOf('.') + 1).ToLower();
			}
		}

		/// <summary>
		/// Runs a procedure of the Sage.Data.CRE stand-in over a database's folder.
		/// </summary>
		private static DataTable Timberline(string folder, string procedure, string table)
		{
			tsDbConnection connection = new tsDbConnection();
			connection.ConnectionString = "dbq=" + folder;
			connection.Open();
			tsDbCommand cmd = (tsDbCommand)connection.CreateCommand();
			cmd.CommandText = procedure;
			cmd.CommandType = CommandType.StoredProcedure;
			if(table != null)
				cmd.Parameters.Add(new tsDbDataParameter("@TableName", table));
			int rc;
			return cmd.Execute(out rc).Tables[0];
		}

		private static void WriteLoginAck(BinaryWriter w)
		{
			w.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05 }); // ENVCHANGE collation
			w.Write(Collation);
			w.Write((byte)0);
			string program = "Stubs";
			w.Write((byte)0xAD); // LOGINACK
			w.Write((ushort)(10 + 2 * program.Length));
			w.Write((byte)1);
			w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
			w.Write((byte)program.Length);
			w.Write(Encoding.Unicode.GetBytes(program));
			w.Write(new byte[] { 0x0E, 0x00, 0x03, 0xE8 });
			WriteDone(w, 0, 0);
		}

		/// <summary>
		/// A result set, every column as nvarchar (values as text, NULL for DBNull).
		/// </summary>
		private static void WriteTable(BinaryWriter w, DataTable dt)
		{
			w.Write((byte)0x81); // COLMETADATA
			w.Write((ushort)dt.Columns.Count);
			foreach(DataColumn column in dt.Columns)
			{
				w.Write(0);
				w.Write((ushort)1);
				w.Write((byte)0xE7);
				w.Write((ushort)8000);
				w.Write(Collation);
				w.Write((byte)column.ColumnName.Length);
				w.Write(Encoding.Unicode.GetBytes(column.ColumnName));
			}
			foreach(DataRow row in dt.Rows)
			{
				w.Write((byte)0xD1); // ROW
				foreach(object value in row.ItemArray)
				{
					byte[] text = value == DBNull.Value ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
					w.Write((ushort)(text == null ? 0xFFFF : text.Length));
					if(text != null)
						w.Write(text);
				}
			}
			WriteDone(w, 0x10, dt.Rows.Count);
		}

		private static void WriteError(BinaryWriter w, int number, string message)
		{
			w.Write((byte)0xAA); // ERROR
			w.Write((ushort)(14 + 2 * message.Length));
			w.Write(number);
			w.Write((byte)1); // state
			w.Write((byte)16); // class
			w.Write((ushort)message.Length);
			w.Write(Encoding.Unicode.GetBytes(message));
			w.Write((byte)0); // server name
			w.Write((byte)0); // procedure name
			w.Write(0); // line
			WriteDone(w, 0x02, 0);
		}

		private static void WriteDone(BinaryWriter w, int status, long rows)
		{
			w.Write((byte)0xFD);
			w.Write((ushort)status);
			w.Write((ushort)0);
			w.Write(rows);
		}

		/// <summary>
		/// Reads the packets of one client message; null when the client has gone.
		/// </summary>
		private static byte[] ReadMessage(Stream stream, out int type)
		{
			MemoryStream payload = new MemoryStream();
			byte[] header = new byte[8];
			do
			{
				type = 0;
				if(!ReadFull(stream, header))
					return null;
				type = header[0];
				byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
				if(!ReadFull(stream, body))
					return null;
				payload.Write(body, 0, body.Length);
			} while((header[1] & 0x01) == 0);
			return payload.ToArray();
		}

		private static bool ReadFull(Stream stream, byte[] buffer)
		{
			int n;
			for(int read = 0; read < buffer.Length; read += n)
				if((n = stream.Read(buffer, read, buffer.Length - read)) <= 0)
					return false;
			return true;
		}

		/// <summary>
		/// Sends a reply in packets of at most 8000 bytes, the last with the end-of-message status.
		/// </summary>
		private static void WritePackets(Stream stream, byte[] reply)
		{
			int offset = 0;
			do
			{
				int size = Math.Min(reply.Length - offset, 8000 - 8);
				byte[] header = { 0x04, (byte)(offset + size == reply.Length ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, 1, 0 };
				stream.Write(header, 0, 8);
				stream.Write(reply, offset, size);
				offset += size;
			} while(offset < reply.Length);
		}
	}
}
