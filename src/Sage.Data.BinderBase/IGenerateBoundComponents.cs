namespace Sage.Data
{
	using System.Data;

	/// <summary>
	/// Builds components bound to the schema table that BinderEngine.Update produced.
	/// </summary>
	public interface IGenerateBoundComponents
	{
		/// <summary>
		/// Generates the specified table.
		/// </summary>
		/// <param name="table">The table.</param>
		/// <param name="engine">The engine.</param>
		/// <param name="binderObject">The binder object.</param>
		void Generate(DataTable table, BinderEngine engine, BinderBase binderObject);
	}
}
