/*
 * Starts and stops the server process and exports databases into folders named by organisation
 * code. Start swaps in a pending replacement database file and migrates the schemas. It then takes
 * services from the Spring application context and starts the worker threads for the server's
 * level; Stop ends only the report thread. Both export methods also run Migrate first, then check
 * the server level, validate the given codes and write one converted.fbd per organisation. A small
 * extension method builds the quoted, comma-separated lists used in their error messages.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Common.Logging;
using Contracts;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.Exceptions;
using Contracts.Services;
using Contracts.Utils;
using DB.Dao.Interfaces;
using DB.Database.Firebird;
using DB.Database.Oracle;
using DB.Extract;
using DB.Objects;
using Migrations.db.migrations;
using Migrator;
using Spring.Context;
using Spring.Context.Support;
using Spring.Data.Common;
using Spring.Data.NHibernate;
using Spring.Transaction;
using NHibernate;

namespace Server.IxmenexServer
{
    /// <summary>
    /// Keeps the report thread started by Start so that Stop can end it. Every other object is
    /// fetched from the shared context registry on each call.
    /// </summary>
    public class IxmenexServer
    {
        /// <summary>
        /// Логгер.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(IxmenexServer));

        /// <summary>
        /// Фоновый поток обработки заданий на формирование отчетов.
        /// </summary>
        private Thread reportJobExecutorThread;

        public void Start()
        {
            log.Info("+++Запуск сервера+++");
            try
            {
                // The working directory is set to the executable's folder, so the relative data
                // paths below and the export folders created later resolve from there.
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                Directory.SetCurrentDirectory(path);
                string filename = @"..\..\data\converted.new";
                // When converted.new exists, the old converted.bak is deleted, the current
                // converted.fbd is renamed to converted.bak, and converted.new takes its name.
                // File.Move throws if converted.fbd is absent, which aborts startup through the
                // catch below.
                if(File.Exists(filename))
                {
                    log.Info("Найдена новая база - заменяем");
                    string filenameOld = @"..\..\data\converted.fbd";
                    string filenameHist = @"..\..\data\converted.bak";
                    File.Delete(filenameHist);
                    File.Move(filenameOld, filenameHist);
                    File.Move(filename, filenameOld);
                }
                // Migration runs before any context object is fetched, so the services below work
                // against the migrated schema.
                Migrate();

                IApplicationContext context = ContextRegistry.GetContext();
                var auditDao = (IAuditDao)context.GetObject("AuditDao");
                auditDao.Init();
                // From here on, unhandled exceptions on any thread are saved to the audit service
                // and logged as Fatal.
                AppDomain.CurrentDomain.UnhandledException += unhandledException;
                var ctx = (IContextService)context.GetObject("ContextService");
                string serviceName;
                // The server type picks the name shown in the console title. Central uses a fixed
                // name, OU and group servers use the owner's short name, and MUO uses the owner's
                // name; the OU and MUO services are started here. Any other type aborts startup.
                switch (ctx.ServerType)
                {
                    case ApplicationServerType.Central:
                        serviceName = "Центр";
                        break;
                    case ApplicationServerType.OU:
                    case ApplicationServerType.GroupServer:
                        var svc = (IOuService)context.GetObject("OuService");
                        svc.OnStart();
                        serviceName = svc.GetOwner().ShortName;
                        break;
                    case ApplicationServerType.MUO:
                        var muoService = (IMuoService)context.GetObject("MuoService");
                        muoService.OnStart();
                        serviceName = muoService.GetOwner().Name;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("Неизвестный тип сервера");
                }
                // Only when running interactively, the title becomes the existing title, a dash
                // and the server name.
                if (Environment.UserInteractive)
                    Console.Title = String.Format("{0} - {1}", Console.Title, serviceName);

                // Запуск фонового потока обработки заданий на формирование отчетов.
                if (ctx.ServerType == ApplicationServerType.Central)
                {
                    // The report executor is a single shared instance that receives the context
                    // before its thread starts. The thread is a background thread, so it does not
                    // keep the process alive, and it is stored in the field so Stop can reach it.
                    Services.ReportJobExecutor reportJobExecutor = Services.ReportJobExecutor.Instance;
                    reportJobExecutor.ApplicationContext = context;
                    reportJobExecutorThread = new Thread(reportJobExecutor.Run) {IsBackground = true};
                    reportJobExecutorThread.Start();
                }

                // The updates queue runs on every server type, also on a background thread. It is
                // held only in a local variable, so Stop does not touch it.
                var updatesQueue = (Server.Services.Replication.UpdatesQueueService)context["UpdatesQueueService"];
                var updatesQueueThread = new Thread(updatesQueue.Run){IsBackground = true};
                updatesQueueThread.Start();
            }
            catch(Exception ex)
            {
                // Startup errors are written to the Windows event log and rethrown, so the final
                // Info message is logged only on success.
                Utils.WriteToEventLog(EventLogEntryType.Error, ex.ToString());
                throw;
            }
            log.Info("+++Сервер запущен+++");
        }

        private static void Migrate()
        {
            // The main database is migrated first. On Central the sample database used for exports
            // is migrated too, and then all Firebird connections are closed.
            Migrator.Migrator migrator = GetMigrator();
            migrator.MigrateToLastVersion(0);

            // при запуске на центре проверяем необходимость обновления образцовой базы
            IApplicationContext context = ContextRegistry.GetContext();
            var ctx = (IContextService)context.GetObject("ContextService");
            if(ctx.ServerType == ApplicationServerType.Central)
            {
                migrator = GetMigratorForSampleDb();
                migrator.MigrateToLastVersion(0);
            }
            FirebirdDatabase.CloseAllConnections();
        }

        public static Migrator.Migrator GetMigratorForSampleDb()
        {
            var assembly = Assembly.GetAssembly(typeof(IXMENEXMigration));
            // The sample database is always opened as Firebird, through the connection string
            // exposed by OracleDatabaseExtractor, with migrations taken from the assembly that
            // contains IXMENEXMigration.
            return new Migrator.Migrator("NHibernate.Driver.FirebirdClientDriver",
                                         OracleDatabaseExtractor.ConnectionStringToFbDatabaseSample, assembly, false);
        }

        public static Migrator.Migrator GetMigrator()
        {
            IApplicationContext context = ContextRegistry.GetContext();
            var provider = (IDbProvider)context.GetObject("DbProvider");
            string providerstr;
            // The provider's connection class name selects the migrator provider. OracleConnection
            // gives "Oracle", FbConnection gives the Firebird NHibernate driver name, and any
            // other class throws ArgumentException.
            switch(provider.DbMetadata.ConnectionType.Name)
            {
                case "OracleConnection":
                    providerstr = "Oracle";
                    break;
                case "FbConnection":
                    providerstr = "NHibernate.Driver.FirebirdClientDriver";
                    break;
                default:
                    throw new ArgumentException();
            }
            var assembly = Assembly.GetAssembly(typeof(IXMENEXMigration));
            return new Migrator.Migrator(providerstr, provider.ConnectionString, assembly, false);
        }


        public void Stop()
        {
            // Abort raises ThreadAbortException in the report thread. Join then waits up to 10000
            // ms, that is 10 seconds, for it to finish before Stop returns.
            if (reportJobExecutorThread != null && reportJobExecutorThread.IsAlive)
            {
                reportJobExecutorThread.Abort();
                reportJobExecutorThread.Join(10000);
            }
        }

        /// <summary>
        /// Saves the exception text as a WarnOtherError audit event, then logs it as Fatal.
        /// </summary>
        private static void unhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            IApplicationContext context = ContextRegistry.GetContext();
            var auditService = (IAuditService)context.GetObject("AuditService");
            auditService.Save(AuditEventType.WarnOtherError, e.ExceptionObject.ToString());
            log.Fatal(e.ExceptionObject.ToString());
        }

        /// <summary>
        /// Выгрузка всех данных одного или нескольких МУО в отдельные образцовые базы.
        /// </summary>
        /// <param name="muos">Список кодов МУО, для которых будет произведена выгрузка.</param>
        /// <param name="createMigrationCycle">делать ли цикл миграция (создание таблиц) после выгрузки.</param>
        public void Extract(IList<string> muos, bool createMigrationCycle)
        {
            IApplicationContext context = ContextRegistry.GetContext();
            // Migrate runs before the level check, so the schemas are upgraded even when the
            // export is then refused.
            Migrate();

            var ctx = (IContextService)context.GetObject("ContextService");
            if(ctx.ServerType != ApplicationServerType.Central)
            {
                Console.WriteLine("Попытка выгрузить МУО из другого уровня.");
                return;
            }

            int number = 1;
            var extractor = (IDatabaseExtractor)context.GetObject("DatabaseExtractor");
            var asDao = (IApplicationServerDao)context.GetObject("ApplicationServerDao");
            using(asDao.InitializeDbContext())
            {
                // Each code maps to the server id returned by GetByIxmenexCode, where 0 marks an
                // unknown code. Codes must be distinct, because ToDictionary throws on a repeated
                // key.
                var muosIds = muos.ToDictionary(t => t, t => asDao.GetByIxmenexCode(t));
                var notValid = muosIds.Where(t => t.Value == 0);
                // If any code is unknown, all unknown codes are printed and nothing is exported.
                if(notValid.Count() > 0)
                {
                    string nonValidMuoNames = notValid.MakeErrorString(t => t.Key);
                    Console.WriteLine("Ошибка, не являются МУО: {0}.", nonValidMuoNames);
                    return;
                }

                Console.WriteLine("Будет выгружено {0} МУО", muosIds.Count);
                foreach(var muo in muosIds)
                {
                    Console.WriteLine("Выгружаем N{0} - {1}", number++, muo.Key);
                    // The folder name is the trimmed, upper-cased code, so " abc " gives ABC,
                    // relative to the working directory. An existing folder is reused, and the
                    // extractor writes converted.fbd inside it.
                    string code = muo.Key.Trim().ToUpper();
                    //если папки не существует - создаём
                    DirectoryInfo muoDir = !Directory.Exists(code) ? Directory.CreateDirectory(code) : new DirectoryInfo(code);
                    var file = new FileInfo(muoDir.FullName + @"\converted.fbd");
                    extractor.ExtractToFile(muo.Value, file, createMigrationCycle);
                    Console.WriteLine("Выгрузили " + muo);
                }
            }
        }

        /// <summary>
        /// Извлечение всех школ или ОУ, указанных в перечналенных в параметре МУО или ОУ в отдельные образцовые базы.
        /// </summary>
        /// <param name="ous">Список кодов МУО, для которых будет произведена выгрузка всех школ или ОУ
        /// Если в списке передано несколько кодов ОУ, то выгружены также будут только указаннные ОУ.
        /// Если ни одного кода не передано, то будут выгружены все школы из базы.</param>
        public void ExtractAllFromMuo(IList<string> ous)
        {
            IApplicationContext context = ContextRegistry.GetContext();
            Migrate();

            var ctx = (IContextService)context.GetObject("ContextService");
            if(ctx.ServerType != ApplicationServerType.MUO)
            {
                Console.WriteLine("Попытка выгрузить все школы МУО из другого уровня.");
                return;
            }

            int number = 1;
            var extractor = (IDatabaseExtractor)context.GetObject("DatabaseExtractor");
            var asDao = (IApplicationServerDao)context.GetObject("ApplicationServerDao");
            using(asDao.InitializeDbContext())
            {
                IList<SchoolAppServer> appServers;
                // The database owner id is taken as the MUO, and its child organisations give the
                // full set of servers allowed for export.
                var muoId = asDao.GetDbOwnerId();
                //Получаем все школы из указанного МУО.
                var allAppServers = asDao.GetChildOus(muoId).Select(t => t.ApplicationServer).ToList();
                // When codes are given, they must all resolve, belong to this MUO and, if they are
                // in a group, be that group's master. The first failing check prints the offending
                // codes and returns before any export. With no codes, every child server is
                // exported.
                if(ous.Count > 0)
                {
                    //если в параметре были указаны ОУ для выгрузки, то выбираем только их
                    var ousIds = ous.ToDictionary(t => t, t => asDao.GetByIxmenexCode(t));
                    var notValid = ousIds.Where(t => t.Value == 0);
                    if(notValid.Count() > 0)
                    {
                        string nonValidOuNames = notValid.MakeErrorString(t => t.Key);
                        Console.WriteLine("Ошибка, не являются ОУ: {0}.", nonValidOuNames);
                        return;
                    }

                    //Получаем сервера указанных ОУ.
                    appServers = ousIds.Values.Select(t => (SchoolAppServer)asDao.Get(t)).ToList();

                    //Проверка, все ли указанные школы входят в состав МУО.
                    var notOfThisMuo = appServers.Where(t => !allAppServers.Contains(t)).ToList();
                    if(notOfThisMuo.Count() > 0)
                    {
                        string notOfThisMuoNames = notOfThisMuo.MakeErrorString(t => t.Code);
                        Console.WriteLine("Ошибка, ОУ не входящие в данное МУО: {0}.", notOfThisMuoNames);
                        return;
                    }

                    //Проверка, школы, входящие в состав групп, не должны быть основными для них.
                    var nonMasters = appServers.Where(t => !string.IsNullOrEmpty(t.GroupCode) && !t.IsGroupMaster);
                    if(nonMasters.Count() > 0)
                    {
                        string nonMastersNames = nonMasters.MakeErrorString(t => t.Code);
                        Console.WriteLine("Ошибка, ОУ входящие в состав групп, но не являющиеся основными в них: {0}.",
                                          nonMastersNames);
                        return;
                    }
                }
                else
                    appServers = allAppServers;

                Console.WriteLine("Будет выгружено {0} ОУ", appServers.Count);
                foreach(SchoolAppServer server in appServers)
                {
                    string code = server.Code;
                    Console.WriteLine("Выгружаем N{0} - {1}", number++, code);
                    //если папки не существует - создаём
                    DirectoryInfo ouDir = !Directory.Exists(code) ? Directory.CreateDirectory(code) : new DirectoryInfo(code);
                    var file = new FileInfo(ouDir.FullName + @"\converted.fbd");
                    extractor.ExtractToFile(server.Id, file, true);
                    Console.WriteLine("Выгрузили " + code);
                }
            }
        }
    }

    /// <summary>
    /// Helper that formats the export methods' error messages.
    /// </summary>
    internal static class IEnumerableExt
    {
        /// <summary>
        /// Создание строки из данных перечислителей.
        /// </summary>
        /// <typeparam name="T">Тип данных перечисления.</typeparam>
        /// <param name="list">Списко данных перечисления.</param>
        /// <param name="getString">Функция создания строки для отдельного элемента.</param>
        /// <returns>Строка из набора данных перечислителей.</returns>
        public static string MakeErrorString<T>(this IEnumerable<T> list, Func<T, string> getString)
        {
            // Each item is appended as ", 'item'" to an empty seed, and then the leading ", " is
            // removed. For items X and Y the string goes ", 'X'", then ", 'X', 'Y'", then "'X',
            // 'Y'". The input must not be empty, since Remove(0, 2) on an empty string throws;
            // callers only call it after Count() > 0.
            return list.Aggregate(string.Empty, (r, n) => string.Format("{0}, '{1}'", r, getString.Invoke(n))).Remove(0, 2);
        }
    }
}
