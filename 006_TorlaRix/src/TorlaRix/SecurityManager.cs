using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TorlaRix
{
	internal class SecurityManager
	{
		private const int BUFFER_SIZE = 1048576;
		private const int CHECKSUM_SIZE = 32;
		private const int SALT_IV_SIZES = 16;
		private const int KEY_SIZE_BYTES = 32;
		private const int KEY_SIZE_BITS = 256;

        #region internal methods
		/// <summary>
		/// Calculates the checksum of the stream returns the checksum in a byte array.
		/// </summary>
		/// <param name="inputStream"></param>
		/// <param name="outputStream"></param>
		/// <returns>32 byte array.</returns>
		public byte[] LoadChecksumStream(byte[] byHeaderInformation, Stream inputStream, Stream outputStream)
		{
			//Get the initilization vector from the encrypted stream.
			//We are using AES (Rijndael) encryption which has a constant block size and an initialization vector with length of the block size.
			byte[] iv = new byte[SALT_IV_SIZES];
			byte[] salt = new byte[SALT_IV_SIZES];
			byte[] checkSum = new byte[CHECKSUM_SIZE];
			// Stream layout: header, 16-byte IV, 16-byte salt, 32-byte checksum, then ciphertext.
			// With an 8-byte header, the ciphertext starts at 8 + 16 + 16 + 32 = 72. The header
			// bytes themselves are not compared.
			inputStream.Position = byHeaderInformation.Length;
			inputStream.Read(iv, 0, SALT_IV_SIZES);
			inputStream.Read(salt, 0, SALT_IV_SIZES);
			inputStream.Read(checkSum, 0, CHECKSUM_SIZE);

			// The checksum bytes are also the secret from which the AES key is derived.
			SymmetricAlgorithm symAlgorithm = SecurityManager.CreateAesAlgorithm(checkSum, salt);
			symAlgorithm.IV = iv;

			//The CryptoStream will be read in blocks of BUFFER_SIZE so as not to consume too
			//much memory.
			using (CryptoStream cryptStream = new CryptoStream(inputStream, symAlgorithm.CreateDecryptor(), CryptoStreamMode.Read))
			{
				int iBytesRead;
				byte[] buffer = new byte[BUFFER_SIZE];
				while ((iBytesRead = cryptStream.Read(buffer, 0, BUFFER_SIZE)) != 0)
				{
					outputStream.Write(buffer, 0, iBytesRead);
				}
				// outputStream must be seekable. It is rewound so the caller reads the plaintext
				// from the start. Leaving the using block also closes inputStream.
				outputStream.Position = 0;
			}
			return checkSum;
		}

		private static SymmetricAlgorithm CreateAesAlgorithm(byte[] secretData, byte[] salt)
		{
			var keyDeriver = new PasswordDeriveBytes(secretData, salt, "SHA256", 1000);

			var alg = Aes.Create();
			// KeySize is set before Key; 256 bits matches the 32 derived bytes.
			alg.KeySize = KEY_SIZE_BITS;
			alg.Key = keyDeriver.GetBytes(KEY_SIZE_BYTES);
			// With PKCS7, a wrong key usually fails at the final block with a
			// CryptographicException.
			alg.Padding = PaddingMode.PKCS7;

			return alg;
		}

		#endregion internal methods
	}
}
