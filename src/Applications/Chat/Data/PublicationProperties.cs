/*
 * Provides the shared property set for publications, which ContactRecord and MessageHeader extend.
 * It covers identity, display text, keywords, content keys, authorship, timing, comments and
 * access control, plus lists of repositories, services and publishers. Every field carries a
 * ColumnDescriptor, whose first argument, when given, names a format such as uri, uri-info,
 * hex-string or text-resource.
 */
using DORLERIA.Publications.Data;
using Common;

namespace Applications.Chat.Data;

public class PublicationProperties
{
	[ColumnDescriptor("actions",true,HeaderStyle ="header",Width ="20px",CellOffset = -100)]
	public List<object> Actions;
	[ColumnDescriptor("uri-info")]
	public string CollectionURI;
	[ColumnDescriptor]
	public string Kind; // publication, xpub, ...
	[ColumnDescriptor("uri")]
	public string SubjectURI; // only used for a thumbnail image
	[ColumnDescriptor("uri",CellOffset =10)]
	public string WorkspaceURI;
	[ColumnDescriptor]
	public string CommonName;
	[ColumnDescriptor("chat-display-name",true,HeaderStyle ="header",Width ="8cm",CellOffset = -20)]
	public string DisplayName;
	[ColumnDescriptor("text-resource",CellOffset = -10)]
	public string Description;
	/// <summary>
	/// Keywords holds the plain comma-separated form, while KeywordInfos carries the details for
	/// each keyword.
	/// </summary>
	[ColumnDescriptor]
	public string Keywords;				// comma-separated string
	[ColumnDescriptor]
	public KeywordInfoCollection KeywordInfos;
	[ColumnDescriptor]
	public string LogoURI;
	[ColumnDescriptor("text-resource")]
	public string IconRID;
	[ColumnDescriptor]
	public string MainContentURI;
	[ColumnDescriptor("uri-info")]
	public string PublicationIdentifier;
	[ColumnDescriptor("hex-string")]
	public string PublicationContentKey;
	[ColumnDescriptor]
	public string RevenueAccountURI;
	[ColumnDescriptor("chat-item-author")]
	public string Author;
	/// <summary>
	/// PublicationTime is a string, not a DateTime, even though its column uses the
	/// datetime-minutes format.
	/// </summary>
	[ColumnDescriptor("datetime-minutes",true,Width ="120px",CellOffset =-15)]
	public string PublicationTime;
	[ColumnDescriptor]
	public string ContentKey20;		     // for collections: complete merkle root
	[ColumnDescriptor]
	public bool EnableComments;
	[ColumnDescriptor]
	public AccessControlCollection AccessControl;
	[ColumnDescriptor]
	public UriCollection Repositories;
	[ColumnDescriptor]
	public ServiceCollection Services;
	[ColumnDescriptor]
	public UriCollection Publishers;
}
