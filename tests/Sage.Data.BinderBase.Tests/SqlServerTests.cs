namespace Sage.Data.Tests
{
	using System;
	using System.Collections;
	using System.Data;
	using System.Data.SqlClient;
	using System.Net;
	using System.Net.Sockets;
	using Xunit;

	/// <summary>
	/// BinderEngine's SQL Server branches against the SQL Server stand-in over stubs/data, started on a free loopback port.
	/// </summary>
	public class SqlServerTests : IDisposable
	{
		/// <summary>
		/// Field initializers run before the constructor, so the listener is already accepting when
		/// Connect runs; port 0 lets the system pick a free port, read back from LocalEndpoint.
		/// </summary>
		private TcpListener _server = Stubs.SqlServer.Start(TimberlineTests.DataFolder, 0);
		private BinderEngine _engine = new BinderEngine();

		public SqlServerTests()
		{
			_engine.Connect(BinderEngine.ConnectionType.SQLServer, "sa", "secret", "", "127.0.0.1," + ((IPEndPoint)_server.LocalEndpoint).Port, "Sample");
		}

		public void Dispose()
		{
			_engine.Disconnect(BinderEngine.ConnectionType.SQLServer);
			_server.Stop();
		}

		[Fact]
		public void ListsDatabasesTablesAndColumns()
		{
			ArrayList databases = new ArrayList();
			_engine.GetDatabases(BinderEngine.ConnectionType.SQLServer, databases);
			Assert.Equal(new object[] { "Sample" }, databases.ToArray());
			ArrayList tables = new ArrayList();
			_engine.UpdateList(tables, BinderEngine.ConnectionType.SQLServer);
			Assert.Equal(new object[] { "Cost", "Job" }, tables.ToArray());
			Assert.Equal(new string[] { "Job.JobNumber", "Job.Description", "Job.Status" }, _engine.GetColumns("Job", BinderEngine.ConnectionType.SQLServer, true));
		}

		[Fact]
		public void UpdateHandsSelectedFieldsWithListData()
		{
			RecordingGenerator generator = new RecordingGenerator();
			_engine.Update(BinderEngine.ConnectionType.SQLServer, "SELECT Job.Description, Job.Status, Cost.Amount FROM Job, Cost", generator, new BinderBase(false));
			Assert.Equal(new string[] { "Job.Description", "Job.Status", "Cost.Amount" }, generator.ColumnNames());
			DataTable statuses = ((DataSet)generator.Table.Rows[1]["ListData"]).Tables[0];
			Assert.Equal(new object[] { "Open", "Closed", "Bid" }, new object[] { statuses.Rows[0][0], statuses.Rows[1][0], statuses.Rows[2][0] });
			Assert.Equal(3, statuses.Rows.Count);
			Assert.Empty(((DataSet)generator.Table.Rows[2]["ListData"]).Tables[0].Rows);
		}

		[Fact]
		public void UpdateOfMissingTableRaisesSqlException()
		{
			SqlException e = Assert.Throws<SqlException>(() => _engine.Update(BinderEngine.ConnectionType.SQLServer, "SELECT Name FROM Nowhere", new RecordingGenerator(), new BinderBase(false)));
			Assert.Contains("Nowhere", e.Message);
		}
	}
}
