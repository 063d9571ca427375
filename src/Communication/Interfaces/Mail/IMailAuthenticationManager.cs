using System;
using Security.Interfaces.Authentication;
namespace Communication.Interfaces.Mail{
/// <summary>Helper class to fill up credentials in a MailAuthenticationSession </summary>
public interface IMailAuthenticationManager{IAuthenticationSession Open(Object argument,Object service);}}
namespace Communication.Interfaces.Mail{public interface IMailBoxEntry:IServiceProvider{
/// <summary>Gets the Imap or Pop3 session where this entry belongs to.</summary>
IMailBoxSession Session{get;}
/// <summary> Gets the Index of this entyr within the message list </summary>
int Index{get;}
/// <summary>Gets the size of this entry message in bytes</summary>
long MessageSize{get;}
/// <summary>Gets the unqiue key that represents this entry within the server</summary>
string MessageKey{get;}
/// <summary>Gets the flags for this message entry</summary>
MailMessageFlags Flags{get;}
/// <summary>Gets the Folder name for this Entry</summary>
MailBoxFolderName Folder{get;}
/// <summary>Gets the message associated to this entry</summary>
IMailMessage Message{get;}
/// <summary>Gets the time when this message was sent</summary>
DateTime SendTime{get;}
/// <summary>Gets the time when this message was recieved/then retreived::</summary>
DateTime ReceivedTime{get;}
/// <summary>Gets the message URI if available, this can be validated after a message is retreived</summary>
string URI{get;}}}
namespace Communication.Interfaces.Mail{
/// <summary>Folder names for for accessing a message Box.</summary>
public enum MailBoxFolderName{Unspecified=0,INBOX=1,SENT=2,DRAFTS=3,TRASH=4,DELETED=5};}
namespace Communication.Interfaces.Mail{
/// <summary> Describes a Mail/Folder</summary>
public enum MailFolderFlags{Noselect=0x1,Unmarked=0x2}}
namespace Communication.Interfaces.Mail{
/// <summary>Flags applied to a mail message</summary>
public enum MailMessageFlags{None=0,Seen=1,Answered=2,Flagged=4,Deleted=8,Draft=0x10,Recent=0x20}}
namespace Communication.Interfaces.Mail{public enum MailMessageFormat{MIME=0}}
namespace Security{
/// <summary>Validates a certificate</summary>
[Common.ObjectFactoryAttribute]public interface ICertificateValidator{object ValidateCertificate(Object certificate);}}
