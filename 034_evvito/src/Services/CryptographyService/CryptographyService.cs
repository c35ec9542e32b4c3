/*
 * Encrypts and decrypts the text content of streams with AES. The key and IV are derived once in
 * the constructor from a fixed password, so every instance shares them. Encrypt reads the whole
 * input as text, encrypts it, and returns a stream holding the Base64 form as ASCII bytes. Decrypt
 * accepts exactly that shape: it reads the text, Base64-decodes it and returns the plaintext bytes
 * in a rewound stream. Both public methods rewind seekable inputs first, so the caller's current
 * position doesn't matter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using evvito.Services.CryptographyService.Contracts;

namespace evvito.Services.CryptographyService
{
    public class CryptographyService : ICryptographyService
    {
        /// <summary>
        /// Used only by the constructor as the key-derivation password. Changing it changes both
        /// key and IV, so text encrypted before the change can no longer be decrypted.
        /// </summary>
        public const string Password = "<crypto-password>";

        // Our crypto key.
        private byte[] _cryptoKey;

        // Our crypto initialization vector (IV).
        private byte[] _cryptoInitVector;

        /// <summary>
        /// The two GetBytes calls continue one derived byte sequence. The 32-byte key (AES-256) and
        /// the 16-byte IV (one AES block) are therefore different bytes, and swapping or resizing
        /// the calls changes both. Because key and IV are fixed, equal plaintexts always give equal
        /// ciphertext.
        /// </summary>
        public CryptographyService()
        {
            // The salt is the ASCII text of the password's length rather than random bytes, so the
            // derivation gives the same key and IV on every run.
            var salt = Encoding.ASCII.GetBytes(Password.Length.ToString());

            var passwordBytes = new PasswordDeriveBytes(Password, salt);

            // This is to derive the Crypto Key to Encrypt and Decrypt the given stream.
            _cryptoKey = passwordBytes.GetBytes(32);

            // This is to derive the Crypto Initial Vector to Encrypt and Decrypt the given stream.
            _cryptoInitVector = passwordBytes.GetBytes(16);
        }

        /// <summary>
        /// Returns a new MemoryStream positioned at 0. Text that is not valid Base64 throws
        /// FormatException from the decode, outside the wrapping in DecryptStringFromBytes. An
        /// empty input decodes to an empty array and is rejected there.
        /// </summary>
        public Stream Decrypt(Stream streamToDecrypt)
        {
            if (streamToDecrypt == null)
            {
                throw new ArgumentNullException("Stream to decrypt has no content.");
            }

            // This is to convert the content of input stream to string.
            string encryptedURL = GetContentOfStream(streamToDecrypt);

            // Convert Encrypted content to byte array
            byte[] encryptedByteArray = Convert.FromBase64String(encryptedURL);

            // Decrypt the byte array
            Stream decryptedStream = DecryptStringFromBytes(encryptedByteArray);

            return decryptedStream;
        }

        /// <summary>
        /// An empty input stream gives an empty string, which EncryptStringToBytes rejects.
        /// Otherwise the result is ASCII Base64 text in a MemoryStream positioned at 0, the format
        /// Decrypt expects.
        /// </summary>
        public Stream Encrypt(Stream streamToEncrypt)
        {
            if (streamToEncrypt == null)
            {
                throw new ArgumentNullException("Stream to encrypt has no content.");
            }

            // This is to convert the content of input stream to string.
            string URL = GetContentOfStream(streamToEncrypt);

            // Encrypt the string
            byte[] cypherText = EncryptStringToBytes(URL);

            // Convert encrypted byte array to string
            string cypherString = Convert.ToBase64String(cypherText);

            // Convert the string to encoded byte array.
            byte[] encryptedByteArray = Encoding.ASCII.GetBytes(cypherString);

            return new MemoryStream(encryptedByteArray); ; // Return MemoryStream with Encrypted content.
        }

        /// <summary>
        /// This converts the MemoryStream to String.
        /// </summary>
        /// <param name="memoryStream">MemoryStream to be converted.</param>
        /// <returns>String contains contents of the input MemoryStream</returns>
        private string GetContentOfStream(Stream memoryStream)
        {
            // Non-seekable streams are read from wherever they currently are.
            if (memoryStream.CanSeek)
            {
                memoryStream.Seek(0, SeekOrigin.Begin);
            }

            // The reader is not disposed, so the caller's stream stays open. It detects a byte
            // order mark and otherwise decodes as UTF-8.
            StreamReader readerForMemoryStream = new(memoryStream);

            // Return the readed stream as string.
            return readerForMemoryStream.ReadToEnd();
        }

        /// <summary>
        /// This methods Decrypt the received bytearray using Aes .
        /// </summary>
        /// <param name="cipherText">Byte array to decrypt.</param>
        /// <returns>Stream contains decrypted content of the input byte array.</returns>
        private Stream DecryptStringFromBytes(byte[] cipherText)
        {
            Stream toReturn = new MemoryStream();

            // This check sits outside the try, so empty input reaches the caller as
            // ArgumentNullException rather than as the wrapped error below.
            if (cipherText == null || cipherText.Length == 0)
                throw new ArgumentNullException("string to decrypt cannot be null or empty.");
            try
            {
                // Create Aes
                using Aes aesAlg = Aes.Create();

                // Assign crypto key
                aesAlg.Key = _cryptoKey;

                // Assign crypto IV
                aesAlg.IV = _cryptoInitVector;

                // Create a decrytor to perform the stream transform.
                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                // Create the streams used for decryption.
                using MemoryStream msDecrypt = new(cipherText);
                using CryptoStream csDecrypt = new(msDecrypt, decryptor, CryptoStreamMode.Read);

                // Copy the Decrypted content to return Stream.
                csDecrypt.CopyTo(toReturn);
                // Rewinds so the caller reads the plaintext from the start rather than from the
                // end position that CopyTo leaves.
                toReturn.Position = 0;
            }
            catch (Exception ex)
            {
                // Any failure inside the try reaches the caller as InvalidOperationException with
                // the original as inner exception. For example, a CryptographicException from bad
                // padding is wrapped this way.
                throw new InvalidOperationException("Unable to Encrypt the file.", ex);
            }

            return toReturn; // Return Decrypted content
        }

        /// <summary>
        /// This methods encrypt the received string message to byte array using Aes.
        /// </summary>
        /// <param name="plainText">String to encrypt.</param>
        /// <returns>byte array contains encrypted content of the input string.</returns>
        private byte[] EncryptStringToBytes(string plainText)
        {
            byte[] encrypted;

            // Null or empty text is rejected, so a stream with no content can never be encrypted.
            if (string.IsNullOrEmpty(plainText))
                throw new ArgumentNullException("string to encrypt cannot be null or empty.");

            // Create Aes
            using Aes aesAlg = Aes.Create();

            // Assign crypto key
            aesAlg.Key = _cryptoKey;

            // Assign crypto IV
            aesAlg.IV = _cryptoInitVector;

            // Create a encrytor to perform the stream transform.
            ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

            // Create the streams used for encryption.
            using (MemoryStream msEncrypt = new())
            {
                using CryptoStream csEncrypt = new(msEncrypt, encryptor, CryptoStreamMode.Write);
                // The writer encodes as UTF-8 without a byte order mark. Disposing it flushes it
                // and closes the CryptoStream, which writes the final padded block into msEncrypt.
                // That is why ToArray must come after this block; it still works on the closed
                // MemoryStream.
                using (StreamWriter swEncrypt = new(csEncrypt))
                {

                    // Write all data to the stream.
                    swEncrypt.Write(plainText);
                }
                // Return encrypted data.
                encrypted = msEncrypt.ToArray();
            }

            // Return encrypted data
            return encrypted;
        }
    }
}
