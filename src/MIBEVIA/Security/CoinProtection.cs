using System.Security.Cryptography;

namespace MIBEVIA.Security
{
	/// <summary>
	/// Encryption and decryption services for VX Coins.
	/// </summary>
	/// <date>20230118</date>
	public class CoinProtection
	{
		private byte[] _secret;
		private readonly byte[] _senderblockkey;

		public CoinProtection(byte[] coinsecret, byte[] senderblockkey)
		{
			_secret = coinsecret;
			_senderblockkey = senderblockkey;
		}

		/// <summary>
		/// AES-256 encryption of coin payload.
		/// </summary>
		/// <date>20230118</date>
		public byte[] ProtectCoin(byte[] plaintext)
		{
			var (key, iv) = DeriveKeyMaterial();
			using var aesAlg = CreateAes();
			using var encryptedStream = new MemoryStream();
			using var encryptor = aesAlg.CreateEncryptor(key, iv);
			using var cryptoStream = new CryptoStream(encryptedStream, encryptor, CryptoStreamMode.Write);
			cryptoStream.Write(plaintext);
			// FlushFinalBlock writes the padded last block. Without it the ciphertext is
			// truncated.
			cryptoStream.FlushFinalBlock();
			return encryptedStream.ToArray();
		}
	
		public byte[] UnProtectCoin(byte[] ciphertext)
		{
			var (key, iv) = DeriveKeyMaterial();
			using var aesAlg = CreateAes();
			using var destinationStream = new MemoryStream();
			using var decryptor = aesAlg.CreateDecryptor(key, iv);
			using var cryptoStream = new CryptoStream(destinationStream, decryptor, CryptoStreamMode.Write);
			cryptoStream.Write(ciphertext);
			cryptoStream.FlushFinalBlock();
			cryptoStream.Flush();
			return destinationStream.ToArray();
		}

		private Aes CreateAes()
		{
			var aesAlg = Aes.Create();
			aesAlg.Mode = CipherMode.CBC;
			aesAlg.Padding = PaddingMode.PKCS7;
			return aesAlg;
		}

		/// <summary>
		/// Key and IV material derived from the sender secret and the sender block 
		/// key, which are combined in a 10000-iteration SHA-256 key derivation operation.
		/// </summary>
		/// <date>20230118</date>
		private (byte[] key, byte[] iv) DeriveKeyMaterial()
		{
			// Key and IV come from one PBKDF2-SHA256 stream: the first 32 bytes are the key, the
			// next 16 the IV. Reordering the calls breaks decryption of existing payloads. The
			// same inputs always give the same IV.
			using var keyDerivation = new Rfc2898DeriveBytes(_secret, _senderblockkey, 10000, HashAlgorithmName.SHA256);
			var key = keyDerivation.GetBytes(32);
			var iv = keyDerivation.GetBytes(16);
			return (key, iv);
		}

		private static byte[] GenerateRandom(int length)
		{
			var random = new byte[length];
			using (var generator = RandomNumberGenerator.Create())
				generator.GetBytes(random);
			return random;
		}
	}
}
