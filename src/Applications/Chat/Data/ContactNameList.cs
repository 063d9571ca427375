/*
 * Wraps a plain list of contact names.
 */
namespace Applications.Chat.Data;

public class ContactNameList
{
	public List<string> Names;
}
