namespace MIF.Data
{
	/// <summary>
	/// A set of records in a query result.
	/// </summary>
	public class MIRecordSet
	{
	}
}
