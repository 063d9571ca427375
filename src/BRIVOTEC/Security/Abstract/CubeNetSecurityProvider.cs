using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Common;
using BRIVOTEC.Platform;
using BRIVOTEC.Security.Converters;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Security.Drivers;
using BRIVOTEC.Security.X4036;
using Serialization.BER;


namespace BRIVOTEC.Security.Abstract
{
/// <summary>
/// Interface for cryptographic algorithms supported by this instance.
/// </summary>

public abstract class CubeNetSecurityProvider
	: ISecurityProvider
	{
	#region construction

	/// <summary>
	/// Created on first read of DefaultKey unless SetDefaultKey supplied a key first; once created,
	/// SetDefaultKey throws.
	/// </summary>
	private readonly Lazy<AsymmetricAlgorithm> _automatickey;
	private readonly Lazy<String> _securitydirectory;
	/// <summary>
	/// Set only through ISecurityProvider.SetDefaultKey and takes precedence over the lazily
	/// created key.
	/// </summary>
	private AsymmetricAlgorithm? _defaultkey;

	public CubeNetSecurityProvider()
		{
		_automatickey = new Lazy<AsymmetricAlgorithm>(ValidateAutomaticDefaultKey);
		_securitydirectory = new Lazy<String>(ValidateSecurityDirectory);
		}

	public String SecurityDirectory => _securitydirectory.Value;
	#endregion

	#region debugging

	protected Boolean Verbose => ClassTrace.IsTraceEnabled(typeof(CubeNetSecurityProvider));

	[System.Diagnostics.Conditional("DEBUG")]
	protected void Trace(String message, params Object[] data) => Trace(Verbose, LogSeverity.debug, message, data);

	protected void Trace(Boolean condition, LogSeverity severity, String message, params Object[] data)
		{
		if (condition) {
			Log.Create(severity)
				.WithHeader("[{0,-30}] {1}", GetType().Name, message)
				.WithData(data)
				.Submit();
			}
		}


	protected void Warning(Boolean condition, String message, params Object[] data)
		{
		if (condition) {
			Log.Create(LogSeverity.warning)
				.WithHeader("[{0,-30}] {1}", GetType().Name, message)
				.WithData(data)
				.Submit();
			}
		}

	protected void CheckArgument(Boolean condition, String message)
		{
		if (!condition) {
			throw new ArgumentException(message);
			}
		}

	private void DecodeCheck(Boolean expression, String? note = null)
		{
		if (!expression) {
			throw new ArgumentException(note ?? "E4056-02: BER encoding not accepted.");
			}
		}
	#endregion

	#region iidisposable

	public void Dispose()
		{
		Dispose(true);
		GC.SuppressFinalize(this);
		}

	protected virtual void Dispose(Boolean disposing)
		{
		}
	#endregion

	#region iserviceprovider

	public virtual Object? GetService(Type serviceType)
		{
		return null;
		}
	#endregion

	#region security

	public Object? DefaultKey => GetDefaultKey();
	public String? DefaultPfxFileName { get; set; }

	/// <summary>
	/// The default key location is defined to be:
	/// %LocalApplicationData/CFS/Security/PFX
	/// </summary>

	protected virtual String ValidateSecurityDirectory()
		{
		String directory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
		directory = Path.Combine(directory, "CFS", "Security", "PFX");
		if (!Directory.Exists(directory)) {
			Directory.CreateDirectory(directory);
			}
		return directory;
		}

	/// <summary>
	/// Uses the PFX named by DefaultPfxFileName when set, otherwise the generated
	/// "cubenetdefaultkey" container. It runs once per instance through the Lazy, so a failure here
	/// is thrown on every read of DefaultKey.
	/// </summary>
	protected virtual AsymmetricAlgorithm ValidateAutomaticDefaultKey()
		{
		AsymmetricAlgorithm defkey;

		// DefaultPfxFileName must be assigned before the first read of DefaultKey; later changes
		// have no effect.
		if (DefaultPfxFileName != null) {
			X509Certificate2? credential = CredentialTryLoad(DefaultPfxFileName);
			if (credential != null) {
				defkey = credential.GetPrivateKey();
				}
			else {
				throw new ApplicationException("E5168-14: unable to load private-key from " + DefaultPfxFileName.Quote() + ".");
				}
			}
		else {
			defkey = OpenKey("cubenetdefaultkey");
			}

		// Probes the key with a trial signature, because a loaded key object can exist without a
		// usable private key.
		if (!IsPrivateKeyAvailable(defkey)) {
			throw new ApplicationException("E5168-11: private key unavailable.");
			}
		return defkey;
		}

	/// <summary>
	/// Opens provider-specific container with the given identifier.
	/// </summary>

	protected virtual AsymmetricAlgorithm OpenKey(String containername)
		{
		X509Certificate2? credential = null;
		String subject = @"CN=" + containername;
		// The container name becomes the file name with no extension, under SecurityDirectory.
		String pfxfullname = Path.Combine(SecurityDirectory, containername);

		credential = CredentialTryLoad(pfxfullname);
		if (credential == null) {
			GenerateCredential(pfxfullname, subject);
			credential = CredentialTryLoad(pfxfullname);
			if (credential == null) {
				throw new ApplicationException("E5121-17: container " + pfxfullname.Quote() + " failed to generate credential.");
				}
			}
		return credential.GetPrivateKey();
		}

	/// <summary>
	/// Create public key.
	/// </summary>

	public virtual CUBEPublicKeyInfo CreatePublicKey(String containername)
		{
		return LoadPublicKey(OpenKey(containername));
		}

	/// <summary>
	/// Create certificate.
	/// </summary>
	/// <param name="signerkey">Required signer key generation parameter.</param>
	/// <param name="subject">Required subject.</param>
	/// <param name="disposition">Certificate disposition.</param>
	/// <returns>Certificate object containing all required information.</returns>

	public virtual Certificate CreateCertificate(Object signerkey, Subject subject, CertificateDisposition disposition)
		{
		CheckArgument(signerkey != null, "E4073-05: certificate signer key required.");
		CheckArgument(subject != null, "E4073-06: certificate subject required.");

		Certificate certificate;
		Signature signature;
		CUBEPublicKeyInfo signeekey;
		// The same timestamp goes into the signed bytes and into TimeCreated, because
		// ValidateSignature rebuilds the signed bytes from TimeCreated.
		DateTime timestamp = TimestampFactory.GetNextTimestamp();
		Byte[] tbs = EncodeCertificateTBS(subject, disposition, timestamp);

		signeekey = LoadPublicKey(signerkey);
		CheckArgument(signeekey.HasPrivateKey, "E5121-19: signer [" + signeekey + "] private-key required.");

		signature = new Signature();
		signature.Verifier = Sign(signeekey, tbs);
		signature.TimeCreated = timestamp;
		// A self-signature leaves PublicKey null, so validation falls back to the subject key.
		// Only a signature from a different key carries the signer key.
		if (signeekey.KeyIdentifier != subject.PublicKey!.KeyIdentifier) {
			signature.PublicKey = signeekey;
			}

		certificate = new Certificate();
		certificate.Disposition = disposition;
		certificate.Signatures = new[] {
			signature
			};
		certificate.Subject = subject;
		return certificate;
		}

	/// <summary>
	/// Create an authentication context object.
	/// </summary>

	public virtual IAuthenticationContext CreateAuthenticationContext(Boolean client)
		{
		return new X4036AuthenticationContext(this, client);
		}

	/// <summary>
	/// Create a protected stream object.
	/// </summary>

	public virtual ProtectedStream CreateProtectedStream(IAuthenticationContext ac, Boolean inbound)
		{
		return new X4036ProtectedStream(this, ac, inbound);
		}
	/// <summary>
	/// Create a subject using the given public key.
	/// </summary>
	/// <param name="name">Network name of this subject.</param>
	/// <param name="publickey">Subject public key.</param>
	/// <returns>Subject object.</returns>

	public virtual Subject CreateSubject(String name, Object publickey)
		{
		return new Subject(name, LoadPublicKey(publickey)!);
		}

	/// <summary>
	/// Creates a key object.
	/// </summary>

	public virtual Object? Load(Object? argument, SecurityLoadParameters? parameters = null)
		{
		Object? key = null;

		parameters = parameters ?? new SecurityLoadParameters();
		if (argument == null) {
			throw new ArgumentNullException(nameof(argument));
			}
		if (argument is String filename) {
			key = LoadFile(filename, parameters);
			}
		else if (argument is Byte[] content) {
			key = LoadBinary(content, parameters);
			}
		else if (argument is X509Certificate2 certificate) {
			key = LoadPublicKey(certificate);
			}
		else if (argument is AsymmetricAlgorithm algorithm) {
			key = LoadPublicKey(algorithm);
			}
		else {
			if (argument != null) {
				throw new NotSupportedException("E4048-02: argument [" + argument.GetType().Name + "] was not accepted.");
				}
			else {
				throw new ArgumentException("E4074-04: argument required.");
				}
			}
		return key;
		}

	/// <summary>
	/// Create a public key.
	/// </summary>

	public virtual CUBEPublicKeyInfo LoadPublicKey(Object? argument)
		{
		CUBEPublicKeyInfo? rs = null;

		do {
			if (argument is RSA rsaKey) {
				rs = LoadRsaKey(rsaKey);
				}
			else if (argument is RawPublicKeyInfo raw) {
				argument = Load(raw.Encoded);
				}
			else if (argument is CUBEPublicKeyInfo cubekey) {
				rs = cubekey;
				}
			else if (argument is X509Certificate2Collection multicert && 0 < multicert.Count) {
				argument = multicert[0];
				}
			else if (argument is X509Certificate2 certificate) {
				// The private key is preferred when the certificate has one, so the resulting info
				// reports HasPrivateKey and can sign.
				argument = certificate.HasPrivateKey
					? certificate.GetRSAPrivateKey()!
					: certificate.GetRSAPublicKey()!;
				}
			else {
				if (argument != null) {
					throw new NotSupportedException("E4058-22: public key argument type [" + argument.GetType().FullName + "] was not accepted.");
					}
				else {
					throw new ArgumentException("E4074-02: public key argument required.");
					}
				}
			}
		while (rs == null);

		return rs;
		}

	/// <summary>
	/// Load a certificate.
	/// </summary>

	public virtual Certificate LoadCertificate(Object? argument)
		{
		Certificate certificate;

		if (argument is Certificate digitalid) {
			certificate = ConvertCertificateRawItems(digitalid);
			}
		else {
			throw new NotSupportedException("E4060-01: certificate argument [" + argument + "] was not supported.");
			}
		return certificate;
		}

	/// <summary>
	/// Encode an object.
	/// </summary>

	public virtual Byte[] Encode(Object argument, SecurityFormat format)
		{
		Byte[] binary;
		using DisposalContext rollback = new(true);
		Object? original = argument;

		while (true) {
			if (argument is Byte[] bytes) {
				binary = bytes;
				break;
				}
			else if (argument is Subject subject) {
				argument = subject.PublicKey;
				}
			else if (argument is X4036PublicKeyInfo pk) {
				argument = pk.KeyObject;
				}
			else if (argument is RawPublicKeyInfo pki) {
				argument = pki.Encoded;
				}
			else if (argument is X509CertificateCollection collection) {
				if (1 != collection.Count) {
					throw new ArgumentException("E4048-05: certificate collection must contain a single certificate.");
					}
				argument = collection[0];
				}
			else if (argument is X509Certificate2 certificate) {
				if (format == SecurityFormat.OpaqueCertificate) {
					argument = certificate.Export(X509ContentType.Cert);
					continue;
					}
				else if (format == SecurityFormat.SubjectPublicKey) {
					argument = certificate.GetSubjectPublicKeyInfo();
					continue;
					}
				if (argument != null) {
					throw new ArgumentException("E4048-07: argument [" + argument + "] format " + format + " was not supported.");
					}
				}
			else if (argument is RSA rsakey) {
				// The RSA key is encoded from public parameters only, so the private key is never
				// included whatever the format.
				argument = rsakey.ExportParameters(false).EncodeRSAParametersPublicKey();
				}
			else {
				if (argument != null) {
					throw new NotSupportedException("E4048-02: argument [" + argument + "] cannot be encoded.");
					}
				else {
					throw new ArgumentException("E4049-06: argument required [" + original?.GetType()?.Name + "].");
					}
				}
			}
		return binary;
		}

	/// <summary>
	/// Returns a copy of the given data that has been decrypted with the key specified.
	/// </summary>

	public virtual Byte[] Decrypt(Object key, Byte[] content, SecurityEncryptParameters? parameters = null)
		{
		Byte[] bytes;
		AsymmetricAlgorithm algorithm;

		using DisposalContext rollback = new(true);
		algorithm = ConvertToKeyObject(key);
		bytes = SelectDriver(algorithm).Decrypt(algorithm, content);
		return bytes;
		}
		
	/// <summary>
	/// Returns a copy of the given data that has been encrypted with the key specified.
	/// </summary>

	public virtual Byte[] Encrypt(Object key, Byte[] content, SecurityEncryptParameters? parameters = null)
		{
		Byte[] bytes;
		AsymmetricAlgorithm algorithm;

		using DisposalContext rollback = new(true);
		algorithm = ConvertToKeyObject(key);
		bytes = SelectDriver(algorithm).Encrypt(algorithm, content);
		return bytes;
		}
		
	/// <summary>
	/// Returns a signature for the specified value and key.
	/// </summary>

	public virtual Byte[] Sign(Object key, Byte[] content)
		{
		Byte[] bytes;
		AsymmetricAlgorithm algorithm;

		using DisposalContext rollback = new(false);
		algorithm = ConvertToKeyObject(key);
		bytes = SelectDriver(algorithm).Sign(algorithm, content);
		return bytes;
		}

	/// <summary>
	/// Returns whether the key specified signed the given data.
	/// </summary>

	public virtual Boolean Verify(Object key, Byte[] content, Byte[] signature)
		{
		Boolean verify;
		AsymmetricAlgorithm algorithm;

		using DisposalContext rollback = new(false);
		algorithm = ConvertToKeyObject(key);
		verify = SelectDriver(algorithm).Verify(algorithm, content, signature);
		return verify;
		}

	/// <summary>
	/// Validate a digital identity.
	/// </summary>
	/// <param name="certificate">Digital identity object.</param>
	/// <returns>Result of the validation check.</returns>

	public virtual CertificateValidationResult ValidateCertificate(Certificate? certificate)
		{
		CertificateValidationResult result;

		certificate = certificate!.Subject?.PublicKey != null ? ConvertCertificateRawItems(certificate) : certificate;
		if (!(certificate.Subject is Subject subject)) {
			result = CertificateValidationResult.SubjectMissing;
			}
		else if (subject.PublicKey == null) {
			result = CertificateValidationResult.PublicKeyMissing;
			}
		else if (subject.NetworkName == null) {
			result = CertificateValidationResult.NetworkNameMissing;
			}
		else if (certificate.Signatures == null || !certificate.Signatures.Any()) {
			result = CertificateValidationResult.NoSignatures;
			}
		else {
			result = CertificateValidationResult.SignaturesValidated;
			foreach (Signature signature in certificate.Signatures!) {
				if (!ValidateSignature(subject, signature, certificate.Disposition)) {
					result = CertificateValidationResult.InvalidSignature;
					break;
					}
				}
			}

		return result;
		}
	#endregion

	#region internal

	/// <summary>
	/// Select a cryptographic algorithm driver according to the parameterized key.
	/// </summary>

	protected internal IAlgorithmDriver SelectDriver(AsymmetricAlgorithm key) 
		{
		IAlgorithmDriver driver;

		if (key is RSA) {
			driver = new RSADriver();
			}
		else {
			throw new NotImplementedException("E5067-14: algorithm [" + key + "] is not supported.");
			}

		return driver;
		}

	private AsymmetricAlgorithm ConvertToKeyObject(Object key)
		{
		if (key is RawPublicKeyInfo) {
			key = LoadPublicKey(key);
			}
		AsymmetricAlgorithm algorithm;
		if (key is CUBEPublicKeyInfo cubekey) {
			algorithm = cubekey.KeyObject!;
			}
		else if (key is AsymmetricAlgorithm asymmetric) {
			algorithm = asymmetric;
			}
		else {
			throw new ArgumentException("E5082-26: argument [" + key + "] was not accepted.");
			}
		return algorithm;
		}

	private Certificate ConvertCertificateRawItems(Certificate certificate)
		{
		// Normalizes raw or embedded keys into CUBEPublicKeyInfo in place, so the passed
		// certificate is modified.
		certificate.Subject!.PublicKey = LoadPublicKey(certificate.Subject.PublicKey);
		if (certificate.Signatures != null) {
			foreach (var signature in certificate.Signatures) {
				signature.PublicKey = signature.PublicKey != null ? LoadPublicKey(signature.PublicKey) : null;
				}
			}
		return certificate;
		}

	private static RSA GeneratePrivateKey()
		{
		return RSA.Create(2048);
		}

	private static RSA DecodePublicKey(Byte[] bytes)
		{
		RSAParameters parameters = bytes.DecodeRSAParametersPublicKey();
		RSA key = RSA.Create();
		key.ImportParameters(parameters);
		return key;
		}

	/// <summary>
	/// Re-imports the certificate through a PFX protected by a random one-time password so that the
	/// key is marked Exportable.
	/// </summary>
	private static X509Certificate2 MakeExportable(X509Certificate2 certificate)
		{
		Byte[] bytes = new Byte[64];
		RandomNumberGenerator.Create().GetBytes(bytes);
		String password = bytes.ToBase32();
		bytes = certificate.Export(X509ContentType.Pfx, password);
		certificate = new X509Certificate2(
			bytes,
			password,
			X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
		return certificate;
		}

	private void GenerateCredential(String filename, String subject)
		{
		DateTime utcnow;
		RSA? privatekey = null;
	
		try {
			utcnow = DateTime.UtcNow;
			// Truncated to midnight UTC, so the validity starts at the beginning of the current
			// day and lasts ten years.
			utcnow = new DateTime(utcnow.Year, utcnow.Month, utcnow.Day);
			privatekey = GeneratePrivateKey();
			CertificateRequest request = new CertificateRequest(subject, privatekey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			// Written with an empty password, which matches the String.Empty that
			// CredentialTryLoad passes to LoadPfx.
			Byte[] content = request.CreateSelfSigned(utcnow, utcnow.AddYears(10)).Export(X509ContentType.Pfx, String.Empty);
			File.WriteAllBytes(filename, content);
			}
		finally {
			privatekey?.Dispose();
			}
		}

	/// <summary>
	/// Returns null on a missing file or on any load failure, including a container without a
	/// private key. A warning is logged so that the caller can regenerate the file.
	/// </summary>
	private X509Certificate2? CredentialTryLoad(String filename)
		{
		Byte[] bytes;
		X509Certificate2? certificate = null;

		try {
			if (File.Exists(filename)) {
				bytes = File.ReadAllBytes(filename);
				certificate = LoadPfx(bytes, String.Empty);
				if (!certificate.HasPrivateKey) {
					throw new ApplicationException("E5121-07: container " + filename.Quote() + " private-key unavailable.");
					}
				}
			}
		catch (Exception exception) {
			certificate = null;
			Warning(true, "W5121-06: CUBE security failed to load credential from " + filename.Quote() + ", regenerate ...", exception);
			}

		return certificate;
		}

	/// <summary>
	/// Load an X.509 certificate from a buffer in PFX format.
	/// </summary>
	/// <param name="content">Certificate content.</param>
	/// <param name="password">Private-key password.</param>
	/// <returns>The leading certificate in the container.</returns>

	private X509Certificate2 LoadPfx(Byte[] content, String password)
		{
		X509Certificate2Collection collection;
		X509KeyStorageFlags flags;

		flags = X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet;
		collection = new X509Certificate2Collection();
		collection.Import(content, password, flags);
		if (collection.Count == 0) {
			throw new ArgumentException("E4680-32: key container does not contain any certificates.");
			}
		X509Certificate2 certificate = collection[0];
		if (!certificate.HasPrivateKey) {
			throw new ArgumentException("E4680-33: certificate private-key required.");
			}
		return certificate;
		}

	private Object GetDefaultKey()
		{
		AsymmetricAlgorithm defkey = _defaultkey ?? _automatickey.Value;
		if (!IsPrivateKeyAvailable(defkey)) {
			throw new ApplicationException("E5168-13: private key unavailable.");
			}
		return defkey;
		}

	/// <summary>
	/// Allowed only before the automatic key is created. A null argument clears the override, and a
	/// certificate is reduced to its RSA private key.
	/// </summary>
	void ISecurityProvider.SetDefaultKey(Object? argument)
		{
		RSA? rsa = null;

		if (_automatickey.IsValueCreated) {
			throw new InvalidOperationException("E5168-10: key already created.");
			}
		while (rsa == null) {
			if (argument is RSA matching) {
				rsa = matching;
				}
			else if (argument is X509Certificate2 certificate) {
				// A certificate without a private key yields null here, which leads to the null
				// branch and clears the default key instead of throwing.
				argument = certificate.GetRSAPrivateKey();
				}
			else {
				if (argument == null) {
					_defaultkey = null;
					return;
					}
				throw new ArgumentException("E5082-24: default key argument [" + argument.GetType().Name + "] was not supported.");
				}
			}
		if (rsa != null && !IsPrivateKeyAvailable(rsa)) {
			throw new ApplicationException("E5168-11: private key unavailable.");
			}
		else {
			_defaultkey = rsa;
			}
		}

	/// <summary>
	/// The to-be-signed sequence holds the network name, the public key info contents, [1]
	/// disposition and [2] timestamp ticks. Signing and validation must both build it through this
	/// method so that the bytes match.
	/// </summary>
	private Byte[] EncodeCertificateTBS(Subject subject, CertificateDisposition disposition, DateTime timesigned)
		{
		BERNode subjectpublickey = BERNode.Parse(Encode(subject.PublicKey!, SecurityFormat.SubjectPublicKey));
		BERNode tbs = BERNode.CreateSequence();
		tbs.Nodes.Add(BERNode.CreateUTF8String(subject.NetworkName));
		tbs.Nodes.Add(BERNode.CreateSequence(subjectpublickey.Nodes.ToArray()));
		tbs.Nodes.Add(BERNode.CreateContextSpecific(1, BERNode.CreateSignedInteger((Int32) disposition)));
		tbs.Nodes.Add(BERNode.CreateContextSpecific(2, BERNode.CreateSignedInteger(timesigned.Ticks)));
		return tbs.GetOuterBytes();
		}

	private Boolean ValidateSignature(Subject? subject, Signature signature, CertificateDisposition disposition)
		{
		Byte[] tbs = EncodeCertificateTBS(subject!, disposition, signature.TimeCreated);
		CUBEPublicKeyInfo signeekey = signature.PublicKey ?? subject!.PublicKey;
		Boolean validate = Verify(signeekey, tbs, signature.Verifier!);
		if (!validate) {
			Warning(true, "W4068-10: signature validation failed.");
			}
		return validate;
		}

	/// <summary>
	/// Tests for a usable private key by signing 16 random bytes. Any exception, including a
	/// non-RSA key, counts as unavailable.
	/// </summary>
	private Boolean IsPrivateKeyAvailable(AsymmetricAlgorithm key)
		{
		Boolean available;
		try {
			if (key is RSA rsa) {
				Byte[] data = new Byte[16];
				RandomNumberGenerator.Create().GetBytes(data);
				rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				}
			else {
				throw new NotSupportedException();
				}
			available = true;
			}
		catch (Exception ) {
			available = false;
			}
		return available;
		}

	/// <summary>
	/// Returns whether the parameterized private-key can be exported.
	/// </summary>
	/// <param name="key">Private key.</param>
	/// <returns>True if the private-key parameters can be exported.</returns>

	private Boolean IsPrivateKeyExportable(Object key)
		{
		Boolean exportable;

		try {
			if (key is RSA rsa) {
				rsa.ExportParameters(true);
				}
			else {
				throw new NotSupportedException();
				}
			exportable = true;
			}
		catch (Exception ) {
			exportable = false;
			}
		return exportable;
		}

	/// <summary>
	/// Returns a record containing the two public-key parameters modulus and exponent of the provided RSA parameters.
	/// The record is suitable for transmission to authenticate the sender of a message signed with a private-key corresponding
	/// to the parameterized private-key.
	/// </summary>

	protected virtual CUBEPublicKeyInfo LoadRsaKey(RSA rsa)
		{
		Boolean keypair = false;
		Byte[] publickeybits = Encode(rsa, SecurityFormat.SubjectPublicKey);
		// The identifier is the Base32 form of the SHA-1 hash of the encoded public key info, so
		// the same public key always gets the same identifier.
		String identifier = publickeybits.ToSHA1().ToBase32();

		keypair = IsPrivateKeyAvailable(rsa);
		return new X4036PublicKeyInfo(identifier, rsa, publickeybits, keypair);
		}

	private X509Certificate2 LoadFile(String filename, SecurityLoadParameters parameters)
		{
		// EphemeralKeySet keeps the imported keys off persistent storage. The file must hold
		// exactly one certificate; an empty file also throws, despite the message text.
		X509KeyStorageFlags flags = X509KeyStorageFlags.EphemeralKeySet;
		X509Certificate2Collection collection = new X509Certificate2Collection();

		collection.Import(filename, parameters.Password, flags);
		if (1 != collection.Count) {
			throw new ArgumentException("E5121-18: container contains multiple certificates.");
			}

		return collection[0];
		}

	/// <summary>
	/// Expects SEQUENCE { SEQUENCE { algorithm OID, ... }, BIT STRING }, the SubjectPublicKeyInfo
	/// layout. Only the RSA OID is accepted.
	/// </summary>
	private Object LoadBinary(Byte[] binary, SecurityLoadParameters? parameters)
		{
		Object key;

		try {
			BERNode node = BERNode.Parse(binary);
			DecodeCheck(node.Tag == UniversalTags.SEQUENCE);
			DecodeCheck(2 == node.Nodes.Count);

			BERNode information = node.Nodes[0];
			BERNode bytes = node.Nodes[1];
			DecodeCheck(information.Tag == UniversalTags.SEQUENCE);
			DecodeCheck(0 < information.Nodes.Count);

			ObjectIdentifier oid = information.Nodes[0].GetObjectIdentifier();
			DecodeCheck(bytes.Tag == UniversalTags.BIT_STRING);
			if (oid == CubeNetSecurityConverter.id_RSA) {
				key = DecodePublicKey(bytes.GetBitString());
				}
			else {
				throw new NotSupportedException("E4056-06: algorithm " + oid + " was not supported.");
				}
			}
		catch (Exception exception) {
			Warning(true, "W5082-22: public key decoding error:", exception, HexDump.Convert(binary, 16));
			// The input is logged as a hex dump and then the exception is rethrown with its stack
			// preserved.
			throw exception.PreserveStackTrace();
			}

		return key;
		}

	#endregion
	}
}
