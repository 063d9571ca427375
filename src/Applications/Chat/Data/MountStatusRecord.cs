/*
 * Describes one mount table row: actions, state, mode, path, manifest kind, name, description,
 * first mount time, collection URI and repositories. Each field carries a ColumnDescriptor.
 */
using Common;

namespace Applications.Chat.Data;

public class MountStatusRecord
{
	[ColumnDescriptor("actions",true,HeaderStyle ="header",Width ="20px")]
	public List<object> Actions;
	[ColumnDescriptor("mount-state",true,HeaderStyle ="header",Width ="24px",Hint ="")]
	public string MountState;
	[ColumnDescriptor(null,true)]
	public string MountMode;
	[ColumnDescriptor(null,true)]
	public string MountPath;
	[ColumnDescriptor(null,true)]
	public string ManifestKind;
	[ColumnDescriptor("chat-display-name",true,HeaderStyle ="header")]
	public string DisplayName;
	[ColumnDescriptor]
	public string Description;
	/// <summary>
	/// FirstMounted is a DateTime shown in the shortdatetime format, while the other state fields
	/// in this row are strings.
	/// </summary>
	[ColumnDescriptor("shortdatetime",true)]
	public DateTime FirstMounted;
	[ColumnDescriptor("uri-info")]
	public string CollectionURI;
	[ColumnDescriptor(null,true)]
	public RepositoryList Repositories;
}
