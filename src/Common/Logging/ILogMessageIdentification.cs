namespace Common.Logging
{
	/// <summary>
	/// Where a message was made, beyond what ILogMessage tells.
	/// </summary>
	public interface ILogMessageIdentification
	{
		string ThreadIdentifier { get; }
	}
}
