/*
 * Routes report requests to generator objects held in ReportServiceHelper's three tables keyed by
 * ReportType (gosGenerators, gosGenerators2009, otherGenerators), and to three generators owned by
 * this service. Most Generate methods follow one path: check that the report type is listed under
 * the privilege in ReportServiceHelper.reportPrivileges, return null for a null or empty
 * organisation list, and reject types that have no generator. They then resolve the DtoOu list to
 * entities through OuDao and pass them, with a study year or dates, to the generator. Spring
 * injects the DAO and service properties and calls the ApplicationContext setter, which configures
 * every generator; generation relies on that having happened. Rik83 helper rows can also be read,
 * filtered and saved back through ReportDataHelperDao.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Contracts;
using Contracts.Attributes;
using Contracts.DTO;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Reports;
using Contracts.DTO.Reports2009.Rik83;
using Contracts.Exceptions;
using Contracts.Services;
using DB.Dao.Interfaces;
using DB.Objects;
using DB.Reports;
using DB.Reports.ClassMaster;
using DB.Reports.ClassRuk;
using DB.Reports.Ege;
using DB.Reports.Movement;
using DB.Reports.OtherTest;
using DB.Reports.PrintStudentCard;
using DB.Reports.StudentsInClass;
using DB.Reports.StudentTabel;
using DB.Reports.StudyPeriodResult;
using DB.Reports.SubjectTeacher;
using DB.Reports.T2;
using DB.Reports2009;
using DB.Reports2009.Rik83;
using Server.Services.Interfaces;
using Spring.Context;

namespace Server.Services
{
    public class ReportService : IReportService, IApplicationContextAware
    {
        #region установка ссылок на объекты Spring

        /// <summary>
        /// Spring sets these DAO and service references; the getters are private, so only this
        /// class reads them.
        /// </summary>
        public IStudyYearDao StudyYearDao { private get; set; }

        public IOuDao OuDao { private get; set; }

        public IServerContextService ContextService { private get; set; }

        public IDictionaryService DictionaryService { private get; set; }

        public IReportDataHelperDao ReportDataHelperDao { private get; set; }

        public IWorkerDao WorkerDao { private get; set; }

        /// <summary>
        /// Fetches the ReportType dictionary on each read and yields null until DictionaryService
        /// is injected, so the filtering in GetReportList and the indexing in the error messages
        /// would then throw.
        /// </summary>
        private EnumDict<ReportType, ReportTypeEx> AllReportTypes
        {
            get
            {
                return DictionaryService == null ? null : DictionaryService.GetEnum<ReportType, ReportTypeEx>();
            }
        }

        #endregion 

        [RequireAnyPrivilege(Privilege.RP_ReportGos, Privilege.RP_ReportOther)]
        public IList<ReportTypeEx> GetReportList(ReportGroupType reportGroupType)
        {
            // Takes the key set of the table for the group and keeps only dictionary entries whose
            // key is in it, so a type is listed only if it has both a generator and a dictionary
            // entry; an unknown group throws ArgumentOutOfRangeException.
            ICollection<ReportType> reportTypes;
            switch (reportGroupType)
            {
                case ReportGroupType.Gos:
                    reportTypes = ReportServiceHelper.gosGenerators.Keys;
                    break;
                case ReportGroupType.Other:
                    reportTypes = ReportServiceHelper.otherGenerators.Keys;
                    break;
                case ReportGroupType.Gos2009:
                    reportTypes = ReportServiceHelper.gosGenerators2009.Keys;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("reportGroupType");
            }

            return AllReportTypes.Where(t => reportTypes.Contains(t.Key)).ToList();
        }

        /// <summary>
        /// Spring calls this setter with the context; ConfigureObject injects dependencies into
        /// each generator, both the shared ones in ReportServiceHelper's tables and the three owned
        /// by this instance.
        /// </summary>
        public IApplicationContext ApplicationContext
        {
            set
            {
                // Every generator is configured against the object definition registered under
                // this name, so the context must contain it.
                const string objectName = "autowiredObject";

                foreach (ReportGenerator generator in ReportServiceHelper.gosGenerators.Values)
                    value.ConfigureObject(generator, objectName);

                foreach (Report2009Generator generator in ReportServiceHelper.gosGenerators2009.Values)
                    value.ConfigureObject(generator, objectName);

                foreach (ReportGenerator generator in ReportServiceHelper.otherGenerators.Values)
                    value.ConfigureObject(generator, objectName);

                // These three generators are in no table, so they are configured one by one; their
                // field initializers have already run by the time Spring calls the setter.
                value.ConfigureObject(printStudentCardReportGenerator, objectName);
                value.ConfigureObject(t2ReportGenerator, objectName);
                value.ConfigureObject(studentTabelReportGenerator, objectName);
            }
        }

        [RequireAnyPrivilege(Privilege.RP_ReportGos)]
        public DtoReport GenerateGosReport(ReportType reportType, IList<DtoOu> dtoOuList, long studyYearId)
        {
            // Beyond the privilege named on the method, the requested type itself must be listed
            // under RP_ReportGos in reportPrivileges, otherwise InsufficientPrivilegeException is
            // thrown.
            if (!ReportServiceHelper.reportPrivileges[Privilege.RP_ReportGos].Contains(reportType))
                throw new InsufficientPrivilegeException();

            // This check comes before the generator lookup, so a null or empty list yields null
            // even for a type with no generator.
            if (!ParamsCorrect(dtoOuList))
                return null;

            // The error text reads the type's display name from AllReportTypes, so the type must
            // also have a dictionary entry.
            if (!ReportServiceHelper.gosGenerators.ContainsKey(reportType))
                throw new ServerValidationException(string.Format("Запрашиваемый отчет '{0}' не реализован", AllReportTypes[reportType].Text));
            // OuDao resolves the DTOs for this report type, and the study year is loaded by id;
            // both go to the generator.
            return ReportServiceHelper.gosGenerators[reportType].Generate(OuDao.GetOuList(dtoOuList, reportType, false), StudyYearDao.Get(studyYearId));
        }

        [RequireAnyPrivilege(Privilege.RP_ReportGos)]
        public DtoReport GenerateGosReport2009(ReportType reportType, IList<DtoOu> ouList, DateTime date)
        {
            if (!ReportServiceHelper.reportPrivileges[Privilege.RP_ReportGos].Contains(reportType))
                throw new InsufficientPrivilegeException();

            if (!ParamsCorrect(ouList))
                return null;

            if (!ReportServiceHelper.gosGenerators2009.ContainsKey(reportType))
                throw new ServerValidationException(string.Format("Запрашиваемый отчет '{0}' не реализован", AllReportTypes[reportType].Text));
            // Unlike GenerateGosReport, the study year is found from the date through GetByDate,
            // and the same date is passed on to the generator.
            return ReportServiceHelper.gosGenerators2009[reportType].Generate(OuDao.GetOuList(ouList, reportType, false), StudyYearDao.GetByDate(date), date);
        }

        [RequireAnyPrivilege(Privilege.RP_ReportOther)]
        public DtoReport GenerateOtherReport(ReportType reportType, IList<DtoOu> dtoOuList, long studyYearId)
        { 
            if (!ReportServiceHelper.reportPrivileges[Privilege.RP_ReportOther].Contains(reportType))
                throw new InsufficientPrivilegeException();

            if (!ParamsCorrect(dtoOuList))
                return null;
            
            if (!ReportServiceHelper.otherGenerators.ContainsKey(reportType))
                throw new ServerValidationException(string.Format("Запрашиваемый отчет '{0}' не реализован", AllReportTypes[reportType].Text));
            return ReportServiceHelper.otherGenerators[reportType].Generate(OuDao.GetOuList(dtoOuList, reportType, false), StudyYearDao.Get(studyYearId));
        }

        /// <summary>
        /// True only for a non-null list with at least one element; an empty list gives false and
        /// the callers return null.
        /// </summary>
        private static bool ParamsCorrect(IList<DtoOu> dtoOuList)
        {
            return dtoOuList != null && dtoOuList.Count != 0;
        }

        [RequireAnyPrivilege(Privilege.RP_ReportOther)]
        public DtoReport GeneratePeriodReport(ReportType reportType, IList<DtoOu> dtoOuList, DateTime beginDate, DateTime endDate)
        {
            if (!ReportServiceHelper.reportPrivileges[Privilege.RP_ReportOther].Contains(reportType))
                throw new InsufficientPrivilegeException();

            if (!ParamsCorrect(dtoOuList))
                return null;

            if (!ReportServiceHelper.otherGenerators.ContainsKey(reportType))
                throw new ServerValidationException(string.Format("Запрашиваемый отчет '{0}' не реализован", AllReportTypes[reportType].Text));

            // The cast relies on generators of PeriodParam types implementing
            // IPeriodReportGenerator; a type with another parameter kind gets a validation error
            // instead of a cast.
            if (reportType.ParamType() == ReportParamType.PeriodParam)
                return ((IPeriodReportGenerator)ReportServiceHelper.otherGenerators[reportType]).Generate(OuDao.GetOuList(dtoOuList,
                    reportType, false),
                    beginDate, endDate);
            throw new ServerValidationException(string.Format("Запрашиваемый отчет '{0}' не принимает период в качестве параметра", AllReportTypes[reportType].Text));
        }

        [RequireAnyPrivilege(Privilege.RP_ReportOther)]
        public DtoReport GenerateDateReport(ReportType reportType, IList<DtoOu> dtoOuList, DateTime date)
        {
            if (!ReportServiceHelper.reportPrivileges[Privilege.RP_ReportOther].Contains(reportType))
                throw new InsufficientPrivilegeException();

            if (!ParamsCorrect(dtoOuList))
                return null;

            if (!ReportServiceHelper.otherGenerators.ContainsKey(reportType))
                throw new ServerValidationException(string.Format("Запрашиваемый отчет '{0}' не реализован", AllReportTypes[reportType].Text));

            // Same pattern as the period report: only DateParam types are cast to
            // IDateReportGenerator, the rest throw a validation error.
            if (reportType.ParamType() == ReportParamType.DateParam)
                return ((IDateReportGenerator)ReportServiceHelper.otherGenerators[reportType]).Generate(OuDao.GetOuList(dtoOuList,
                    reportType, false),
                    date);
            throw new ServerValidationException(string.Format("Запрашиваемый отчет '{0}' не принимает дату в качестве параметра", AllReportTypes[reportType].Text));
        }

        public DtoReport GenerateMovementReport(bool corClass, bool dayClass, bool evnClass, DateTime beginDate, DateTime endDate,
            IList<DtoOu> dtoOuList)
        {
            // Indexes the table directly and casts, so the Movemet entry must exist and be a
            // MovementReportGenerator; the list is passed to OuDao without the empty check the
            // methods above make.
            return ((MovementReportGenerator)ReportServiceHelper.otherGenerators[ReportType.Movemet]).Generate(
                corClass, dayClass, evnClass, beginDate, endDate, OuDao.GetOuList(dtoOuList, ReportType.Movemet, false));
        }

        public DtoReport GenerateSubjectTeacherReport(long workerId, StandardMarkType standardMarkType, DateTime date)
        {
            // The generator receives only the worker id, mark type and date; no organisation list
            // is resolved.
            return ((SubjectTeacherReportGenerator)ReportServiceHelper.otherGenerators[ReportType.SubjectTeacher]).Generate(workerId, standardMarkType, date);
        }

        public DtoReport GenerateClassRukReport(bool group, long? signerStavkaId, DateTime date)
        {
            return ((ClassRukReportGenerator)ReportServiceHelper.otherGenerators[ReportType.ClassRuk]).Generate(group, signerStavkaId, date);
        }

        [RequireAnyPrivilege(Privilege.RP_Student)]
        public DtoReport GenerateStudentInClassReport(long? schoolClassId, Sex? sex, bool byBirthDate, Period birthPeriod, string mask)
        {
            // All filters go to the generator unchanged; null schoolClassId and sex are passed
            // through as nulls.
            return ((StudentsInClassReportGenerator)ReportServiceHelper.otherGenerators[ReportType.StudentInClass]).Generate(schoolClassId, sex, byBirthDate, birthPeriod, mask);
        }

        public DtoReport GenerateClassMasterReport(long schoolClassId, StandardMarkType standardMarkType)
        {
            // The report date is the server context's current time, not a value from the caller.
            return ((ClassMasterReportGenerator)ReportServiceHelper.otherGenerators[ReportType.ClassMaster]).Generate(schoolClassId, standardMarkType, ContextService.Now);
        }

        public DtoReport GenerateStudyPeriodResultReport(IList<DtoOu> ouList, DateTime date,
            StandardMarkType standardMarkType)
        {
            // Organisations are resolved for StudyPeriodResult and handed over with the date and
            // mark type.
            return ((StudyPeriodResultReportGenerator)ReportServiceHelper.otherGenerators[ReportType.StudyPeriodResult]).Generate(OuDao.GetOuList(ouList, ReportType.StudyPeriodResult, false), date, standardMarkType);
        }

        public DtoReport GenerateEgeReport(IList<DtoOu> ouList, bool bySubject)
        {
            return ((EgeReportGenerator)ReportServiceHelper.otherGenerators[ReportType.Ege]).Generate(OuDao.GetOuList(ouList, ReportType.Ege, false), bySubject);
        }

        public DtoReport GenerateOtherTestReport(IList<DtoOu> ouList, bool bySubject, long testId)
        {
            return ((OtherTestReportGenerator)ReportServiceHelper.otherGenerators[ReportType.OtherTest]).Generate(OuDao.GetOuList(ouList, ReportType.Ege, false), bySubject, testId);
        }

        [RequireAnyPrivilege(Privilege.RP_ReportGos)]
        public IList<DtoRik83DataHelper> GetRik83DataHelpers()
        {
            // Helpers are built only for the caller's own organisation, taken from
            // ContextService.OuId, for the context's current study year and time.
            List<Ou> ouList = new List<Ou> {OuDao.Get(ContextService.OuId)};
            var generator = (Rik83ReportGenerator) ReportServiceHelper.gosGenerators2009[ReportType.Rik83];
            IList<DtoRik83DataHelper> helpers = generator.GetRik83Helpers(ouList, ContextService.StudyYear, ContextService.Now);
            // Comparing the count with the number of distinct WorkerId values detects duplicates;
            // e.g. 5 helpers over 4 workers means one worker appears twice, and grouping then
            // keeps, for each worker, the helper with the highest Id, leaving 4.
            if (helpers.Count != helpers.Select(t => t.WorkerId).Distinct().Count())
            {
                // в списке оказались рабочие с двумя активными ставками
                // фильтруем, выбирая последнюю
                helpers = helpers.GroupBy(t => t.WorkerId)
                    .Select(t => t.OrderByDescending(s => s.Id).First())
                    .ToList();
            }
            return helpers;
        }

        [RequireAnyPrivilege(Privilege.RP_ReportGos)]
        public IList<DtoRik83DataHelper> GetRik83DataHelpers(IList<long> workerIds)
        {
            var generator = (Rik83ReportGenerator)ReportServiceHelper.gosGenerators2009[ReportType.Rik83];
            // Workers are given explicitly here, and the result is returned without the duplicate
            // filtering done by the overload above.
            return generator.GetRik83Helpers(workerIds, ContextService.StudyYear, ContextService.Now);
        }

        [RequireAnyPrivilege(Privilege.RP_ReportGos)]
        public void SaveRik83DataPreview(IList<DtoRik83DataHelper> data)
        {
            // Each DTO is mapped to the stored helper for its worker and study year, updating it
            // if found or creating one otherwise; the Select is deferred, so these lookups run
            // only as Save enumerates the sequence, and a null data list throws.
            ReportDataHelperDao.Save(data.Select(dtoDataHelper =>
            {
                Rik83DataHelper dataHelper = ReportDataHelperDao.GetForRik83(dtoDataHelper.WorkerId,
                    dtoDataHelper.StudyYearId);
                // A new helper is linked to the study year and worker through Load, by the ids in
                // the DTO.
                if (dataHelper == null)
                    dataHelper = new Rik83DataHelper
                    {
                        StudyYear = StudyYearDao.Load(dtoDataHelper.StudyYearId),
                        Worker = WorkerDao.Load(dtoDataHelper.WorkerId),
                    };
                // Only ProfileSubject and Row36, Row37 and Row39 are copied from the DTO; other
                // stored fields keep their values.
                dataHelper.ProfileSubject = dtoDataHelper.ProfileSubject;
                dataHelper.Row36 = dtoDataHelper.Row36;
                dataHelper.Row37 = dtoDataHelper.Row37;
                dataHelper.Row39 = dtoDataHelper.Row39;
                return dataHelper;
            }
                ));
        }

        /// <summary>
        /// Searches the 2009 table first, then gos, then other, so a type present in several tables
        /// resolves to the earliest; 'as T' yields null when the generator is not a T, just as for
        /// an unknown type.
        /// </summary>
        public T GetReportGenerator<T>(ReportType reportType) where T : class
        {
            if (ReportServiceHelper.gosGenerators2009.ContainsKey(reportType))
                return ReportServiceHelper.gosGenerators2009[reportType] as T;
            if (ReportServiceHelper.gosGenerators.ContainsKey(reportType))
                return ReportServiceHelper.gosGenerators[reportType] as T;
            if (ReportServiceHelper.otherGenerators.ContainsKey(reportType))
                return ReportServiceHelper.otherGenerators[reportType] as T;
            return null;
        }

        public DtoReport SumReports(IList<DtoReport> dtoReports)
        {
            // The generator is chosen from the first report's type only, so the reports being
            // summed are taken to share that type; an empty list gives null.
            if (dtoReports.Any())
            {
                DtoReport report = dtoReports.First();
                ReportGenerator generator = GetReportGenerator<ReportGenerator>(report.ReportType);
                return generator.Sum(dtoReports);
            }
            return null;
        }

        [RequireAnyPrivilege(Privilege.RP_Student)]
        public DtoReport GeneratePrintStuderCardReport(long studentId)
        {
            // Uses the instance-owned generator that the ApplicationContext setter configured.
            return printStudentCardReportGenerator.Generate(studentId);
        }

        [RequireAnyPrivilege(Privilege.RP_Worker)]
        public DtoReport GenerateT2Report(long workerId)
        {
            return t2ReportGenerator.Generate(workerId);
        }

        public DtoReport GenerateStudentTabelReport(long studentId)
        {
            return studentTabelReportGenerator.Generate(studentId);
        }

        /// <summary>
        /// These generators belong to each service instance, are created with it and are wired
        /// through the ApplicationContext setter rather than taken from ReportServiceHelper's
        /// tables.
        /// </summary>
        private readonly PrintStudentCardReportGenerator printStudentCardReportGenerator =
            new PrintStudentCardReportGenerator();

        private readonly T2ReportGenerator t2ReportGenerator = new T2ReportGenerator();
        private readonly StudentTabelReportGenerator studentTabelReportGenerator = new StudentTabelReportGenerator();
    }
}
