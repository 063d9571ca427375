namespace Serialization.BER
{
	/// <summary>
	/// The class of a tag, as the top two bits of the X.690 identifier octet give it.
	/// </summary>
	public enum TagClass
	{
		UNIVERSAL	= 0,
		APPLICATION	= 1,
		CONTEXT		= 2,
		PRIVATE		= 3,
	}
}
