// An example caller: does with the library what a control or grid binder does.
// Usage: Example.exe <DBMS> <server> <database> <query> [user] [password] [provider]
namespace Example
{
	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.Data;
	using Sage.Data;
	using Syncfusion.Windows.Forms.Grid;

	/// <summary>
	/// Prints each schema row that the engine hands it.
	/// </summary>
	public class PrintingGenerator : IGenerateBoundComponents
	{
		/// <summary>
		/// Writes one line per row of the schema table it is handed: the name passed through
		/// engine.CleanName, the DataType text, any list items, and, for numeric types, the range
		/// that engine.NumericComponent sets on a fresh GridStyleInfo.
		/// </summary>
		public void Generate(DataTable table, BinderEngine engine, BinderBase binderObject)
		{
			Console.WriteLine("Generated for {0} {1}:", binderObject.DBMS, binderObject.DatabaseLocation);
			foreach(DataRow row in table.Rows)
			{
				string type = row["DataType"].ToString();
				Console.Write("  {0} {1}", engine.CleanName(row["ColumnName"].ToString()), type);
				// The ListData column may be missing, and the as cast gives null for DBNull, so
				// such rows print no list; only the first field of each row of the first table is
				// listed.
				DataSet listData = table.Columns.Contains("ListData") ? row["ListData"] as DataSet : null;
				if(listData != null && listData.Tables.Count > 0 && listData.Tables[0].Rows.Count > 0)
				{
					ArrayList items = new ArrayList();
					foreach(DataRow item in listData.Tables[0].Rows)
						items.Add(item[0].ToString());
					Console.Write(" list: " + string.Join(", ", (string[])items.ToArray(typeof(string))));
				}
				// A name such as System.Int16 resolves to TypeCode.Int16, which lies inside the
				// SByte to Decimal span, so a range is printed; Boolean, Char, String and DateTime
				// fall outside it, and an unresolved name gives null, which GetTypeCode maps to
				// Empty.
				TypeCode code = Type.GetTypeCode(Type.GetType(type));
				if(code >= TypeCode.SByte && code <= TypeCode.Decimal)
				{
					GridStyleInfo info = new GridStyleInfo();
					engine.NumericComponent(info, type);
					Console.Write(" range: {0} .. {1}", info.ValidateValue.Minimum, info.ValidateValue.Maximum);
				}
				Console.WriteLine();
			}
		}
	}

	public class Program
	{
		public static int Main(string[] args)
		{
			// User, password and provider are optional and default to empty strings.
			if(args.Length < 4)
			{
				Console.Error.WriteLine("usage: Example.exe <SQLServer|Timberline|OleDb> <server> <database> <query> [user] [password] [provider]");
				return 2;
			}
			try
			{
				Container components = new Container();
				BinderBase binder = new BinderBase(components);
				binder.DBMS = args[0];
				binder.Server = args[1];
				binder.DatabaseLocation = args[2];
				binder.UserId = args.Length > 4 ? args[4] : "";
				binder.Password = args.Length > 5 ? args[5] : "";
				binder.ConnectionType = args.Length > 6 ? args[6] : "";

				// The DBMS text is matched to the enum ignoring case, so sqlserver works; an
				// unknown name throws, which the catch below reports with exit code 1.
				BinderEngine.ConnectionType type = (BinderEngine.ConnectionType)Enum.Parse(typeof(BinderEngine.ConnectionType), binder.DBMS, true);
				BinderEngine engine = new BinderEngine();
				engine.Connect(type, binder.UserId, binder.Password, binder.ConnectionType, binder.Server, binder.DatabaseLocation);
				ArrayList databases = new ArrayList();
				engine.GetDatabases(type, databases);
				Console.WriteLine("Databases: " + string.Join(", ", (string[])databases.ToArray(typeof(string))));
				ArrayList tables = new ArrayList();
				engine.UpdateList(tables, type);
				foreach(string table in tables)
					Console.WriteLine("Table {0}: {1}", table, string.Join(", ", engine.GetColumns(table, type, true)));
				engine.Update(type, args[3], new PrintingGenerator(), binder);
				engine.Disconnect(type);
				components.Dispose();
				return 0;
			}
			catch(Exception e)
			{
				Console.Error.WriteLine(e.Message);
				return 1;
			}
		}
	}
}
