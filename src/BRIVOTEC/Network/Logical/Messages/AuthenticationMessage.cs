using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Security.Data;
using Common;
using System;


namespace BRIVOTEC.Network.Logical.Messages;

/// <summary>
/// [Authentication: Request|Response, {1}]
/// Represents an authentication message between a client and server. Includes information required for:
/// - The client prompting for credentials.
/// - The server asking for and receiving a response to a challenge.
/// - The server processing and validating the response.
/// - The server returning the validation result.
/// - The client receiving and processing the validation result.
/// </summary>

public class AuthenticationMessage
	: Message
	{
	/// <summary>
	/// Message type code for authentication messages.
	/// </summary>
	public const UInt16 TypeID = 0x0104;

	/// <summary>
	/// Together with IsRequest, selects which step of the handshake this message carries and so
	/// which fields are meaningful.
	/// </summary>
	public AuthenticationAction Action;

	// [Authentication: Request, 1] from client to server indicating that a new authentication sequence is beginning.

	// [Authentication: Response, 1] from server to client containing the server's certificate.
	public Certificate? Certificate;
	/// <summary>
	/// Set by the server in its first response and used to tie later steps to the same session.
	/// </summary>
	public Int64 SessionID;

	// [Authentication: Request, 2] from client to server containing an nonce (server must decrypt it).
	public AuthenticationStatus Status;

	// [Authentication: Response, 2] from server to client containing the decrypted nonce confirmation.
	public Byte[] Nonce;
	/// <summary>
	/// Carries authentication data for the step given by Action.
	/// </summary>
	public Byte[] AuthData;
	
	// (request 3) to instruct the authentication context in what way to secure further session communications.
	public Object ProtocolKind;

	public AuthenticationMessage() : base()
		{
		}

	public override String ToString()
		{
		return "AUTH(" + Sender?.ToString() + "," + Recipient?.ToString() + "," + (IsRequest ? "Q" : "R") + "," + Action.ToString() + ")";
		}
	}
