using System;
namespace Security{public interface ISecurityIdentificationService{string Name{get;set;}
/// <summary>Service display name</summary>
String DisplayName{get;}
/// <summary>Authority certificate, self signed</summary>
ICertificate AuthorityCertificate{get;}
/// <summary>Password cipher certificate, uses authority to decypher and recompile the password</summary>
ICertificate PasswordCertificate{get;}
/// <summary>Url representing the service</summary>
string URL{get;}event EventHandler RootCertificateListChanged;void Initialize();}}
