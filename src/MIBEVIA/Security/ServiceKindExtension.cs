/*
 * Carries a service kind in a custom X.509 certificate extension whose value is the enum name as a
 * DER UTF8String. Encoding writes the enum's ToString. Decoding parses the name case-insensitively
 * and falls back to unspecified when it does not match. Both constructors and CopyFrom set
 * ServiceKind from the same data held as the extension's raw bytes.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MIBEVIA.Data.Network;
using Serialization.BER;

namespace MIBEVIA.Security
{
	public sealed class ServiceKindExtension : X509Extension
	{
		public ServiceKind ServiceKind { get; private set; }

		static readonly string OidValue = "1.3.6.1.4.1.64584.5083.2.1";

		public ServiceKindExtension(ServiceKind serviceKind, bool critical) :
			base(new Oid(OidValue, "ServiceKind"), Encode(serviceKind), critical)
		{
			ServiceKind = serviceKind;
		}

		public ServiceKindExtension(byte[] rawdata, bool critical) :
			base(new Oid(OidValue, "ServiceKind"), rawdata, critical)
		{
			ServiceKind = Decode(rawdata);
		}

		static byte[] Encode(ServiceKind value) => BERNode.CreateUTF8String(value.ToString()).GetOuterBytes();

		static ServiceKind Decode(byte[] raw) => Enum.TryParse(BERNode.Parse(raw).GetUTF8String(), true, out ServiceKind svk) ? svk : ServiceKind.unspecified;

		public override void CopyFrom(AsnEncodedData asnEncodedData)
		{
			base.CopyFrom(asnEncodedData);
			ServiceKind = Decode(asnEncodedData.RawData);
		}
	}
}
