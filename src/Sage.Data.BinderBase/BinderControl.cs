/*
 * Holds database connection settings for a designer component as plain string properties. These
 * are the DBMS, server, database location, user, password, connection type, and table and column
 * names, none of which it reads itself. Every constructor calls InitializeComponent, which creates
 * the components container that Dispose later releases. Constructors differ only in whether they
 * register with a designer container and whether they show a modal warning box first.
 */
namespace Sage.Data
{
	using System.ComponentModel;

	public class BinderBase : System.ComponentModel.Component
	{
		/// <summary>
		/// Created by InitializeComponent and disposed in Dispose; it stays null until
		/// InitializeComponent runs.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Each setting starts as an empty string, so its getter returns null only if a caller
		/// assigns null.
		/// </summary>
		private string _DBMS = "";
		private string _databaseLocation = "";
		private string _userId = "";
		private string _password = "";
		private string _server = "";
		private string _connectionType = "";
		private string _tableNames = "";
		private string _columnNames = "";
		/// <summary>
		/// Adds this component to the designer's container before initializing and shows no
		/// warning.
		/// </summary>
		public BinderBase(System.ComponentModel.IContainer container)
		{
			///
			/// Required for Windows.Forms Class Composition Designer support
			///
			container.Add(this);
			InitializeComponent();

		}
		/// <summary>
		/// Passing false skips the modal warning; the warning's own text names this argument as the
		/// way to turn it off.
		/// </summary>
		public BinderBase(bool displaywarning)
		{
			if(displaywarning)
				System.Windows.Forms.MessageBox.Show("STOP!  Don't use this Control or Grid Binder until you go to your references and ensure the COPY LOCAL flag is set to FALSE for ALL of them.\n To turn this message off, either\n1) Remove this control from your project (which you can do when you are done using it).\n2) Pass false to the constructor in the InitializeComponent() code.","Binder controls must have proper references",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Warning);
			InitializeComponent();
		}
		/// <summary>
		/// Always shows the warning and blocks until the user clicks OK, then initializes.
		/// </summary>
		public BinderBase()
		{
			System.Windows.Forms.MessageBox.Show("STOP!  Don't use this Control or Grid Binder until you go to your references and ensure the COPY LOCAL flag is set to FALSE for ALL of them.\n To turn this message off, either\n1) Remove this control from your project (which you can do when you are done using it).\n2) Pass false to the constructor in the InitializeComponent() code.","Binder controls must have proper references",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Warning);
			InitializeComponent();
		}

		/// <summary>
		/// Browsable(false) hides this and the following properties from the designer's property
		/// grid, so they must be set in code.
		/// </summary>
		[Browsable(false)]
		public string Server
		{
			get { return _server; }
			set { _server = value; }
		}
		[Browsable(false)]
		public string DBMS
		{
			get { return _DBMS; }
			set { _DBMS = value; }
		}
		[Browsable(false)]
		public string UserId
		{
			get { return _userId; }
			set { _userId = value; }
		}
		[Browsable(false)]
		public string DatabaseLocation
		{
			get { return _databaseLocation; }
			set { _databaseLocation = value; }
		}
		[Browsable(false)]
		public string ConnectionType
		{
			get { return _connectionType; }
			set { _connectionType = value; }
		}
		[Browsable(false)]
		public string Password
		{
			get { return _password; }
			set { _password = value; }
		}

		[Browsable(false)]
		public string TableNames
		{
			get { return _tableNames; }
			set { _tableNames = value; }
		}
		[Browsable(false)]
		public string ColumnNames
		{
			get { return _columnNames; }
			set { _columnNames = value; }
		}

		protected override void Dispose( bool disposing )
		{
			// Only an explicit dispose releases the container; the finalizer path goes straight to
			// the base call.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
      
		}
		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
