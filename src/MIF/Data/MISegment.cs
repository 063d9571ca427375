namespace MIF.Data
{
	/// <summary>
	/// One named step of a query path.
	/// </summary>
	public class MISegment
	{
		public string Name { get; set; }

		public MISegment()
		{
		}

		public MISegment(string text)
		{
			Name = text;
		}
	}
}
