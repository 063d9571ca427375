namespace Common.Logging
{
	/// <summary>
	/// One body part of an archived message, settable for reading back.
	/// </summary>
	public class ArchivedLogContent : ILogMessageContent
	{
		public string ContentType { get; set; }

		public object Content { get; set; }
	}
}
