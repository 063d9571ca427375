/*
 * Describes a chat read request with paging, filtering and output format.
 */
using CFS.Commands.Database.Parameters;

namespace Applications.Chat.Data;

public class ChatReadCommand : Abstract.ChatCommand
{
	public string Action;
	public string Discriminator;
	public string LogicalPath;
	public RecordSetPaginationParameters Pagination;
	public RecordSetFilteringParameters Filtering;
	public string Format; // sidebar, list, detail
	public string RenderingTemplate;
	public bool CreateIf;
	public string PublicationIdentifier;
	public bool WantParticipants;

	/// <summary>
	/// Creates Filtering on first use and reuses it afterwards. It returns the command so that
	/// calls can be chained.
	/// </summary>
	public ChatReadCommand WithFiltering(
		string property,
		string condition
		)
	{
		Filtering = Filtering ?? new RecordSetFilteringParameters();
		Filtering.WithFilter(property,condition);
		return this;
	}
}
