/*
 * Extends PublicationProperties with a contact's name, address, avatar, key and certificate
 * details. It also adds group and manifest flags, and each field carries a ColumnDescriptor.
 */
using Common;

namespace Applications.Chat.Data;

public class ContactRecord: PublicationProperties
{
	/// <summary>
	/// The UPN column uses the contact-view format with header styling.
	/// </summary>
	[ColumnDescriptor("contact-view",HeaderStyle ="header")]
	public string UPN;
	[ColumnDescriptor]
	public string FirstName;
	[ColumnDescriptor]
	public string LastName;
	[ColumnDescriptor]
	public string EmailAddress;
	[ColumnDescriptor]
	public string PhoneNumber;
	[ColumnDescriptor]
	public string StreetAddress;
	[ColumnDescriptor]
	public string PostalCode;
	[ColumnDescriptor]
	public string Locality;
	[ColumnDescriptor]
	public string CountryCode;
	[ColumnDescriptor]
	public string AvatarURI;
	[ColumnDescriptor]
	public bool HasPrivateKey;
	[ColumnDescriptor("hex-string")]
	public string KeyIdentifier;
	/// <summary>
	/// IsTrustedName is a string, unlike the neighbouring boolean flags.
	/// </summary>
	[ColumnDescriptor]
	public string IsTrustedName;
	[ColumnDescriptor]
	public bool IsInContacts;
	[ColumnDescriptor]
	public bool IsBuiltInGroup;
	[ColumnDescriptor]
	public bool IsManifestAvailable;
	[ColumnDescriptor("certificate-list",true,Width ="7cm")]
	public CertificateList Certificates;
}
