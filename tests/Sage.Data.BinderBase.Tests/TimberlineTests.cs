namespace Sage.Data.Tests
{
	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.Data;
	using System.IO;
	using Syncfusion.Windows.Forms.Grid;
	using Xunit;

	/// <summary>
	/// A generator of the test's own: keeps what Update hands it.
	/// </summary>
	public class RecordingGenerator : IGenerateBoundComponents
	{
		/// <summary>
		/// Each Generate call overwrites both fields, so after two Updates only the second table is
		/// seen.
		/// </summary>
		public DataTable Table;
		public BinderBase Binder;

		public void Generate(DataTable table, BinderEngine engine, BinderBase binderObject)
		{
			Table = table;
			Binder = binderObject;
		}

		public string[] ColumnNames()
		{
			ArrayList names = new ArrayList();
			foreach(DataRow row in Table.Rows)
				names.Add(row["ColumnName"]);
			return (string[])names.ToArray(typeof(string));
		}
	}

	public class TimberlineTests
	{
		/// <summary>
		/// stubs/data, found from the test assembly's folder (tests/X/bin/Debug/net48).
		/// </summary>
		public static readonly string DataFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/data"));

		private BinderEngine Connected(BinderEngine.DataMode mode)
		{
			BinderEngine engine = new BinderEngine();
			engine.Mode = mode;
			// For Timberline, user, password, provider and server are left empty, and the database
			// argument is the data folder itself.
			engine.Connect(BinderEngine.ConnectionType.Timberline, "", "", "", "", Path.Combine(DataFolder, "Sample"));
			return engine;
		}

		[Fact]
		public void DesignerConstructorAddsBinderToContainer()
		{
			Container container = new Container();
			BinderBase binder = new BinderBase(container);
			Assert.Same(binder, container.Components[0]);
		}

		[Fact]
		public void ConnectRefusesEmptyDatabaseAndDisconnectClears()
		{
			BinderEngine engine = new BinderEngine();
			Assert.Throws<ArgumentException>(() => engine.Connect(BinderEngine.ConnectionType.Timberline, "", "", "", "", ""));
			engine = Connected(BinderEngine.DataMode.Data);
			Assert.Equal(ConnectionState.Open, engine.TSDbConnection.State);
			// After Disconnect, Database, Server and User read as empty strings and TSDbConnection
			// is null.
			engine.Disconnect(BinderEngine.ConnectionType.Timberline);
			Assert.Equal("", engine.Database);
			Assert.Equal("", engine.Server);
			Assert.Equal("", engine.User);
			Assert.Null(engine.TSDbConnection);
		}

		[Theory]
		[InlineData(BinderEngine.DataMode.System)]
		[InlineData(BinderEngine.DataMode.Data)]
		public void UpdateListAndGetColumns(BinderEngine.DataMode mode)
		{
			BinderEngine engine = Connected(mode);
			ArrayList tables = new ArrayList();
			engine.UpdateList(tables, BinderEngine.ConnectionType.Timberline);
			Assert.Equal(new object[] { "Cost", "Job" }, tables.ToArray());
			// With true, column names are prefixed with their table, as in Job.JobNumber; with
			// false they are bare.
			Assert.Equal(new string[] { "Job.JobNumber", "Job.Description", "Job.Status" }, engine.GetColumns("Job", BinderEngine.ConnectionType.Timberline, true));
			Assert.Equal(new string[] { "JobNumber", "CostCode", "Amount" }, engine.GetColumns("Cost", BinderEngine.ConnectionType.Timberline, false));
		}

		[Fact]
		public void UpdateHandsSelectedFieldsToGenerator()
		{
			BinderEngine engine = Connected(BinderEngine.DataMode.Data);
			BinderBase binder = new BinderBase(false);
			RecordingGenerator generator = new RecordingGenerator();
			engine.Update(BinderEngine.ConnectionType.Timberline, "SELECT Description, Status FROM Job", generator, binder);
			Assert.Equal(new string[] { "Description", "Status" }, generator.ColumnNames());
			Assert.Same(binder, generator.Binder);

			engine.Update(BinderEngine.ConnectionType.Timberline, "SELECT Job.Description, Cost.Amount FROM Job, Cost WHERE Job.JobNumber = Cost.JobNumber", generator, binder);
			Assert.Equal(new string[] { "Job.Description", "Cost.Amount" }, generator.ColumnNames());
			// The type comes from the Amount:Decimal style header of the CSV file and reaches the
			// generator as a full type name.
			Assert.Equal("System.Decimal", generator.Table.Rows[1]["DataType"]);
		}

		[Fact]
		public void CleanName()
		{
			// Dots become underscores and a question mark becomes qmark.
			Assert.Equal("a_bqmark", new BinderEngine().CleanName("a.b?"));
		}

		[Fact]
		public void NumericComponentSetsTypeRange()
		{
			GridStyleInfo info = new GridStyleInfo();
			new BinderEngine().NumericComponent(info, "System.Int16");
			Assert.True(info.ValidateValue.NumberRequired);
			// Int16 gives the range -32768 to 32767, and a number is required.
			Assert.Equal(-32768, info.ValidateValue.Minimum);
			Assert.Equal(32767, info.ValidateValue.Maximum);
		}
	}
}
