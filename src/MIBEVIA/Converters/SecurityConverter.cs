/*
 * Extension methods that turn credentials into serializable credential data and back, derive and
 * cache key identifiers from a certificate's subject public key info, and sign and verify blocks
 * with RSA, SHA-256 and PKCS#1 v1.5 padding. Block signing first serializes a trimmed copy of the
 * block to DER through GetBlockTBSContent. Signing and verifying then either take that content
 * directly (SignData, VerifyData) or its SHA-256 hash (SignHash, VerifyHash), and both paths
 * produce interchangeable signatures. Most methods accept ICredential but handle only X.509
 * credentials and throw for anything else. The key identifier cache is the only shared state, and
 * a lock guards it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Common;
using Serialization.BER;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Data.Consensus;
using MIBEVIA.Data.Credentials;
using MIBEVIA.Security;
using MIBEVIA;
using MIBEVIA.Data;
using MIBEVIA.Data.Network;
using MIBEVIA.Serialization;

namespace MIBEVIA.Converters
{
	public static class SecurityConverter
	{
		public static CredentialData GetCredentialData(this ICredential credential)
		{
			if (credential == null) { throw new ArgumentNullException("credential"); }
			CredentialData result;
			if (credential is ICredentialX509)
			{
				var x509credential = credential as ICredentialX509;
				// Only the credential's RawData is copied into Content, and GetCredential rebuilds
				// an X509Certificate2 from that same Content, so the two methods round-trip.
				result = new X509CredentialData
				{
					Content = x509credential.RawData,
				};
			}
			else
			{
				throw new NotSupportedException("E5069-06: unable to extract credential data from [" + credential + "].");
			}
			return result;
		}

		public static string ToBase64(this ICredential credential)
		{
			X509Credential credx509 = credential as X509Credential;
			string result;
			if (credx509 != null)
			{
				// Requires the concrete X509Credential class. InsertLineBreaks wraps the Base64
				// text every 76 characters, with no PEM header or footer lines.
				result = Convert.ToBase64String(credx509.Certificate.RawData, Base64FormattingOptions.InsertLineBreaks);
			}
			else
			{
				throw new ArgumentException("E5063-17: X.509 credential required.");
			}
			return result;
		}

		/// <summary>
		/// Per-certificate cache of key identifiers, read and written only inside lock(_certkeyids)
		/// so it can be shared across threads.
		/// </summary>
		private static Dictionary<X509Certificate2, byte[]> _certkeyids = new Dictionary<X509Certificate2, byte[]>();

		/// <summary>
		/// computes the key identifier of an X509 certificate, caching the result per certificate.
		/// </summary>
		/// <param name="certificate">X509 certificate.</param>
		/// <returns>SHA1 hash of the subject public key info.</returns>
		public static byte[] GetKeyIdentifier(this X509Certificate2 certificate)
		{
			byte[] result;
			// The lock makes the lookup and Add one atomic step, so two threads cannot both miss
			// and then Add the same certificate, which would throw Dictionary's duplicate-key
			// exception.
			lock (_certkeyids)
			{
				if (!_certkeyids.TryGetValue(certificate, out result))
				{
					result = certificate.GetKeyIdentifierNoCache();
					_certkeyids.Add(certificate, result);
				}
			}
			return result;
		}

		/// <summary>
		/// Computes the key identifier of an X509 certificate without caching.
		/// The raw certificate data is parsed as ASN.1 and the encoded subject public key info
		/// of the tbsCertificate is hashed.
		/// </summary>
		/// <param name="certificate">X509 certificate.</param>
		/// <returns>SHA1 hash of the encoded subject public key info (20 bytes).</returns>
		public static byte[] GetKeyIdentifierNoCache(this X509Certificate2 certificate)
		{
			const int tbscertificate = 0; // child[0][x] tbscertificate node, ...
			const int subjectPublicKeyInfo = 6; // child[0][6] subject public key info node
			// Child 6 counts the explicit version field as child 0 (version, serialNumber,
			// signature, issuer, validity, subject, subjectPublicKeyInfo), so the index fits
			// certificates that carry that field.
			var cert = BERNode.Parse(certificate.GetRawCertData());
			// nodes of certificate --
			var tbsnode = cert.Nodes[tbscertificate];
			// subject public key info --
			var keyInfoNode = tbsnode.Nodes[subjectPublicKeyInfo];
			// The outer bytes include the SPKI tag and length, so the hash covers the algorithm
			// identifier as well as the key. Two certificates with the same key and algorithm
			// encoding therefore give the same identifier.
			return keyInfoNode.GetOuterBytes().ToSHA1();
		}

		#region subject key identifier

		/// <summary>
		///  resolve and obtain a subject key identifier from a credential.
		/// </summary>
		/// <param name="credential">Credentials subject container.</param>
		/// <returns>Subject key identifier.</returns>
		public static SubjectKeyIdentifierData GetSubjectKeyIdentifier(this ICredential credential)
		{
			credential = ValidateCredential(credential);
			SubjectKeyIdentifierData result;
			if (credential is ICredentialX509)
			{
				// Goes through the cached GetKeyIdentifier, so repeated calls for one certificate
				// parse and hash it only once.
				result = new SubjectKeyIdentifierData
				{
					KeyIdentifier = GetKeyIdentifier(((ICredentialX509)credential).Certificate),
				};
			}
			else
			{
				throw new NotSupportedException("E5069-11: credential [" + credential + "] was not supported.");
			}
			return result;
		}

		/// <summary>
		/// Determine whether the key identifiers match.
		/// </summary>
		/// <param name="keyid">Key identifier instance.</param>
		/// <param name="other">Other key-id to be matched.</param>
		/// <returns>Result of match.</returns>
		public static bool Match(this SubjectKeyIdentifierData keyid, SubjectKeyIdentifierData other)
		{
			// A CompareS result of 0 is taken to mean the two identifier byte arrays are equal.
			return 0 == ByteArrayComparer.CompareS(keyid.KeyIdentifier, other.KeyIdentifier);
		}

		#endregion

		/// <summary>
		/// Test whether the given credential matches the specified public credential data.
		/// </summary>
		/// <param name="credential">Credential instance.</param>
		/// <param name="cdata">Credential data to be matched.</param>
		/// <returns>True if the specified criteria are not mismatched.</returns>
		public static bool Match(this ICredential credential, CredentialData cdata)
		{
			credential = ValidateCredential(credential);
			bool match;
			if (credential is ICredentialX509)
			{
				var xcred = credential as ICredentialX509;
				switch (cdata)
				{
					case X509CredentialData xdata:
						// Compares the whole raw certificate. A reissued certificate with the same
						// key fails here but passes the SubjectKeyIdentifierData branch below.
						match = 0 == ByteArrayComparer.CompareS(xcred.Certificate.RawData, xdata.Content);
						break;
					case SubjectKeyIdentifierData kidata:
						match = Match(xcred.GetSubjectKeyIdentifier(), kidata);
						break;
					// A null cdata only reaches here for X.509 credentials, because other
					// credential kinds throw in the outer else first.
					case null:
						throw new NotSupportedException("E4571-31: credential data required.");
					default:
						throw new NotSupportedException("E4571-32: credential data [" + cdata + "] was not supported.");
				}
			}
			else
			{
				throw new NotSupportedException();
			}
			return match;
		}

		/// <summary>
		/// Gets the credential instance from X509 credential data.
		/// </summary>
		/// <param name="cdata">X509 credential data.</param>
		/// <returns>Credential instance.</returns>
		public static ICredential GetCredential(this CredentialData cdata)
		{
			ICredential credential;
			switch (cdata)
			{
				case X509CredentialData data:
					// Builds a fresh certificate object from the stored bytes on every call and
					// opens it with ServiceKind.unspecified.
					credential = X509Credential.OpenCertificate(new X509Certificate2(data.Content), ServiceKind.unspecified);
					break;
				case null:
					throw new ArgumentNullException("cdata");
				default:
					throw new NotSupportedException("E5062-17: credential data [" + cdata + "] was not supported.");
			}
			return credential;
		}

		public static byte[] GetKeyIdentifier(this CredentialData cdata)
		{
			byte[] keyID;
			switch (cdata)
			{
				// A key-id record gives its stored bytes directly. Full certificate data is first
				// rebuilt into a credential through GetCredential, and its KeyIdentifier is then
				// read.
				case SubjectKeyIdentifierData subjectKeyIdentifierData:
					keyID = subjectKeyIdentifierData.KeyIdentifier;
					break;
				
				case X509CredentialData data:
					keyID = data.GetCredential().KeyIdentifier;
					break;
				
				// Null falls through together with unknown kinds and raises ArgumentException,
				// whereas GetCredential raises ArgumentNullException for null.
				case null:
				default:
					throw new ArgumentException("E5064-27: cannot retrieve key-identifier from [" + cdata + "].");
			}
			return keyID;
		}

		public static X509Certificate2 GetCertificate(this ICredential credential)
		{
			if (credential is ICredentialX509 credential509)
			{
				return credential509.Certificate;
			}
			else
			{
				throw new NotSupportedException();
			}
		}

		public static ServiceKindExtension GetServiceKindExtension(this X509Certificate2 c)
		{
			ServiceKindExtension kindext = null;
			// If several extensions carry this OID, FirstOrDefault takes the first. When the
			// certificate has none, the method returns null, so callers must check.
			var ext = c.Extensions.Cast<X509Extension>().Where(e => e.Oid.Value == "1.3.6.1.4.1.64584.5083.2.1").FirstOrDefault();
			if (ext != null)
			{
				kindext = new ServiceKindExtension(ext.RawData, false);
			}
			return kindext;
		}

		public static byte[] GetBlockTBSContent(this Block block, params Record[] extrarecords)
		{
			// Only Previous, Sequence and Records are taken from the caller's block, so these
			// three values and the extra records alone determine the signed bytes.
			var tbs = new Block
			{
				Previous = block.Previous,
				Sequence = block.Sequence,
				Records = block.Records?.ToList(),
			};
			// Records is a copy of block.Records, so the extra records enter only the signed
			// content and the caller's block stays as it was.
			tbs.Records.AddRange(extrarecords);

			return BlockSerializerDER.SerializeToArray(tbs);
		}

		public static byte[] GetBlockTBSHash(this Block block, params Record[] extrarecords)
		{
			var tbscontent = GetBlockTBSContent(block, extrarecords);

			// This is the SHA-256 of exactly what GetBlockTBSContent returns. Signing it with
			// ComputeSignatureHash gives the same PKCS#1 signature as ComputeSignature over the
			// content, because SignData hashes with SHA-256 first.
			return tbscontent.ToSHA256();
		}

		public static byte[] ComputeSignatureHash(this ICredential credential, byte[] tbshash)
		{
			credential = ValidateCredential(credential);
			byte[] sig;
			if (credential is ICredentialX509 credx509)
			{
				// Needs a certificate that holds an RSA private key, and the RSA object is
				// disposed right after signing. tbshash must be a 32-byte SHA-256 digest, such as
				// GetBlockTBSHash returns.
				using (var rsa = credx509.Certificate.GetRSAPrivateKey())
				{
					sig = rsa.SignHash(tbshash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				}
			}
			else
			{
				throw new NotSupportedException("E4570-09: credential [" + credential + "] was not supported for signing.");
			}
			return sig;
		}

		public static Signature ComputeSignature(this ICredential credential, Block block, Func<byte[], Signature> factory)
		{
			// No extra records are added here, so the result checks against
			// ValidateSignature(credential, block, signature), which rebuilds the same content.
			// The factory wraps the raw signature bytes in the caller's Signature object.
			var tbscontent = GetBlockTBSContent(block);
			var signature = credential.ComputeSignature(tbscontent);

			return factory(signature);
		}

		public static byte[] ComputeSignature(this ICredential credential, byte[] tbscontent)
		{
			credential = ValidateCredential(credential);
			byte[] sig;
			// Tests for the concrete X509Credential class, whereas the hash-based overload accepts
			// any ICredentialX509.
			if (credential is X509Credential credx509)
			{
				using (var rsa = credx509.Certificate.GetRSAPrivateKey())
				{
					sig = ComputeSignature(rsa, tbscontent);
				}
			}
			else
			{
				throw new NotSupportedException("E4570-09: credential [" + credential + "] was not supported for signing.");
			}
			return sig;
		}

		public static byte[] ComputeSignature(RSA rsa, byte[] tbscontent)
		{
			// SignData hashes tbscontent with SHA-256 and then applies PKCS#1 v1.5 padding before
			// the RSA operation.
			return rsa.SignData(tbscontent, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		}

		public static bool ValidateSignature(this ICredential credential, Block block, Signature signature)
		{
			credential = ValidateCredential(credential);
			// Content is rebuilt without extra records, so a signature made over
			// GetBlockTBSContent(block, extras) with extras present will not verify here.
			var tbscontent = GetBlockTBSContent(block);

			return credential.ValidateSignature(signature, tbscontent);
		}

		public static bool ValidateSignatureHash(this ICredential credential, byte[] tbshash, byte[] verifydata)
		{
			credential = ValidateCredential(credential);
			bool result;
			if (credential is ICredentialX509 credx509)
			{
				using (var rsa = credx509.Certificate.GetRSAPublicKey())
				{
					// Only the public key is used. verifydata is the raw signature and tbshash the
					// 32-byte SHA-256 digest of the signed content.
					result = rsa.VerifyHash(tbshash, verifydata, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				}
			}
			else
			{
				throw new NotSupportedException("E4571-29: credential [" + credential + "] was not supported for signing.");
			}
			return result;
		}

		public static bool ValidateSignature(this ICredential credential, Signature signature, byte[] tbscontent)
		{
			credential = ValidateCredential(credential);
			bool result;
			if (credential is X509Credential credx509)
			{
				using (var rsa = credx509.Certificate.GetRSAPublicKey())
				{
					// signature.VerifyData supplies the raw signature bytes checked against
					// tbscontent.
					result = ValidateSignature(rsa, tbscontent, signature.VerifyData);
				}
			}
			else
			{
				throw new NotSupportedException("E4571-29: credential [" + credential + "] was not supported for signing.");
			}
			return result;
		}

		private static bool ValidateSignature(RSA rsa, byte[] tbscontent, byte[] verifydata)
		{
			return rsa.VerifyData(tbscontent, verifydata, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		}

		public static byte[] CreateRandomBytes(int length)
		{
			// Uses the cryptographic random source. A length of 0 returns an empty array, and a
			// negative length throws OverflowException from the array allocation.
			var random = RandomNumberGenerator.Create();
			var bytes = new byte[length];
			random.GetBytes(bytes);

			return bytes;
		}

		private static ICredential ValidateCredential(ICredential credential)
		{
			// Returns the argument itself, so callers can null-check and reassign in a single
			// statement.
			return credential ?? throw new ArgumentNullException("credential");
		}
	}
}
