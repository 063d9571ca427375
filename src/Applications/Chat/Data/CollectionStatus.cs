/*
 * Reports a collection's state: identity and description, access control, mount status and path.
 * It also holds an unread flag, the acting user and a DbgFlow string.
 */
using DORLERIA.Collections.Data;
using Common;

namespace Applications.Chat.Data;

public class CollectionStatus
{
	public AccessControlCollection ACL;
	[ColumnDescriptor("uri",true)]
	public string CollectionURI;
	public string Description;
	public string Discriminator;
	public string DisplayName;
	public bool HasUnreadItems;
	public bool IsMounted;
	public bool IsInMountTable;
	public string Kind;
	public string ManifestKind;
	public MountState State;
	public string MountPath;
	public string ActorUserName;
	public string DbgFlow;
}
