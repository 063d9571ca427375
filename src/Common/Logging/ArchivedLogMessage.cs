namespace Common.Logging
{
	/// <summary>
	/// A message read back from a log archive.
	/// </summary>
	public class ArchivedLogMessage : ILogMessage
	{
		/// <summary>
		/// Every property is settable, unlike ILogMessage, so an archive reader can fill it field
		/// by field.
		/// </summary>
		public string Header { get; set; }

		public string Key { get; set; }

		public string EventCode { get; set; }

		public string Application { get; set; }

		public string Source { get; set; }

		public string Origin { get; set; }

		public string MachineName { get; set; }

		public string ProcessIdentifier { get; set; }

		public DateTime EventTime { get; set; }

		public LogSeverity Severity { get; set; }

		public long Sequence { get; set; }

		public ILogMessageContent[] Body { get; set; }

		public object[] Context { get; set; }
	}
}
