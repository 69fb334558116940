/*
 * Decrypts data laid out as a header followed by a payload. The RSA private key from a SecurityKey
 * unwraps the symmetric key and IV stored in the header, and the remaining bytes run through a
 * Rijndael decryptor. Arguments, key and header are checked before any decryption starts.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using Contracts.Exceptions;
using Contracts.Utils;

using DB.Objects;

namespace Server.Services.Crypto {
    public class CryptedDataReader : CryptedData {
        public byte[] Decrypt(byte[] data, SecurityKey myKey) {
            data.CheckArgumentNull("data");
            myKey.CheckArgumentNull("myKey");
            myKey.PrivateKey.CheckArgumentNull("myKey.PrivateKey");

            if (data.Length < headerSize) {
                throw new ArgumentException("Invalid data size " + data.Length, "data");
            }

            CryptedFileHeader header = CryptedFileHeader.FromArray(data);

            if (!IsValid(header)) {
                throw new IxmenexException("Invalid header signature");
            }

            CspParameters param = new CspParameters();
            param.Flags = CspProviderFlags.UseMachineKeyStore;
            // The private key arrives as a base64 CSP blob, and its key container is placed in the
            // machine key store.
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048, param);
            rsa.ImportCspBlob(Convert.FromBase64String(myKey.PrivateKey));

            // Both fields are decrypted with PKCS#1 v1.5 padding because OAEP is turned off.
            byte[] iv = rsa.Decrypt(header.CryptedRijndaelIV, false);
            byte[] key = rsa.Decrypt(header.CryptedRijndaelKey, false);
            rsa.Clear();
            // The Rijndael.Create defaults apply, CBC mode with PKCS7 padding, so the data must
            // have been encrypted with the same settings.
            ICryptoTransform decrypt = Rijndael.Create().CreateDecryptor(key, iv);

            MemoryStream ms = new MemoryStream(data);
            // Decryption starts right after the header. Output is streamed in 1 MB chunks into a
            // buffer presized to the input length, which the plaintext cannot exceed.
            ms.Seek(headerSize, SeekOrigin.Begin);
            using (decrypt)
            using (CryptoStream cs = new CryptoStream(ms, decrypt, CryptoStreamMode.Read)) {
                byte[] buffer = new byte[1024 * 1024];
                using (MemoryStream result = new MemoryStream(data.Length)) {
                    int readed;
                    while ((readed = cs.Read(buffer, 0, buffer.Length)) > 0) {
                        result.Write(buffer, 0, readed);
                    }
                    result.Flush();
                    return result.ToArray();
                }
            }
        }
    }
}
