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
    /// Чтение базы для отчёта: в сессии, привязанной к потоку, или в своей на время чтения;
    /// отчёт - таблица (заголовок, колонки, строки ячеек).
    /// </summary>
    public abstract class ReportReader
    {
        public NHibernate.ISessionFactory SessionFactory { get; set; }

        public IDisposable InitializeDbContext(bool open = true)
        {
            return open ? new Spring.Data.NHibernate.SessionScope(SessionFactory, true) : null;
        }

        protected T Do<T>(Func<NHibernate.ISession, T> work)
        {
            using (InitializeDbContext())
                return work(SessionFactory.GetCurrentSession());
        }

        /// <summary>Дата отчёта за учебный год: сегодня, если оно в году, иначе конец года.</summary>
        protected static DateTime DateIn(StudyYear year)
        {
            return year.Period.Contains(DateTime.Today) ? DateTime.Today : year.Period.EndDate ?? DateTime.Today;
        }

        protected static DtoReport NewReport(ReportType reportType, string caption, params string[] columns)
        {
            return new DtoReport { ReportType = reportType, Caption = caption, Columns = columns.ToList() };
        }

        /// <summary>Ячейки строкой: дата - короткой датой, дробное - до сотых, null - пусто.</summary>
        protected static void AddRow(DtoReport report, params object[] cells)
        {
            report.Rows.Add(new DtoReportRow { Cells = cells.Select(c => c == null ? "" : c is DateTime ? ((DateTime)c).ToShortDateString()
                                                                               : c is double ? ((double)c).ToString("0.##") : c.ToString()).ToList() });
        }
    }

    /// <summary>
    /// Генератор отчёта по списку ОУ за учебный год.
    /// </summary>
    public abstract class ReportGenerator : ReportReader
    {
        public virtual DtoReport Generate(IList<Ou> ous, StudyYear studyYear)
        {
            return DoGenerate(ous, studyYear.Id);
        }

        public abstract DtoReport DoGenerate(IList<Ou> ous, long studyYearId);

        /// <summary>
        /// Сумма отчётов одного вида: строки с равными нечисловыми ячейками складываются по числовым,
        /// остальные добавляются.
        /// </summary>
        public virtual DtoReport Sum(IList<DtoReport> reports)
        {
            DtoReport result = NewReport(reports[0].ReportType, reports[0].Caption, reports[0].Columns.ToArray());
            foreach (DtoReportRow row in reports.SelectMany(r => r.Rows))
            {
                DtoReportRow same = result.Rows.FirstOrDefault(r => Key(r) == Key(row));
                if (same == null)
                    result.Rows.Add(new DtoReportRow { Cells = row.Cells.ToList() });
                else
                    for (int i = 0; i < same.Cells.Count && i < row.Cells.Count; i++)
                        if (IsNumber(same.Cells[i]) && IsNumber(row.Cells[i]))
                            same.Cells[i] = (double.Parse(same.Cells[i]) + double.Parse(row.Cells[i])).ToString("0.##");
            }
            return result;
        }

        private static bool IsNumber(string cell)
        {
            double value;
            return double.TryParse(cell, out value);
        }

        private static string Key(DtoReportRow row)
        {
            return string.Join("|", row.Cells.Select(c => IsNumber(c) ? "" : c).ToArray());
        }
    }

    /// <summary>Отчёт за период.</summary>
    public interface IPeriodReportGenerator
    {
        DtoReport Generate(IList<Ou> ous, DateTime beginDate, DateTime endDate);
    }

    /// <summary>Отчёт на дату.</summary>
    public interface IDateReportGenerator
    {
        DtoReport Generate(IList<Ou> ous, DateTime date);
    }
}

namespace DB.Reports2009
{
    /// <summary>Государственная форма 2009 года: отчёт на дату внутри учебного года.</summary>
    public abstract class Report2009Generator : Reports.ReportGenerator
    {
        public abstract DtoReport Generate(IList<Ou> ous, StudyYear studyYear, DateTime date);

        /// <summary>В задании даты нет: берётся дата внутри учебного года (DateIn).</summary>
        public override DtoReport DoGenerate(IList<Ou> ous, long studyYearId)
        {
            StudyYear year = Do(s => s.Get<StudyYear>(studyYearId));
            return Generate(ous, year, DateIn(year));
        }
    }
}
