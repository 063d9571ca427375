namespace Common.Logging
{
	/// <summary>
	/// One part of a message body: a content type and its content.
	/// </summary>
	public interface ILogMessageContent
	{
		string ContentType { get; }

		object Content { get; }
	}
}
