namespace BRIVOTEC.Network.Logical.Messages;

/// <summary>
/// A service's answer that a request failed; RequestTimestamp names the request.
/// </summary>
public class ServiceStatusMessage
	: Message
	{
	public DateTime RequestTimestamp { get; set; }

	public string ErrorMessage { get; set; }
	}
