/*
 * Describes one notification: kind, header, instance, content, body, event time, sender, actions,
 * receipt status and free-form parameters.
 */
namespace Applications.Chat.Data;

public class NotificationIndication
{
	public string Kind;
	public string Header;
	public string Instance;
	public string Content;
	public string Body;
	public DateTime EventTime;
	public string SenderQN;
	public List<object> Actions;
	public string ReceiptStatus; // none, received, read, displayed, response-success, response-failure
	public object Parameters;
}
