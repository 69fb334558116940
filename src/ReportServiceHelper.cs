/*
 * Holds the static registry of report generators and the report types each privilege may run. The
 * static constructor fills three dictionaries keyed by ReportType and then builds reportPrivileges
 * from their keys. A generator added to one of the tables is therefore granted to the matching
 * privilege.
 */
using System.Collections.Generic;
using System.Linq;
using Contracts;
using Contracts.DTO.Reports;
using DB.Reports;
using DB.Reports.ClassMaster;
using DB.Reports.ClassRuk;
using DB.Reports.Ege;
using DB.Reports.Movement;
using DB.Reports.OtherTest;
using DB.Reports.StudentsInClass;
using DB.Reports.StudyPeriodResult;
using DB.Reports.SubjectTeacher;
using DB.Reports2009;
using DB.Reports2009.Rik83;

namespace Server.Services
{
    internal class ReportServiceHelper
    {
        #region Статические поля

        /// <summary>
        /// Built from the generator tables' keys: RP_ReportGos covers both state tables, and
        /// RP_ReportOther covers otherGenerators.
        /// </summary>
        internal static IDictionary<Privilege, ReportType[]> reportPrivileges;

        internal static readonly IDictionary<ReportType, ReportGenerator> gosGenerators;

        internal static readonly IDictionary<ReportType, Report2009Generator> gosGenerators2009;

        internal static readonly IDictionary<ReportType, ReportGenerator> otherGenerators;

        #endregion

        static ReportServiceHelper()
        {
            // Государственных отчётов до 2009 года код не называет: их таблица пуста.
            gosGenerators = new Dictionary<ReportType, ReportGenerator>();
            // Each generator is created once here and shared by every caller that looks it up in
            // these tables.
            gosGenerators2009 = new Dictionary<ReportType, Report2009Generator>
                                    {
                                        { ReportType.Rik83, new Rik83ReportGenerator() },
                                    };
            otherGenerators = new Dictionary<ReportType, ReportGenerator>
                                  {
                                      { ReportType.Movemet, new MovementReportGenerator() },
                                      { ReportType.SubjectTeacher, new SubjectTeacherReportGenerator() },
                                      { ReportType.ClassRuk, new ClassRukReportGenerator() },
                                      { ReportType.StudentInClass, new StudentsInClassReportGenerator() },
                                      { ReportType.ClassMaster, new ClassMasterReportGenerator() },
                                      { ReportType.StudyPeriodResult, new StudyPeriodResultReportGenerator() },
                                      { ReportType.Ege, new EgeReportGenerator() },
                                      { ReportType.OtherTest, new OtherTestReportGenerator() },
                                  };
            // The key lists are copied into arrays at this point, so a generator added to a table
            // later does not appear in them.
            reportPrivileges = new Dictionary<Privilege, ReportType[]>
                                   {
                                       { Privilege.RP_ReportGos, gosGenerators.Keys.Concat(gosGenerators2009.Keys).ToArray() },
                                       { Privilege.RP_ReportOther, otherGenerators.Keys.ToArray() },
                                   };
        }
    }
}
