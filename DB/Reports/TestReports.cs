/*
 * Builds exam result reports from TestParticipant records of the chosen ОУ. Build loads the
 * participants, keeps those whose test passes a predicate, and groups them by subject or by ОУ
 * short name. Each row holds the count, the average 100-point mark, the average 5-point mark and
 * the number of marks 2. EgeReportGenerator selects tests taken by XI класс participants;
 * OtherTestReportGenerator reuses Build for one given test or for every other test of a year. The
 * year variants keep only tests whose period begins inside that study year.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Reports;
using DB.Objects;
using NHibernate.Linq;

namespace DB.Reports.Ege
{
    /// <summary>
    /// Результаты ЕГЭ (испытания выпускников XI классов) учащихся ОУ: по ОУ или по предметам.
    /// </summary>
    public class EgeReportGenerator : ReportGenerator
    {
        public DtoReport Generate(IList<Ou> ous, bool bySubject)
        {
            return Build(ReportType.Ege, "Результаты ЕГЭ", ous, bySubject, t => t.ParticipantsType == TestParticipantsType.XIкласс);
        }

        public override DtoReport DoGenerate(IList<Ou> ous, long studyYearId)
        {
            // The year is read in its own session call before Build opens another; its string form
            // goes into the caption.
            StudyYear year = Do(s => s.Get<StudyYear>(studyYearId));
            return Build(ReportType.Ege, "Результаты ЕГЭ " + year, ous, false, t => t.ParticipantsType == TestParticipantsType.XIкласс && InYear(t, year));
        }

        protected static bool InYear(Test test, StudyYear year)
        {
            // A test with no period or no begin date never counts as in the year, whatever its end
            // date.
            return test.Period != null && test.Period.BeginDate != null && year.Period.Contains(test.Period.BeginDate.Value);
        }

        /// <summary>Участников, средний балл (100), средняя оценка (5) и число двоек испытаний, выбранных test.</summary>
        protected DtoReport Build(ReportType reportType, string caption, IList<Ou> ous, bool bySubject, Func<Test, bool> test)
        {
            List<long> ouIds = ous.Select(o => o.Id).ToList();
            DtoReport report = NewReport(reportType, caption, bySubject ? "Предмет" : "ОУ", "Участников", "Средний балл", "Средняя оценка", "Оценок \"2\"");
            return Do(s =>
                          {
                              // Only the ОУ filter reaches the database. The test predicate is a
                              // compiled delegate, so it runs in memory after ToList over all
                              // participants of those ОУ.
                              List<TestParticipant> participants = s.Query<TestParticipant>().Where(p => ouIds.Contains(p.StudentInClass.SchoolClass.StudyPlan.Ou.Id))
                                  .ToList().Where(p => test(p.Test)).ToList();
                              // Groups are ordered by their key text, subject or ОУ short name
                              // alike.
                              foreach (var group in participants.GroupBy(p => bySubject ? p.Subject.Text : p.StudentInClass.SchoolClass.StudyPlan.Ou.OuShortName).OrderBy(g => g.Key))
                                  AddRow(report, group.Key, group.Count(), group.Where(p => p.Mark100 != null).Select(p => (double)p.Mark100).DefaultIfEmpty().Average(),
                                         group.Where(p => p.Mark5 != null).Select(p => (double)p.Mark5).DefaultIfEmpty().Average(), group.Count(p => p.Mark5 == 2));
                              return report;
                          });
        }
    }
}

namespace DB.Reports.OtherTest
{
    /// <summary>Результаты одного испытания (кроме ЕГЭ) учащихся ОУ.</summary>
    public class OtherTestReportGenerator : Ege.EgeReportGenerator
    {
        public DtoReport Generate(IList<Ou> ous, bool bySubject, long testId)
        {
            // Selects by test id only, with no year or participants type check.
            return Build(ReportType.OtherTest, "Результаты испытания", ous, bySubject, t => t.Id == testId);
        }

        /// <summary>Все испытания учебного года, кроме ЕГЭ.</summary>
        public override DtoReport DoGenerate(IList<Ou> ous, long studyYearId)
        {
            StudyYear year = Do(s => s.Get<StudyYear>(studyYearId));
            // The converse of the ЕГЭ choice: any participants type other than XI класс, limited
            // to tests that start in the year. bySubject is fixed to false, as in the ЕГЭ variant.
            return Build(ReportType.OtherTest, "Результаты испытаний " + year, ous, false,
                         t => t.ParticipantsType != TestParticipantsType.XIкласс && InYear(t, year));
        }
    }
}
