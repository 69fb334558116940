/*
 * Implements ICryptoService by delegating to CryptedData, CryptedDataReader and CryptedDataWriter,
 * with keys fetched from SecurityKeyDao on each call. Decryption always uses the database owner's
 * key; encryption uses the receiving application server's key.
 */
using DB.Dao.Interfaces;
using DB.Objects;
using DB.Services.Interfaces;

namespace Server.Services.Crypto
{
    /// <summary>
    /// Шифрование пакетов обмена: для адресата - его открытым ключом (SECURITY_KEY), расшифровка -
    /// закрытым ключом владельца базы.
    /// </summary>
    public class CryptoService : ICryptoService
    {
        /// <summary>
        /// Write-only; it must be set before Decrypt, Encrypt or Save is called.
        /// </summary>
        public ISecurityKeyDao SecurityKeyDao { private get; set; }

        public bool IsCrypted(byte[] data)
        {
            return CryptedData.HasValidHeader(data);
        }

        public byte[] Decrypt(byte[] data)
        {
            return new CryptedDataReader().Decrypt(data, SecurityKeyDao.GetDbOwnerSecurityKey());
        }

        public byte[] Encrypt(byte[] data, long forServerId)
        {
            return new CryptedDataWriter().Encrypt(data, SecurityKeyDao.GetForAppServer(forServerId));
        }

        public void GenerateKey(SecurityKey key)
        {
            CryptedDataWriter.GenerateKey(key);
        }

        public void Save(SecurityKey key)
        {
            SecurityKeyDao.Save(key);
        }
    }
}
