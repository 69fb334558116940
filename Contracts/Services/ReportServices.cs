/*
 * Declares report generation. Each Generate method builds one DtoReport, and the methods differ in
 * how they select data: by study year, a single date, a period between two dates, a worker, a
 * class or a student, mostly over a list of DtoOu. SumReports merges several reports into one. The
 * Rik83 methods read helper rows, optionally only for the given workers, and store an edited
 * preview back.
 */
using System;
using System.Collections.Generic;
using Contracts.DTO;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Reports;
using Contracts.DTO.Reports2009.Rik83;

namespace Contracts.Services
{
    public interface IReportService
    {
        IList<ReportTypeEx> GetReportList(ReportGroupType reportGroupType);
        DtoReport GenerateGosReport(ReportType reportType, IList<DtoOu> dtoOuList, long studyYearId);
        /// <summary>
        /// The 2009 variant selects by date, while GenerateGosReport selects by study year id.
        /// </summary>
        DtoReport GenerateGosReport2009(ReportType reportType, IList<DtoOu> ouList, DateTime date);
        DtoReport GenerateOtherReport(ReportType reportType, IList<DtoOu> dtoOuList, long studyYearId);
        DtoReport GeneratePeriodReport(ReportType reportType, IList<DtoOu> dtoOuList, DateTime beginDate, DateTime endDate);
        DtoReport GenerateDateReport(ReportType reportType, IList<DtoOu> dtoOuList, DateTime date);
        DtoReport GenerateMovementReport(bool corClass, bool dayClass, bool evnClass, DateTime beginDate, DateTime endDate, IList<DtoOu> dtoOuList);
        DtoReport GenerateSubjectTeacherReport(long workerId, StandardMarkType standardMarkType, DateTime date);
        DtoReport GenerateClassRukReport(bool group, long? signerStavkaId, DateTime date);
        /// <summary>
        /// schoolClassId and sex are nullable, so either can be left out of the selection.
        /// </summary>
        DtoReport GenerateStudentInClassReport(long? schoolClassId, Sex? sex, bool byBirthDate, Period birthPeriod, string mask);
        DtoReport GenerateClassMasterReport(long schoolClassId, StandardMarkType standardMarkType);
        DtoReport GenerateStudyPeriodResultReport(IList<DtoOu> ouList, DateTime date, StandardMarkType standardMarkType);
        DtoReport GenerateEgeReport(IList<DtoOu> ouList, bool bySubject);
        DtoReport GenerateOtherTestReport(IList<DtoOu> ouList, bool bySubject, long testId);
        IList<DtoRik83DataHelper> GetRik83DataHelpers();
        IList<DtoRik83DataHelper> GetRik83DataHelpers(IList<long> workerIds);
        void SaveRik83DataPreview(IList<DtoRik83DataHelper> data);
        DtoReport SumReports(IList<DtoReport> dtoReports);
        DtoReport GeneratePrintStuderCardReport(long studentId);
        DtoReport GenerateT2Report(long workerId);
        DtoReport GenerateStudentTabelReport(long studentId);
    }
}
