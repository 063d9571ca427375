/*
 * Wraps a single UPN, which the parameterless constructor leaves null.
 */
namespace Applications.Chat.Data;

public class ContactReference
{
	public string UPN;

	public ContactReference() {}
	public ContactReference(string upn)
	{
		UPN = upn;
	}
}
