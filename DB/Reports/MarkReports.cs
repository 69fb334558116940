/*
 * Builds mark-based reports, each within one session: a subject teacher's lessons, a class's marks
 * by subject, period results per Ou, and a single student's sheet. MarkQueries is the shared core.
 * Marks loads marks of one standard kind whose lesson belongs to a study plan of the given Ous and
 * whose study year contains the date. MarkCells turns a list of mark values into the seven cells
 * named by MarkColumns. Each generator creates its report with NewReport, runs its queries inside
 * Do (which passes in the session) and appends rows with AddRow in a fixed sort order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Reports;
using DB.Objects;
using NHibernate;
using NHibernate.Linq;

namespace DB.Reports
{
    public static class MarkQueries
    {
        /// <summary>Оценки вида standardMarkType по занятиям планов ОУ на учебный год даты.</summary>
        public static IList<StudentMark> Marks(ISession s, IEnumerable<long> ouIds, DateTime date, StandardMarkType standardMarkType)
        {
            // The ids are copied into a list once, so the LINQ provider gets a concrete collection
            // for its Contains test and the source sequence is enumerated only once.
            List<long> ids = ouIds.ToList();
            // The study-year test is inclusive at both ends, so a date equal to the year's begin
            // or end date still selects that year's plans. Marks from other years of the same Ou
            // are excluded.
            return s.Query<StudentMark>().Where(m => m.MarkType.StandardMark == standardMarkType
                                                     && ids.Contains(m.MarkType.Lesson.SubjectHours.StudyPlan.StudyPlan.Ou.Id)
                                                     && m.MarkType.Lesson.SubjectHours.StudyPlan.StudyPlan.StudyYear.Period.BeginDate <= date
                                                     && m.MarkType.Lesson.SubjectHours.StudyPlan.StudyPlan.StudyYear.Period.EndDate >= date).ToList();
        }

        /// <summary>Колонки MarkColumns: число оценок, "5", "4", "3", "2", успеваемость и качество в процентах.</summary>
        public static object[] MarkCells(ICollection<MarkValue> marks)
        {
            // Unset values are left out of the total, so they count towards neither percentage.
            int count = marks.Count(m => m != MarkValue.Unset);
            int five = marks.Count(m => m == MarkValue.Five), four = marks.Count(m => m == MarkValue.Four);
            // Failures include One, NotAttested and NotPassed as well as Two, while the "2" column
            // counts only Two and One, so failed can exceed that column.
            int failed = marks.Count(m => m == MarkValue.Two || m == MarkValue.One || m == MarkValue.NotAttested || m == MarkValue.NotPassed);
            // Example: Five, Four, Three, Two, Unset gives count 4 and cells 4, 1, 1, 1, 1.
            // Success is 100*(4-1)/4 = 75.0 and quality is 100*(1+1)/4 = 50.0. An empty or
            // all-Unset list gives 0.0 for both instead of dividing by zero.
            return new object[] { count, five, four, marks.Count(m => m == MarkValue.Three), marks.Count(m => m == MarkValue.Two || m == MarkValue.One),
                                  count == 0 ? 0.0 : 100.0 * (count - failed) / count, count == 0 ? 0.0 : 100.0 * (five + four) / count };
        }

        /// <summary>
        /// This order must match the order of the values MarkCells returns, because generators
        /// append the two side by side.
        /// </summary>
        public static readonly string[] MarkColumns = { "Оценок", "5", "4", "3", "2", "Успеваемость, %", "Качество, %" };
    }
}

namespace DB.Reports.SubjectTeacher
{
    /// <summary>Оценки учителя-предметника за учебный период: по его занятиям.</summary>
    public class SubjectTeacherReportGenerator : ReportGenerator
    {
        /// <summary>
        /// First collects the distinct Ous where the worker teaches any lesson, then builds the
        /// report over those Ous restricted to this worker's lessons. A worker with no lessons gets
        /// a report with headers only.
        /// </summary>
        public DtoReport Generate(long workerId, StandardMarkType standardMarkType, DateTime date)
        {
            return Do(s => Build(s.Query<Lesson>().Where(l => l.Teacher.Id == workerId).Select(l => l.SubjectHours.StudyPlan.StudyPlan.Ou.Id).Distinct().ToList(),
                                 s, date, standardMarkType, workerId));
        }

        public override DtoReport DoGenerate(IList<Ou> ous, long studyYearId)
        {
            // Here the date comes from DateIn for the study year, the mark kind is fixed to
            // YearMark, and no teacher filter is applied.
            return Do(s => Build(ous.Select(o => o.Id).ToList(), s, DateIn(s.Get<StudyYear>(studyYearId)), StandardMarkType.YearMark, null));
        }

        private static DtoReport Build(IList<long> ouIds, ISession s, DateTime date, StandardMarkType standardMarkType, long? workerId)
        {
            // Marks of lessons without a teacher are dropped. There is one row per lesson, sorted
            // by teacher name and then by subject text, with a missing subject sorting as empty
            // text. The classes cell joins the distinct class names of the lesson's groups.
            DtoReport report = NewReport(ReportType.SubjectTeacher, string.Format("Учителя-предметники на {0:d}", date),
                                         new[] { "Учитель", "Предмет", "Классы" }.Concat(MarkQueries.MarkColumns).ToArray());
            foreach (var lesson in MarkQueries.Marks(s, ouIds, date, standardMarkType).Where(m => m.MarkType.Lesson.Teacher != null
                                                                                                 && (workerId == null || m.MarkType.Lesson.Teacher.Id == workerId))
                .GroupBy(m => m.MarkType.Lesson).OrderBy(g => g.Key.Teacher.Person.LongFio).ThenBy(g => g.Key.Subject == null ? "" : g.Key.Subject.Text))
                AddRow(report, new object[] { lesson.Key.Teacher.Person.LongFio, lesson.Key.Subject,
                                              string.Join(", ", lesson.Key.Groups.Select(g => g.SchoolClass.Text).Distinct().ToArray()) }
                                   .Concat(MarkQueries.MarkCells(lesson.Select(m => m.Mark).ToList())).ToArray());
            return report;
        }
    }
}

namespace DB.Reports.ClassMaster
{
    /// <summary>Оценки класса за учебный период: учащиеся по строкам, предметы по колонкам.</summary>
    public class ClassMasterReportGenerator : ReportGenerator
    {
        public DtoReport Generate(long schoolClassId, StandardMarkType standardMarkType, DateTime date)
        {
            return Do(s =>
                          {
                              var schoolClass = s.Get<SchoolClass>(schoolClassId);
                              // The class records are loaded first and then filtered by
                              // Period.Contains in memory. A student with several records active
                              // on the date appears only once.
                              List<Student> students = s.Query<StudentInClass>().Where(c => c.SchoolClass.Id == schoolClassId).ToList()
                                  .Where(c => c.Period.Contains(date)).Select(c => c.Student).Distinct().OrderBy(st => st.Person.LongFio).ToList();
                              // Marks come from the Ou of the class's study plan and are kept only
                              // for the listed students and for lessons that have a subject.
                              List<StudentMark> marks = MarkQueries.Marks(s, new[] { schoolClass.StudyPlan.Ou.Id }, date, standardMarkType)
                                  .Where(m => m.MarkType.Lesson.Subject != null && students.Contains(m.Student)).ToList();
                              // Each distinct subject text becomes a column, in alphabetical
                              // order. Subjects in which none of these students has a mark get no
                              // column.
                              List<string> subjects = marks.Select(m => m.MarkType.Lesson.Subject.Text).Distinct().OrderBy(t => t).ToList();
                              DtoReport report = NewReport(ReportType.ClassMaster, string.Format("Оценки класса {0} на {1:d}", schoolClass.Text, date),
                                                           new[] { "ФИО" }.Concat(subjects).ToArray());
                              // Each cell holds the text of the first matching mark returned, or
                              // null when the student has no mark in that subject. Further marks
                              // for the same subject are not shown.
                              foreach (Student student in students)
                                  AddRow(report, new object[] { student.Person.LongFio }.Concat(subjects.Select(subject => marks
                                      .Where(m => m.Student.Equals(student) && m.MarkType.Lesson.Subject.Text == subject)
                                      .Select(m => m.Mark.ToStringValue()).FirstOrDefault())).ToArray());
                              return report;
                          });
        }

        /// <summary>Классы ОУ, их руководители и число учащихся.</summary>
        public override DtoReport DoGenerate(IList<Ou> ous, long studyYearId)
        {
            DtoReport report = NewReport(ReportType.ClassMaster, "Классы и классные руководители", "ОУ", "Класс", "Классный руководитель", "Учащихся");
            return Do(s =>
                          {
                              DateTime date = DateIn(s.Get<StudyYear>(studyYearId));
                              IList<StudentInClass> students = ReportQueries.StudentsOnDate(s, ous.Select(o => o.Id), date);
                              foreach (SchoolClass c in ReportQueries.ClassesOnDate(s, ous.Select(o => o.Id), date))
                                  AddRow(report, c.StudyPlan.Ou.OuShortName, c.Text, c.ClassMaster == null ? "" : c.ClassMaster.Person.LongFio,
                                         students.Count(sic => sic.SchoolClass.Id == c.Id));
                              return report;
                          });
        }
    }
}

namespace DB.Reports.StudyPeriodResult
{
    /// <summary>Итоги учебного периода по ОУ: отличники, хорошисты, неуспевающие.</summary>
    public class StudyPeriodResultReportGenerator : ReportGenerator, IDateReportGenerator
    {
        public DtoReport Generate(IList<Ou> ous, DateTime date, StandardMarkType standardMarkType)
        {
            DtoReport report = NewReport(ReportType.StudyPeriodResult, string.Format("Итоги учебного периода на {0:d}", date), "ОУ", "Учащихся",
                                         "Аттестовано", "Отличников", "На 4 и 5", "С одной 3", "Неуспевающих", "Успеваемость, %");
            return Do(s =>
                          {
                              // Students and marks for all Ous are loaded once and then split per
                              // Ou in memory.
                              IList<StudentInClass> students = ReportQueries.StudentsOnDate(s, ous.Select(o => o.Id), date);
                              IList<StudentMark> marks = MarkQueries.Marks(s, ous.Select(o => o.Id), date, standardMarkType);
                              foreach (Ou ou in ous.OrderBy(o => o.OuName))
                              {
                                  List<Student> ouStudents = students.Where(c => c.SchoolClass.StudyPlan.Ou.Id == ou.Id).Select(c => c.Student).Distinct().ToList();
                                  // For each pupil the non-Unset marks are gathered. Pupils
                                  // without any such mark count as not attested and are left out
                                  // of every later count except the pupil total.
                                  List<List<MarkValue>> attested = ouStudents.Select(st => marks.Where(m => m.Student.Equals(st) && m.Mark != MarkValue.Unset)
                                                                                               .Select(m => m.Mark).ToList()).Where(l => l.Count > 0).ToList();
                                  // A pupil fails with any Two, One or NotAttested; NotPassed is
                                  // not part of this test.
                                  int failed = attested.Count(l => l.Any(m => m == MarkValue.Two || m == MarkValue.One || m == MarkValue.NotAttested));
                                  // "Отличников" means all Fives. "На 4 и 5" means only Fives and
                                  // Fours with at least one Four, so pupils with only Fives are
                                  // not counted twice. "С одной 3" means exactly one Three with
                                  // the rest Four or Five. Example: 5, 4, 3 counts only under "С
                                  // одной 3", while 5, 3, 3 falls in none. Success is (attested -
                                  // failed) / attested, or 0.0 when nobody is attested.
                                  AddRow(report, ou.OuShortName, ouStudents.Count, attested.Count, attested.Count(l => l.All(m => m == MarkValue.Five)),
                                         attested.Count(l => l.All(m => m == MarkValue.Five || m == MarkValue.Four) && l.Contains(MarkValue.Four)),
                                         attested.Count(l => l.Count(m => m == MarkValue.Three) == 1 && l.All(m => m == MarkValue.Three || m == MarkValue.Four || m == MarkValue.Five)),
                                         failed, attested.Count == 0 ? 0.0 : 100.0 * (attested.Count - failed) / attested.Count);
                              }
                              return report;
                          });
        }

        /// <summary>Годовые оценки.</summary>
        public DtoReport Generate(IList<Ou> ous, DateTime date)
        {
            return Generate(ous, date, StandardMarkType.YearMark);
        }

        public override DtoReport DoGenerate(IList<Ou> ous, long studyYearId)
        {
            // The study year is read in its own Do call, and the date derived from it is passed on
            // with YearMark as the mark kind.
            return Generate(ous, DateIn(Do(s => s.Get<StudyYear>(studyYearId))));
        }
    }
}

namespace DB.Reports.StudentTabel
{
    /// <summary>Табель учащегося: его оценки стандартных видов по предметам.</summary>
    public class StudentTabelReportGenerator : ReportReader
    {
        public DtoReport Generate(long studentId)
        {
            return Do(s =>
                          {
                              var student = s.Get<Student>(studentId);
                              // Takes only marks of standard kinds on lessons with a subject,
                              // across every study year of the student.
                              List<StudentMark> marks = s.Query<StudentMark>().Where(m => m.Student.Id == studentId && m.MarkType.StandardMark != StandardMarkType.None
                                                                                          && m.MarkType.Lesson.Subject != null).ToList();
                              // Keeps one MarkType per standard kind, ordered by enum value. Each
                              // column header falls back from ShortText to Description to the enum
                              // name.
                              List<MarkType> types = marks.Select(m => m.MarkType).GroupBy(t => t.StandardMark).OrderBy(g => g.Key).Select(g => g.First()).ToList();
                              DtoReport report = NewReport(default(ReportType), "Табель " + student.Person.LongFio,
                                                           new[] { "Предмет" }.Concat(types.Select(t => t.ShortText ?? t.Description ?? t.StandardMark.ToString())).ToArray());
                              // There is one row per subject text, in alphabetical order. Each
                              // cell shows the first mark of that kind for the subject, or null.
                              foreach (var subject in marks.GroupBy(m => m.MarkType.Lesson.Subject.Text).OrderBy(g => g.Key))
                                  AddRow(report, new object[] { subject.Key }.Concat(types.Select(t => subject.Where(m => m.MarkType.StandardMark == t.StandardMark)
                                                                                                          .Select(m => m.Mark.ToStringValue()).FirstOrDefault())).ToArray());
                              return report;
                          });
        }
    }
}
