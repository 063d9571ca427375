/*
 * Reports the mount and create options for a collection and where it is mounted.
 */
namespace Applications.Chat.Data;

public class MountResult
{
	public bool CanMount;
	public bool CanCreate;
	public string CollectionURI;
	public bool IsMounted;
	public bool IsAvailable;
	public bool IsRepositoryWritable;
	public string ManifestKind;
	public string MountPath;
	public ChatPathSegmentList MountPathSegments;
	public PublicationProperties Properties;
	public string ExistingMountPath;
	public string MasterLocation;
	public string ActorUserName;

	/// <summary>
	/// Makes a shallow copy, so the clone shares MountPathSegments and Properties with the
	/// original.
	/// </summary>
	public MountResult Clone()
	{
		return (MountResult)MemberwiseClone();
	}
}
