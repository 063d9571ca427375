namespace Common.Logging
{
	/// <summary>
	/// Receives every message submitted to the log context it is added to.
	/// </summary>
	public interface ILogFollower
	{
		void Submit(ILogMessage log, LogMessageSubmitOptions options);
	}
}
