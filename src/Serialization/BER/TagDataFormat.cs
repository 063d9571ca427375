namespace Serialization.BER
{
	/// <summary>
	/// How the content of a primitive element reads.
	/// </summary>
	public enum TagDataFormat
	{
		binary,
		integer,
		text,
		date,
		objectidentifier,
	}
}
