/*
 * Runs queued report jobs in the background, capping how many run at once with MAX_JOBS. Run first
 * moves jobs left in ON_CALC back to CREATED. It then loops: under a lock on the static
 * EventWaitHandle it calls Tick, which reads CREATED jobs in QueryDate order and starts tasks, and
 * then it waits on that handle. Each started job is saved as ON_CALC with a start time and handed
 * to a CalcReportTask, which generates the report on its own background thread and calls
 * TaskFinish when it ends. TaskFinish removes the task from the shared list, stores either the XML
 * report or the error and final status, and signals the handle so that Run ticks again. The
 * ApplicationContext setter must run before Run, because it fills the session factory and the
 * service fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Reports;
using Contracts.Services;
using Common.Logging;
using NHibernate;
using NHibernate.Transform;
using Server.Services.Interfaces;
using DB.Dao.Interfaces;
using DB.Objects;
using DB.Reports;
using DB.Dao;
using Spring.Context;

namespace Server.Services
{
    /// <summary>
    /// Генерация фоновых отчетов
    /// </summary>
    public class ReportJobExecutor : IReportJobExecutor
    {
        /// <summary>
        /// Tasks still running. Tick adds to this list and TaskFinish removes from it, both under a
        /// lock on the list, and its count limits how many new jobs Tick starts.
        /// </summary>
        private readonly IList<CalcReportTask> tasks = new List<CalcReportTask>();
        private const int MAX_JOBS = 3; // Количество одновременных заданий
        private static readonly ILog Log = LogManager.GetLogger(typeof (ReportJobExecutor));

        private EnumDict<ReportType, ReportTypeEx> reportTypes;
        private EnumDict<StatusType, StatusTypeEx> statusTypes;
        private ISessionFactory sessionFactory;
        private IJobLogger jobLogger;
        private IOuDao ouDao;
        private IContextService contextService;

        public ReportJobExecutor()
        {
        }

        private static ReportJobExecutor instance;

        /// <summary>
        /// Created on first access. It still needs ApplicationContext set before Tick or Run can
        /// work.
        /// </summary>
        public static ReportJobExecutor Instance
        {
            get { return instance ?? (instance = new ReportJobExecutor()); }
        }

        /// <summary>
        /// Fetches the services by name from the Spring context and caches the report-type and
        /// status-type dictionaries that supply the text for job log messages.
        /// </summary>
        public IApplicationContext ApplicationContext
        {
            set
            {
                sessionFactory = (ISessionFactory) value.GetObject("SessionFactory");
                jobLogger = (IJobLogger) value.GetObject("JobLogger");
                var ds = (IDictionaryService) value.GetObject("DictionaryService");
                reportTypes = ds.GetEnum<ReportType, ReportTypeEx>();
                statusTypes = ds.GetEnum<StatusType, StatusTypeEx>();
                ouDao = (IOuDao) value.GetObject("OuDao");
                contextService = (IContextService) value.GetObject("ContextService");
            }
        }

        /// <summary>
        /// Starts queued jobs until MAX_JOBS tasks are running. Example: with one task running and
        /// four CREATED jobs, jobs 0 and 1 start and the loop stops at three tasks. A job with no
        /// generator returns null, is not counted, and the loop moves on to the next job.
        /// </summary>
        public void Tick()
        {
            // Returns before querying when no slot is free.
            if (tasks.Count >= MAX_JOBS)
                return;

            lock (tasks)
            {
                IList<ReportJob> jobs = GetReportJobs();
                if (jobs.Count <= 0)
                    return;

                for (int jobIndex = 0; jobIndex < jobs.Count && tasks.Count < MAX_JOBS; jobIndex++)
                {
                    CalcReportTask newTask = StartReportJob(jobs[jobIndex]);
                    if (newTask != null)
                        tasks.Add(newTask);
                }
            }
        }

        /// <summary>
        /// Запуск выполнения поставленного в очередь запроса.
        /// </summary>
        /// <param name="job"></param>
        private CalcReportTask StartReportJob(ReportJob job)
        {
            // For an unsupported type, only a remark is saved; the status stays CREATED, so the
            // job is read again on later ticks.
            ReportGenerator generator = GetReportGenerator(job.ReportType);
            if (generator == null)
            {
                job.SetRemark(string.Format("ReportJobExecutor не поддерживает тип отчета '{0}'",
                                            job.ReportType));
                SaveJob(job);
                return null;
            }

            // Saving ON_CALC before the thread starts keeps later GetReportJobs queries from
            // returning this job again.
            job.StatusType = StatusType.ON_CALC;
            job.WorkPeriod = new Period(DateTime.Now, null);
            SaveJob(job);
            
            // On a region server, true is passed as excludeNonstateOus to GetOuList.
            bool excludeNonstateOus = contextService.ServerType == ApplicationServerType.REGION_SERVER;

            var task = new CalcReportTask(generator, job, excludeNonstateOus, ouDao);
            // TaskFinish runs on the task's own thread once generation ends, whether it succeeded
            // or failed.
            task.RunAsync(TaskFinish);
            jobLogger.Log(string.Format("Запущена генерация отчета '{0}' для '{1}'", reportTypes[job.ReportType].Text, GetRegionName(job.AppServerId)));
            return task;
        }

        /// <summary>
        /// Checks gosGenerators before gosGenerators2009, so a type present in both uses the first.
        /// Null marks the type as unsupported.
        /// </summary>
        private static ReportGenerator GetReportGenerator(ReportType reportType)
        {
            if (ReportServiceHelper.gosGenerators.ContainsKey(reportType))
                return ReportServiceHelper.gosGenerators[reportType];

            if (ReportServiceHelper.gosGenerators2009.ContainsKey(reportType))
                return ReportServiceHelper.gosGenerators2009[reportType];

            return null;
        }

        /// <summary>
        /// Merge attaches the job, which was loaded through a stateless session, to this new
        /// session; the change is committed in its own transaction.
        /// </summary>
        private void SaveJob(ReportJob job)
        {
            using (ISession session = sessionFactory.OpenSession())
            {
                ITransaction t = session.BeginTransaction();
                session.Update(session.Merge(job));
                t.Commit();
            }
        }

        /// <summary>
        /// Обработка результатов выполнения поставленного в очередь запроса.
        /// </summary>
        /// <param name="task"></param>
        private void TaskFinish(CalcReportTask task)
        {
            // Uses the same lock as Tick, so removing a task and saving its result cannot
            // interleave with starting new tasks.
            lock (tasks)
            {
                try
                {
                    tasks.Remove(task);
                    jobLogger.Log(
                        string.Format("Завершена генерация отчета '{0}' для '{1}' со статусом '{2}'",
                                      reportTypes[task.Job.ReportType].Text,
                                      GetRegionName(task.Job.AppServerId), statusTypes[task.Status].Text));

                    using (ISession session = sessionFactory.OpenSession())
                    {
                        ITransaction t = session.BeginTransaction();
                        // Reloads the job by Id inside this session instead of reusing the task's
                        // detached copy.
                        ReportJob job = session.Get<ReportJob>(task.Job.Id);
                        // Closes the WorkPeriod that StartReportJob opened with a null end date.
                        job.WorkPeriod.EndDate = DateTime.Now;
                        if (task.Status == StatusType.CALCULATED)
                        {
                            // Serializes the DtoReport to an XML string, using an empty default
                            // namespace.
                            var serializer = new XmlSerializer(typeof (DtoReport), string.Empty);
                            var builder = new StringWriter();
                            serializer.Serialize(builder, task.Report);
                            // Reuses an existing CalculatedReport row; otherwise it creates one
                            // that records the report's runtime type name.
                            job.CalculatedReport = job.CalculatedReport ??
                                                   new CalculatedReport {DtoReportTypeName = task.Report.GetType().FullName};
                            job.CalculatedReport.SetXml(builder.ToString());
                            job.StatusType = StatusType.CALCULATED;
                            // Saves the report row explicitly before the job that references it is
                            // updated.
                            session.SaveOrUpdate(job.CalculatedReport);
                        }
                        else
                        {
                            // For a failed or aborted run, keeps the task's status, stores its
                            // error text as the remark, and drops any link to a calculated report.
                            job.StatusType = task.Status;
                            job.SetRemark(task.Error);
                            job.CalculatedReport = null;
                        }
                        session.Update(job);
                        t.Commit();
                    }
                }
                finally
                {
                    Log.Debug("EventWaitHandle before Set at ReportJobExecutor.TaskFinish");
                    // Set sits in finally, so Run wakes even if saving throws. With AutoReset, one
                    // waiting WaitOne is released and the handle resets.
                    EventWaitHandle.Set();
                    Log.Debug("EventWaitHandle after Set at ReportJobExecutor.TaskFinish");
                }
            }
        }

        /// <summary>
        /// Starts unsignalled, so Run blocks after its first Tick until Set is called.
        /// </summary>
        public static readonly EventWaitHandle EventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

        /// <summary>
        /// Сброс запущенных заданий (при запуске сервиса)
        /// </summary>
        private void ResetStartedTasks()
        {
            // Jobs left ON_CALC when the service stopped have no thread behind them. Moving them
            // to CREATED lets Tick start them again.
            using (ISession session = sessionFactory.OpenSession())
            {
                session.CreateSQLQuery("update Report_Job set STATUS_TYPE = ? where STATUS_TYPE = ?")
                    .SetParameter(0, StatusType.CREATED)
                    .SetParameter(1, StatusType.ON_CALC)
                    .ExecuteUpdate();
            }
        }

        /// <summary>
        /// Never returns. Jobs added as CREATED while Run is waiting are picked up only at the next
        /// wake, after a Set such as the one TaskFinish makes after each task.
        /// </summary>
        public void Run()
        {
            ResetStartedTasks(); // Сброс запущенных заданий (при запуске сервиса)
            while (true)
            {
                Log.Debug("EventWaitHandle before lock at ReportJobExecutor.Run");
                lock (EventWaitHandle)
                {
                    Log.Debug("EventWaitHandle locked at ReportJobExecutor.Run");
                    Tick();
                    Log.Debug("EventWaitHandle after Tick at ReportJobExecutor.Run");
                }
                Log.Debug("EventWaitHandle after lock at ReportJobExecutor.Run");
                EventWaitHandle.WaitOne();
                Log.Debug("EventWaitHandle after WaitOne at ReportJobExecutor.Run");
            }
        }

        /// <summary>
        /// Gives the server name used in log messages. UniqueResult returns null when no
        /// ApplicationServer has that Id.
        /// </summary>
        private string GetRegionName(long appServerId)
        {
            using (var session = sessionFactory.OpenStatelessSession())
            {
                return session.CreateQuery("select app.Name from ApplicationServer app where app.Id=:appServerId")
                    .SetParameter("appServerId", appServerId)
                    .UniqueResult<string>();
            }
        }

        /// <summary>
        /// Returns CREATED jobs oldest first. The stateless session leaves them detached, which is
        /// why SaveJob merges before updating.
        /// </summary>
        private IList<ReportJob> GetReportJobs()
        {
            using (var session = sessionFactory.OpenStatelessSession())
            {
                return session.CreateQuery("from ReportJob rj where rj.StatusType=:status order by rj.QueryDate")
                    .SetParameter("status", StatusType.CREATED)
                    .List<ReportJob>();
            }
        }

        /// <summary>
        /// Класс для генерации отчета в фоновом потоке.
        /// </summary>
        class CalcReportTask
        {
            private readonly bool excludeNonstateOus;
            private readonly IOuDao ouDao;

            public ReportJob Job { get; private set; }
            private ReportGenerator Generator { get; set; }

            public StatusType Status { get; private set; }
            /// <summary>
            /// Raised once from the finally in ThreadStart, on the worker thread.
            /// </summary>
            public event Action<CalcReportTask> Finished;
            public DtoReport Report { get; private set; }
            public string Error { get; private set; }

            public CalcReportTask(ReportGenerator generator, ReportJob job, bool excludeNonstateOus, IOuDao ouDao)
            {
                Job = job;
                this.excludeNonstateOus = excludeNonstateOus;
                this.ouDao = ouDao;
                Generator = generator;
            }

            /// <summary>
            /// Runs on the worker thread. It loads the organisations for the job's server and
            /// report type inside ouDao's context, then generates for the job's StudyYearId. Status
            /// becomes CALCULATED only after DoGenerate returns; any exception sets TERMINATED with
            /// the full exception text, and an abort sets a fixed message.
            /// </summary>
            private void ThreadStart()
            {
                using (Generator.InitializeDbContext(true))
                {
                    try
                    {
                        IList<Ou> ouList;
                        using (ouDao.InitializeDbContext(true))
                        {
                            ouList = ouDao.GetOuList(Job.AppServerId, Job.ReportType, excludeNonstateOus); // выбираем организации по региону и типу отчета
                        }
                        Report = Generator.DoGenerate(ouList, Job.StudyYearId);
                        Status = StatusType.CALCULATED;
                    }
                    catch (ThreadAbortException)
                    {
                        Error = "Генерация прервана пользователем";
                        Status = StatusType.TERMINATED;
                    }
                    catch (Exception ex)
                    {
                        Error = ex.ToString();
                        Status = StatusType.TERMINATED;
                    }
                    finally
                    {
                        // Finished fires inside the generator's context, before that context is
                        // disposed.
                        if (Finished != null)
                            Finished(this);
                    }
                }
            }

            public void RunAsync(Action<CalcReportTask> finish)
            {
                // A background thread does not keep the process alive. The handler is attached
                // before Start, so it cannot miss the finish.
                var thread = new Thread(ThreadStart) {IsBackground = true};
                Finished += finish;
                thread.Start();
            }
        }
    }
}
