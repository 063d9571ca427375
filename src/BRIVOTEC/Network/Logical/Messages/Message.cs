namespace BRIVOTEC.Network.Logical.Messages;

/// <summary>
/// A message between two network addresses; a response carries the timestamp of its request.
/// </summary>
public abstract class Message
	{
	public NetworkAddress Sender { get; set; }

	public NetworkAddress Recipient { get; set; }

	public DateTime Timestamp { get; set; }

	public bool IsRequest { get; set; }

	protected Message()
		{
		}
	}
