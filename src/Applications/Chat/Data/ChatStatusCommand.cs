/*
 * Describes a chat status request made of an action and an argument. It adds account, repository
 * and key-store settings, with optional filtering.
 */
using CFS.Commands.Database.Parameters;

namespace Applications.Chat.Data;

public class ChatStatusCommand : Abstract.ChatCommand
{
	public string Action; // check,...
	public object Argument;
	public string RecordType;
	public string TemplateKey;
	public string UserName;
	public string ContainerName;
	public string Password;
	public string Repository;
	public string ConnectAs;
	public bool SaveSettings = false;
	public bool EnableAdvertisement;
	public string URI;
	public string Selector;
	public RecordSetFilteringParameters Filtering;
	public bool ResetDigid;
	public bool UseKeyStore;
	public bool UseMachineStore;
	public string RecoveryCode;
	public object Properties;

	/// <summary>
	/// Creates Filtering on first call and keeps the same object for later calls. It returns the
	/// command for chaining.
	/// </summary>
	public ChatStatusCommand WithFiltering(
		string property,
		string condition
		)
	{
		Filtering = Filtering ?? new RecordSetFilteringParameters();
		Filtering.WithFilter(property,condition);
		return this;
	}
}
