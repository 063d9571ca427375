/*
 * Pairs default access control with a publication type and a header.
 */
using DORLERIA.Publications.Data;

namespace Applications.Chat.Data;

public class PublicationTemplate
{
	public AccessControlCollection DefaultAccessControl;
	public string PublicationType;
	public string Header;
}
