/*
 * Describes one file: its URI, its size as both a number and a size resource, and its creation and
 * change times. It also holds the author, content type, content template and available actions.
 */
using Applications.Chat.Data.Abstract;
using Common;

namespace Applications.Chat.Data;

public class FileProperties
{
	[ColumnDescriptor("uri")]
	public string URI;
	public long FileSize;
	[ColumnDescriptor(Justify ="right")]
	public string FileSizeRID;
	[ColumnDescriptor("shortdatetime")]
	public DateTime CreationTime;
	[ColumnDescriptor("shortdatetime")]
	public DateTime ChangeTime;
	[ColumnDescriptor("contact-view")]
	public string Author;
	public string ContentType;
	public string ContentTemplate;
	public List<object> Actions;
}
