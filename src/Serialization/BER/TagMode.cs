namespace Serialization.BER
{
	/// <summary>
	/// The coding of the tags a parser reads.
	/// </summary>
	public enum TagMode
	{
		X690,
	}
}
