using System;
using System.IO;
using System.Security.Cryptography;

using Contracts.Utils;

using DB.Objects;

namespace Server.Services.Crypto {
    /// <summary>
    /// The encrypting half of CryptedDataReader: a new Rijndael key and IV wrapped with the
    /// receiver's RSA public key (PKCS#1 v1.5) into the header, then the ciphertext.
    /// </summary>
    public class CryptedDataWriter : CryptedData {
        public byte[] Encrypt(byte[] data, SecurityKey receiverKey) {
            data.CheckArgumentNull("data");
            receiverKey.CheckArgumentNull("receiverKey");
            receiverKey.PublicKey.CheckArgumentNull("receiverKey.PublicKey");

            CspParameters param = new CspParameters();
            param.Flags = CspProviderFlags.UseMachineKeyStore;
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048, param);
            rsa.ImportCspBlob(Convert.FromBase64String(receiverKey.PublicKey));

            using (Rijndael rijndael = Rijndael.Create()) {
                CryptedFileHeader header = new CryptedFileHeader();
                header.CryptedRijndaelKey = rsa.Encrypt(rijndael.Key, false);
                header.CryptedRijndaelIV = rsa.Encrypt(rijndael.IV, false);

                using (MemoryStream result = new MemoryStream()) {
                    byte[] headerBytes = header.ToArray();
                    result.Write(headerBytes, 0, headerBytes.Length);
                    using (CryptoStream cs = new CryptoStream(result, rijndael.CreateEncryptor(), CryptoStreamMode.Write)) {
                        cs.Write(data, 0, data.Length);
                        cs.FlushFinalBlock();
                        return result.ToArray();
                    }
                }
            }
        }

        /// <summary>A new 2048-bit RSA pair into the key: both halves as base64 CSP blobs.</summary>
        public static void GenerateKey(SecurityKey key) {
            CspParameters param = new CspParameters();
            param.Flags = CspProviderFlags.UseMachineKeyStore;
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048, param);
            key.PublicKey = Convert.ToBase64String(rsa.ExportCspBlob(false));
            key.PrivateKey = Convert.ToBase64String(rsa.ExportCspBlob(true));
        }
    }
}
