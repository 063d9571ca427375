/*
 * Names a user and a location for a contact import.
 */
namespace Applications.Chat.Data;

public class ContactImportParameters
{
	public string UserName;
	public string Location;
}
