/*
 * Groups member contact references under a role and a role resource id.
 */
namespace Applications.Chat.Data;

public class ContactReferenceCollection
{
	public string Role;
	public string RoleRID;
	public List<ContactReference> Members;
}
