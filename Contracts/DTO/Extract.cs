using System;
using Contracts.DTO;

namespace Contracts.DTO
{
    /// <summary>
    /// Восстановление базы из резервной копии: сервер задаёт, для какого сервера он ждёт копию (AppServerCode),
    /// клиент кладёт в Data базу, прочитанную ранее через ReadFromBackup.
    /// </summary>
    [Serializable]
    public class DbBackupInfo
    {
        public string AppServerCode { get; set; }

        public byte[] Data { get; set; }
    }
}

namespace Contracts.Services
{
    /// <summary>Резервная копия базы, восстановление из неё и выгрузка базы дочернего сервера.</summary>
    public interface IExtractService
    {
        long PrepareDbBackup();

        byte[] ReadFromBackup(string backupGuid, int size);

        DbBackupInfo PrepareDbFromBackup();

        void MakeDbFromBackup(DbBackupInfo dbBackupInfo);

        byte[] ExtractAppServer(long appServerId);

        long ExtractAppServerAsync(long appServerId);
    }
}
