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
	/// an empty body for the service to write; the body's first Flush sends the response once
	/// the service has armed it.
	/// </summary>
	public static RelayMessage CreateResponse(RelayMessage request)
		{
		return new RelayMessage
			{
			Sender = request.Recipient,
			Recipient = request.Sender,
			Timestamp = request.Timestamp,
			IsRequest = false,
			Body = new ResponseBody(),
			};
		}

	/// <summary>
	/// A response body: its first Flush after Arm runs the send.
	/// </summary>
	public class ResponseBody
		: MemoryStream
		{
		private Action _send;

		public void Arm(Action send)
			{
			_send = send;
			}

		public override void Flush()
			{
			Interlocked.Exchange(ref _send, null)?.Invoke();
			}
		}
	}
