using System.Security;
using System.Security.Cryptography.X509Certificates;
using Security.Interfaces;
using Security.Interfaces.Authentication;
using Security.Tickets;
namespace Security.Interfaces{public interface IECAProtocolTerminal:Security.Interfaces.ISecurityProtocolTerminal {
#region Common Properties
/// <summary>The security principal at this end of the delegation protocol</summary>
ISecurityPrincipal Local{get;}
/// <summary>The security principal at the remote end of the delegation protocol</summary>
ISecurityPrincipal Remote{get;}
#endregion
}}
