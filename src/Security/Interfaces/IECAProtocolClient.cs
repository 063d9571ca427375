using System;
using System.Linq;
namespace Security.Interfaces{public interface IECAProtocolClient:Security.Interfaces.IECAProtocolTerminal{
#region ClientProperties
/// <summary>On Client: Gets or Sets the name requested by the client in the exchanged Ticket</summary>
String NameRequested{get;set;}
/// <summary>On client: Gets or sets the original credential as requested by the client
/// on server, if NameRequested property is empty then the RequestName Receied from the ticket will be used (if available)
/// else the original credential request will be authenticated against the ticket name. Representing the OriginalCredential byte array</summary>
Byte[] OriginalCredential{get;set;}
/// <summary> Gets the service identification decrypted from the exchanged ticket </summary>
String ServiceIdentification{get;set;}
/// <summary>Gets the Secret delivered to the other remote terminal  </summary>
Byte[] TicketPayload{get;}
#endregion
}}
