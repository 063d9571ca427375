/*
 * Lists manifest results for a URI.
 */
using CFS.Commands;

namespace Applications.Chat.Data;

public class ManifestCollection: RecordSource<ManifestResult>
{
	public string URI;
	/// <summary>
	/// Starts as an empty list, so GetRecords returns no records rather than null.
	/// </summary>
	public List<ManifestResult> Items = new List<ManifestResult>();

	public override IEnumerable<object> GetRecords()
	{
		return Items;
	}
}
