namespace Common.Logging
{
	/// <summary>
	/// A read-only view of one log entry. ArchivedLogMessage gives one read back from an archive.
	/// </summary>
	public interface ILogMessage
	{
		string Header { get; }

		string Key { get; }

		string EventCode { get; }

		string Application { get; }

		string Source { get; }

		string Origin { get; }

		string MachineName { get; }

		string ProcessIdentifier { get; }

		DateTime EventTime { get; }

		LogSeverity Severity { get; }

		long Sequence { get; }

		ILogMessageContent[] Body { get; }

		object[] Context { get; }
	}
}
