namespace Serialization.BER
{
	/// <summary>
	/// What the last TLVParserBase.Read found: a constructed element entered or left, a primitive
	/// element, or the end of the input; READ while the input ran out inside an element.
	/// </summary>
	public enum TLVParseEvent
	{
		NONE,
		READ,
		ENTER,
		PRIMITIVE,
		LEAVE,
		EOF,
	}
}
