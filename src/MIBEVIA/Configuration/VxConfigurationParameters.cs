using System;
using Common;
using MIBEVIA.Data;
using MIBEVIA.Serialization;

namespace MIBEVIA.Configuration
{
	/// <summary>
	/// Defines configuration parameters (*.config) for MIBEVIA configured applications and services.
	/// </summary>
	public class VxConfigurationParameters
	{
		/// <summary>
		/// MIBEVIA application name (bind): MIBEVIA
		/// </summary>
		public string ApplicationName;
		/// <summary>
		/// MIBEVIA network portal list, for instance: localhost:23287,crrp:203.0.113.10
		/// </summary>
		public string NetworkPortals;
		/// <summary>
		/// MIBEVIA network name (bind): MIBEVIA
		/// </summary>
		public string NetworkName;
		/// <summary>
		/// MIBEVIA network port (bind): 1.23287
		/// </summary>
		public string NetworkPort;
		/// <summary>
		/// MIBEVIA network IPv4 address (bind): 0.0.0.0
		/// </summary>
		public string NetworkIPBinding;
		/// <summary>
		/// MIBEVIA network service credential, for instance: cert:type/local-user/subjectName/MIBEVIA-CA0/password/{password}/service
		/// </summary>
		public string NetworkCredential;
		/// <summary>
		/// MIBEVIA relaying endpoint, for instance: crrp:203.0.113.10/user/subjectName/MIBEVIA-NET1/topic/MIBEVIA-NET
		/// </summary>
		public string RelayEndpoint;
		/// <summary>
		/// VXCOINN network service name (MIBEVIA)
		/// </summary>
		public string NetworkServiceName;
		/// <summary>
		/// MIBEVIA coin in-band scheme URI (vx). *Use 'Service Integration' or 'Reset Registrations' button to update this item based upon user settings.
		/// </summary>
		public string SchemeURI;
		/// <summary>
		/// MIBEVIA legacy 'X' coin domain reference (CURRENCY): unspecified
		/// </summary>
		public string CertRef;
		/// <summary>
		/// Log output destinations, for instance:file,target:nested table-name,user:subjectName
		/// </summary>
		public string LogDestination;
		/// <summary>
		/// Coin repository endpoints, for instance: cube:105.6823.0.4 | file:5752G1.man | dht:203.0.113.10/bucket/127
		/// </summary>
		public string CoinRepository;
		/// <summary>
		/// VNODE adapter host directory (*.man, *.crt, *.key).
		/// </summary>
		public string HostDirectory;
		/// <summary>
		/// VNODE adapter transfer request directory.
		/// </summary>
		public string RequestDirectory;
		/// <summary>
		/// VNODE adapter host command file (user specific).
		/// </summary>
		public string CommandFileName;
		/// <summary>
		/// VNODE adapter working directory for the MIBEVIA client agent (VCC).
		/// </summary>
		public string WorkingDirectory;
		/// <summary>
		/// VNODE adapter setting (TRACE).
		/// </summary>
		public string TraceFlags;
		/// <summary>
		/// MIBEVIA trace collection tag.
		/// </summary>
		public string TraceTag;
		/// <summary>
		/// MIBEVIA service credential indicator (KIND): cert:type/local-user/password/{Guid}/service
		/// </summary>
		public string ServiceCredential;
		/// <summary>
		/// MIBEVIA service display name.
		/// </summary>
		public string ServiceDisplayName;
		/// <summary>
		/// MIBEVIA service name.
		/// </summary>
		public string ServiceName;
		/// <summary>
		/// MIBEVIA service data directory (temporarily used for SLIP support)
		/// </summary>
		public string DataDirectory;
		/// <summary>
		/// MIBEVIA authority credential indicator (AUTHORIZATION): cert:type/local-user/subjectName/{}/password/{Guid}/authority
		/// </summary>
		public string AuthorityCredential;
		/// <summary>
		/// MIBEVIA account credential indicator (CREDENTIAL): cert:type/local-user/password/{Guid}/account
		/// </summary>
		public string AccountCredential;
		/// <summary>
		/// MIBEVIA account label (MIBEVIA)
		/// </summary>
		public string AccountLabel;
		/// <summary>
		/// MIBEVIA account credential password in-clear or 'Cert Store' -- note: you must have presets for the credentials.
		/// Use 'Service Integration' to attempt integration automatically, you may use 'External' to open the configuration file directly.
		/// </summary>
		public string AccountPassword;
		/// <summary>
		/// MIBEVIA host-adapter setting (ENABLED | DISABLED).
		/// </summary>
		public string UseAdapter;
		/// <summary>
		/// MIBEVIA host management domain: unspecified (for legacy), VCoin, Currency.
		/// </summary>
		public string ManagementDomain;
	}
}
