namespace MIF.Abstract
{
	/// <summary>
	/// Base of the management-information units exchanged: queries and results.
	/// </summary>
	public abstract class MIPDU
	{
	}
}
