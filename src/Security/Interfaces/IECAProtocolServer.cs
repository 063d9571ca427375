using System;
using System.Linq;
namespace Security.Interfaces{public interface IECAProtocolServer:Security.Interfaces.IECAProtocolTerminal{
#region ServerProperties
/// <summary>Specifies if NameRequested should be acknowledged/revealed to remote terminal</summary>
Boolean EnableNameRequested{get;set;}
/// <summary>Gets the name of the user being requested to connect remotely, when available acknowledged</summary>
String  NameRequested{get;}
/// <summary>Gets the service identification decripted from the ticket</summary>
String ServiceIdentification{get;}
/// <summary>Gets original credentail encrypted within the Ticket </summary>
Byte[] OriginalCredential{get;}
/// <summary>Gets or Sets the Secret delivered from the client</summary>
Byte[] TicketPayload{get;set;}
#endregion
}}
