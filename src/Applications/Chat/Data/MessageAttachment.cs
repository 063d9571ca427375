/*
 * Carries one attachment's file name and encoded content.
 */
namespace Applications.Chat.Data;

public class MessageAttachment
{
	public string FileName;
	public string Content; // Base64-encoded
}
