// Stand-in for Syncfusion.Windows.Forms.Grid (Syncfusion's grid, served by no registry):
// only the cell validation that BinderEngine.NumericComponent sets.
namespace Syncfusion.Windows.Forms.Grid
{
	public class GridStyleInfo
	{
		private GridValidateValueInfo _validateValue = new GridValidateValueInfo();
		public GridValidateValueInfo ValidateValue
		{
			get { return _validateValue; }
		}
	}

	public class GridValidateValueInfo
	{
		public bool NumberRequired;
		public double Maximum;
		public double Minimum;
	}
}
