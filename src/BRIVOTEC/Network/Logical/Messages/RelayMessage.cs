using System.IO;

namespace BRIVOTEC.Network.Logical.Messages;

/// <summary>
/// A request to a service, or its response, with the service payload as Body.
/// </summary>
public class RelayMessage
	: Message
	{
	public Stream Body { get; set; }

	/// <summary>
	/// The response to a request: addressed back to its sender, with the request's timestamp and
	/// an empty body for the service to write.
	/// </summary>
	public static RelayMessage CreateResponse(RelayMessage request)
		{
		return new RelayMessage
			{
			Sender = request.Recipient,
			Recipient = request.Sender,
			Timestamp = request.Timestamp,
			IsRequest = false,
			Body = new MemoryStream(),
			};
		}
	}
