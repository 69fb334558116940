/*
 * Exposes database backup, restore and per-server extraction operations by delegating to the
 * injected IDatabaseExtractor, each method requiring the AdminSettings privilege. Long-running
 * work is wrapped in small private task classes whose StartExtract method is handed to
 * TaskService.Start, and the long it returns goes back to the caller. ExtractAppServer instead
 * runs synchronously and returns the extracted file as bytes. Both extraction paths first require
 * that the target server's parent is the database owner.
 */
using System.IO;

using Contracts;
using Contracts.Attributes;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.Exceptions;
using Contracts.Services;
using Contracts.Utils;
using DB.Dao.Interfaces;
using DB.Extract;

namespace Server.Services
{
    public class ExtractService : IExtractService
    {
        public IDatabaseExtractor DatabaseExtractor { private get; set; }
        public ITaskService TaskService { private get; set; }
        public IApplicationServerDao ApplicationServerDao { private get; set; }
        public IAuditService AuditService { private get; set; }
        public IContextService ContextService { private get; set; }

        [RequireAnyPrivilege("", Privilege.AdminSettings)]
        public long PrepareDbBackup()
        {
            // Backup is refused on a central-level server, and this check runs before any task is
            // created or started.
            if (ContextService.ServerType == ApplicationServerType.Central)
                throw new IxmenexException("Попытка сделать бэкап базы данных центрального уровня - данный метод не предназначен для этого");
            // BackupTask captures the extractor so that TaskService can call a method taking only
            // a TaskAsyncResult.
            var task = new BackupTask(DatabaseExtractor);
            return TaskService.Start(task.StartExtract, null, null);
        }

        [RequireAnyPrivilege("", Privilege.AdminSettings)]
        public byte[] ReadFromBackup(string backupGuid, int size)
        {
            return DatabaseExtractor.ReadInfo(backupGuid, size);
        }

        [RequireAnyPrivilege("", Privilege.AdminSettings)]
        public DbBackupInfo PrepareDbFromBackup()
        {
            return DatabaseExtractor.PrepareDbFromBackup();
        }

        [RequireAnyPrivilege("", Privilege.AdminSettings)]
        public void MakeDbFromBackup(DbBackupInfo dbBackupInfo)
        {
            DatabaseExtractor.MakeDbFromBackup(dbBackupInfo);
        }

        /// <summary>
        /// Выгрузка БД дочернего сервера в файл
        /// </summary>
        [RequireAnyPrivilege("", Privilege.AdminSettings)]
        [Audit("Выгрузка базы", "'AppServerId = '+[0]")]
        public byte[] ExtractAppServer(long appServerId)
        {
            // Only a direct child of the database owner may be extracted; servers further down the
            // tree or in another branch are rejected before any file is created.
            if (ApplicationServerDao.Get(appServerId).Parent.Id != ApplicationServerDao.GetDbOwnerId())
            {
                throw new IxmenexException("Попытка выгрузить базу, не являющуюся частью вашей базы");
            }
            var appServer = ApplicationServerDao.Get(appServerId);
            // Path.GetTempFileName creates an empty temporary file. The extractor writes into it,
            // and the whole file is then read into one byte array sized to the stream length.
            var fileInfo = new FileInfo(Path.GetTempFileName());
            byte[] buffer;
            try
            {
                DatabaseExtractor.ExtractToFile(appServerId, fileInfo, true);
                using (var stream = fileInfo.OpenRead())
                {
                    buffer = new byte[stream.Length];
                    stream.Read(buffer, 0, (int)stream.Length);
                }
            }
            finally
            {
                // The finally block deletes the temporary file whether extraction and reading
                // succeed or throw.
                fileInfo.Delete();
            }
            // This explicit audit record, carrying the server code, is saved only after the bytes
            // were read, so a failed extraction stores no such record.
            AuditService.Save(AuditEventType.ExtractAppServerInfo, appServer.Code);
            return buffer;
        }

        [RequireAnyPrivilege("", Privilege.AdminSettings)]
        [Audit("Выгрузка базы", "'AppServerId = '+[0]")]
        public long ExtractAppServerAsync(long appServerId)
        {
            if (ApplicationServerDao.Get(appServerId).Parent.Id != ApplicationServerDao.GetDbOwnerId())
            {
                throw new IxmenexException("Попытка выгрузить базу, не являющуюся частью вашей базы");
            }
            // Stage labels paired with numbers, handed unchanged to TaskService.Start together
            // with the extraction delegate.
            var steps = new System.Collections.Generic.Dictionary<string, double>
            {
                {"Создание схемы новой базы", 0},
                {"Выбор данных для выгрузки", 5.70},
                {"%exp", 0.12},
                {"Выгрузка справочников", 22.60},
                {"%stat", 0.05},
                {"Выгрузка данных", 35.30},
                {"%dyn", 0.17},
                {"Генерация цикла миграции", 99.90},
                {"Формирование новой базы", 99.90}
            };
            // ExtractTask binds the server id so that the delegate matches the signature that
            // takes only a TaskAsyncResult.
            var task = new ExtractTask(DatabaseExtractor, appServerId);
            return TaskService.Start(task.StartExtract, null, steps);
        }

        /// <summary>
        /// Технический класс - для выгрузки
        /// </summary>
        private class ExtractTask
        {
            private readonly IDatabaseExtractor databaseExtractor;
            private readonly long appServerId;

            public ExtractTask(IDatabaseExtractor databaseExtractor, long appServerId)
            {
                this.databaseExtractor = databaseExtractor;
                this.appServerId = appServerId;
            }

            public void StartExtract(TaskAsyncResult asyncResult)
            {
                // The async path writes into a fresh temporary file and passes asyncResult on, so
                // the extractor can report through it.
                var fileInfo = new FileInfo(Path.GetTempFileName());
                databaseExtractor.ExtractToFileAsync(appServerId, fileInfo, asyncResult, true);
            }
        }

        /// <summary>
        /// Технический класс - для бэкапа
        /// </summary>
        private class BackupTask
        {
            private readonly IDatabaseExtractor databaseExtractor;

            public BackupTask(IDatabaseExtractor databaseExtractor)
            {
                this.databaseExtractor = databaseExtractor;
            }

            public void StartExtract(TaskAsyncResult asyncResult)
            {
                databaseExtractor.PrepareDbBackupAsync(asyncResult);
            }
        }
    }
}
