/*
 * Declares a read-only ticket contract and, separately, an enum that marks a ticket certificate as
 * none, issuer or client.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
namespace Security.Interfaces{public interface ITicket{
#region Data Properties
/// <summary>
/// All five ticket members are getters only.
/// </summary>
Byte[] Unique{get;}String Realm{get;}AuthenticatedName[] AuthenticatedNames{get;}Security.Tickets.TicketCertificate[] Certificates{get;}Tickets.TicketSignature[] Signatures { get; }
#endregion
}}
namespace Security.Tickets{public enum TicketCertificateDisposition{none=0,issuer=1,client=2}}
