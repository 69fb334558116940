using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Contracts;
using Contracts.DTO.Reports;
using Contracts.Services;
using DB.Dao.Interfaces;
using DB.Objects;
using FirebirdSql.Data.FirebirdClient;
using Spring.Data.Common;

namespace DB.SeverInfo
{
    public interface IServerInfo
    {
        ApplicationServerType ServerType { get; }
        bool PrivilegeLevelIsCorrect(Privilege privilege);
        IEnumerable<Privilege> FilterPrivileges(IEnumerable<Privilege> privileges);
    }

    /// <summary>
    /// Уровень сервера - по владельцу базы. Привилегия годится на сервере не ниже её уровня
    /// (номер привилегии / 100000: 0 - ОУ, 1 - МУО, 2 - центр).
    /// </summary>
    public class ServerInfo : IServerInfo
    {
        public IApplicationServerDao ApplicationServerDao { private get; set; }

        public ApplicationServerType ServerType
        {
            get
            {
                ApplicationServer owner = ApplicationServerDao.GetDbOwner();
                if (owner is CentralAppServer)
                    return ApplicationServerType.Central;
                if (owner is RegionAppServer)
                    return ApplicationServerType.Region;
                return string.IsNullOrEmpty(((SchoolAppServer)owner).GroupCode)
                           ? ApplicationServerType.School
                           : ApplicationServerType.GroupServer;
            }
        }

        public bool PrivilegeLevelIsCorrect(Privilege privilege)
        {
            int level = ServerType == ApplicationServerType.Central ? 2 : ServerType == ApplicationServerType.Region ? 1 : 0;
            return (int)privilege / 100000 <= level;
        }

        public IEnumerable<Privilege> FilterPrivileges(IEnumerable<Privilege> privileges)
        {
            return (privileges ?? Enumerable.Empty<Privilege>()).Where(PrivilegeLevelIsCorrect).ToList();
        }
    }
}

namespace DB.Utils
{
    public static class RoleManagerService
    {
        /// <summary>Хеш пароля: SHA-1 от UTF-8, в Base64.</summary>
        public static string GetPasswordHash(string password)
        {
            using (var sha = SHA1.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? "")));
        }
    }
}

namespace DB.Database.Firebird
{
    public partial class FirebirdDatabase
    {
        public static void CloseAllConnections()
        {
            FbConnection.ClearAllPools();
        }
    }
}

namespace DB.Database.Oracle
{
    /// <summary>
    /// Выгрузка центра (по имени - для Oracle); работает на настроенном поставщике, схему берёт из образцовой базы.
    /// </summary>
    public class OracleDatabaseExtractor : Firebird.FirebirdDatabaseExtractor
    {
        /// <summary>
        /// Образцовая база центра (строка подключения "FbDatabaseSample" в App.config).
        /// </summary>
        public static string ConnectionStringToFbDatabaseSample
        {
            get { return FirebirdDbProvider.ResolvePath(ConfigurationManager.ConnectionStrings["FbDatabaseSample"].ConnectionString); }
        }
    }
}

namespace DB.Extract
{
    public interface IDatabaseExtractor
    {
        void ExtractToFile(long appServerId, FileInfo file, bool createMigrationCycle);
        /// <summary>Выгрузка в файл как задача: Result - байты выгруженной базы.</summary>
        void ExtractToFileAsync(long appServerId, FileInfo file, Contracts.DTO.TaskAsyncResult asyncResult, bool createMigrationCycle);
        /// <summary>Копия всей базы под новым guid: Result - guid, по нему ReadInfo читает копию.</summary>
        void PrepareDbBackupAsync(Contracts.DTO.TaskAsyncResult asyncResult);
        /// <summary>Следующие size байт копии (пусто - копия прочитана).</summary>
        byte[] ReadInfo(string guid, int size);
        Contracts.DTO.DbBackupInfo PrepareDbFromBackup();
        /// <summary>Полученная база заменит текущую при следующем запуске (converted.new).</summary>
        void MakeDbFromBackup(Contracts.DTO.DbBackupInfo dbBackupInfo);
    }
}

namespace DB.Reports
{
    /// <summary>
    /// Генератор отчёта по списку ОУ за учебный год.
    /// </summary>
    public abstract class ReportGenerator
    {
        public NHibernate.ISessionFactory SessionFactory { get; set; }

        public IDisposable InitializeDbContext(bool open = true)
        {
            return open ? new Spring.Data.NHibernate.SessionScope(SessionFactory, true) : null;
        }

        public abstract DtoReport DoGenerate(IList<Ou> ous, long studyYearId);
    }
}

namespace DB.Reports2009
{
    public abstract class Report2009Generator : Reports.ReportGenerator
    {
    }
}
