/*
 * Exposes the Files list as its records, which is null if Files is unset.
 */
using CFS.Commands;

namespace Applications.Chat.Data;

public class FileUploadResultCollection: RecordSource<FileUploadResult>
{
	public List<FileUploadResult> Files;

	public override IEnumerable<object> GetRecords()
	{
		return Files;
	}
}
