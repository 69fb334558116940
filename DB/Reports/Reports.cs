/*
 * Holds shared date queries and the generators for the movement, class master and class roster
 * reports. ReportQueries loads the classes or class records of the given Ous from the database,
 * then keeps in memory those whose period contains the date; the generators reuse these for per-Ou
 * summaries. Generators that work on the current Ou read it, and for rosters the current time,
 * from the injected ContextService, which must be set before Generate is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Reports;
using Contracts.Services;
using DB.Objects;
using NHibernate;
using NHibernate.Linq;

namespace DB.Reports
{
    public static class ReportQueries
    {
        /// <summary>Классы ОУ, действующие на дату, по параллели и букве.</summary>
        public static IList<SchoolClass> ClassesOnDate(ISession s, IEnumerable<long> ouIds, DateTime date)
        {
            List<long> ids = ouIds.ToList();
            // The period test runs after ToList, on the loaded classes. Results are sorted by Ou
            // name, then ClassType, then Letter.
            return s.Query<SchoolClass>().Where(c => ids.Contains(c.StudyPlan.Ou.Id)).ToList()
                .Where(c => c.Period.Contains(date)).OrderBy(c => c.StudyPlan.Ou.OuName).ThenBy(c => c.ClassType).ThenBy(c => c.Letter).ToList();
        }

        /// <summary>Записи о пребывании в классах ОУ на дату.</summary>
        public static IList<StudentInClass> StudentsOnDate(ISession s, IEnumerable<long> ouIds, DateTime date)
        {
            List<long> ids = ouIds.ToList();
            // Fetch loads each record's Student in the same query, so later reads of Student need
            // no separate load per record.
            return s.Query<StudentInClass>().Where(c => ids.Contains(c.SchoolClass.StudyPlan.Ou.Id)).Fetch(c => c.Student).ToList()
                .Where(c => c.Period.Contains(date)).ToList();
        }
    }
}

namespace DB.Reports.Movement
{
    /// <summary>Движение учащихся: прибывшие в ОУ и выбывшие из них за период, по видам классов.</summary>
    public class MovementReportGenerator : ReportGenerator, IPeriodReportGenerator
    {
        public DtoReport Generate(bool corClass, bool dayClass, bool evnClass, DateTime beginDate, DateTime endDate, IList<Ou> ous)
        {
            List<long> ouIds = ous.Select(o => o.Id).ToList();
            DtoReport report = NewReport(ReportType.Movemet, string.Format("Движение учащихся с {0:d} по {1:d}", beginDate, endDate), "ОУ", "Прибыло", "Выбыло");
            return Do(s =>
                          {
                              // All stays in these Ous are loaded regardless of their dates; the
                              // date window is applied by counted.
                              List<StudentInOu> moves = s.Query<StudentInOu>().Where(m => ouIds.Contains(m.Ou.Id)).ToList();
                              // Class records are loaded for every student who ever stayed in one
                              // of these Ous, including records in other Ous, since counted looks
                              // up a class by student only.
                              List<StudentInClass> classes = s.Query<StudentInClass>().Where(c => s.Query<StudentInOu>().Any(m => m.Student == c.Student && ouIds.Contains(m.Ou.Id))).ToList();
                              // вид класса учащегося на дату: коррекционный, вечерний или дневной
                              Func<StudentInOu, DateTime?, bool> counted = (m, date) =>
                                  {
                                      // A stay counts only when the tested date exists and lies
                                      // within beginDate..endDate, both ends included.
                                      if (date == null || date < beginDate || date > endDate)
                                          return false;
                                      // The class active on that date decides which flag applies.
                                      // A correction type wins over evening form, and a pupil with
                                      // no class on that date counts as day. Example: an arrival
                                      // while the pupil was in an evening class is counted only if
                                      // evnClass is true.
                                      StudentInClass sic = classes.FirstOrDefault(c => c.Student.Id == m.Student.Id && c.SchoolClass != null && c.Period.Contains(date.Value));
                                      if (sic != null && sic.SchoolClass.CorrectionType != null)
                                          return corClass;
                                      if (sic != null && sic.SchoolClass.EducationFormType == EducationFormType.Вечерняя)
                                          return evnClass;
                                      return dayClass;
                                  };
                              // Arrivals are stays that start in the window and departures are
                              // stays that end in it, so one stay can be counted as both.
                              foreach (Ou ou in ous.OrderBy(o => o.OuName))
                                  AddRow(report, ou.OuShortName, moves.Count(m => m.Ou.Id == ou.Id && counted(m, m.Period.BeginDate)),
                                         moves.Count(m => m.Ou.Id == ou.Id && counted(m, m.Period.EndDate)));
                              return report;
                          });
        }

        public DtoReport Generate(IList<Ou> ous, DateTime beginDate, DateTime endDate)
        {
            return Generate(true, true, true, beginDate, endDate, ous);
        }

        public override DtoReport DoGenerate(IList<Ou> ous, long studyYearId)
        {
            StudyYear year = Do(s => s.Get<StudyYear>(studyYearId));
            // .Value throws InvalidOperationException when the study year has no begin or end
            // date.
            return Generate(ous, year.Period.BeginDate.Value, year.Period.EndDate.Value);
        }
    }
}

namespace DB.Reports.ClassRuk
{
    /// <summary>Классные руководители классов ОУ на дату (по руководителям или по классам).</summary>
    public class ClassRukReportGenerator : ReportGenerator
    {
        public IContextService ContextService { get; set; }

        public DtoReport Generate(bool group, long? signerStavkaId, DateTime date)
        {
            return Do(s =>
                          {
                              // Only the Ou from ContextService is used.
                              IList<SchoolClass> classes = ReportQueries.ClassesOnDate(s, new[] { ContextService.OuId }, date);
                              DtoReport report;
                              if (group)
                              {
                                  report = NewReport(ReportType.ClassRuk, string.Format("Классные руководители на {0:d}", date), "Классный руководитель", "Классы", "Число классов");
                                  // In grouped mode, classes without a master are left out. The
                                  // list mode below keeps them with an empty name.
                                  foreach (var byMaster in classes.Where(c => c.ClassMaster != null).GroupBy(c => c.ClassMaster).OrderBy(g => g.Key.Person.LongFio))
                                      AddRow(report, byMaster.Key.Person.LongFio, string.Join(", ", byMaster.Select(c => c.Text).ToArray()), byMaster.Count());
                              }
                              else
                              {
                                  report = NewReport(ReportType.ClassRuk, string.Format("Классные руководители на {0:d}", date), "Класс", "Классный руководитель");
                                  foreach (SchoolClass c in classes)
                                      AddRow(report, c.Text, c.ClassMaster == null ? "" : c.ClassMaster.Person.LongFio);
                              }
                              // The signer row is appended last in either layout, with the
                              // position in the first column and the name in the second.
                              if (signerStavkaId != null)
                              {
                                  var signer = s.Get<Stavka>(signerStavkaId.Value);
                                  AddRow(report, signer.Job == null ? "" : signer.Job.PositionName, signer.Worker.Person.LongFio);
                              }
                              return report;
                          });
        }

        public override DtoReport DoGenerate(IList<Ou> ous, long studyYearId)
        {
            DtoReport report = NewReport(ReportType.ClassRuk, "Классные руководители", "ОУ", "Класс", "Классный руководитель");
            return Do(s =>
                          {
                              DateTime date = DateIn(s.Get<StudyYear>(studyYearId));
                              foreach (SchoolClass c in ReportQueries.ClassesOnDate(s, ous.Select(o => o.Id), date))
                                  AddRow(report, c.StudyPlan.Ou.OuShortName, c.Text, c.ClassMaster == null ? "" : c.ClassMaster.Person.LongFio);
                              return report;
                          });
        }
    }
}

namespace DB.Reports.StudentsInClass
{
    /// <summary>Учащиеся класса (или всех классов ОУ) на сегодня: по полу, дате рождения и началу ФИО.</summary>
    public class StudentsInClassReportGenerator : ReportGenerator
    {
        public IContextService ContextService { get; set; }

        /// <summary>mask - начало ФИО, "*" - любые символы.</summary>
        public DtoReport Generate(long? schoolClassId, Sex? sex, bool byBirthDate, Period birthPeriod, string mask)
        {
            // Regex.Escape turns every "*" into "\*", which is then replaced with ".*". The
            // pattern is anchored at the start only. Example: "iv*ov" becomes "^iv.*ov" and
            // matches "Ivanov Petr" regardless of case. A null or empty mask matches every name.
            var fio = new Regex("^" + Regex.Escape(mask ?? "").Replace("\\*", ".*"), RegexOptions.IgnoreCase);
            DtoReport report = NewReport(ReportType.StudentInClass, "Учащиеся в классах", "Класс", "ФИО", "Дата рождения", "Пол");
            return Do(s =>
                          {
                              // The roster is always for ContextService.Now, not for a chosen
                              // date. With byBirthDate set, pupils without a birth date are
                              // dropped and birthPeriod is checked; otherwise birthPeriod is
                              // ignored.
                              foreach (StudentInClass sic in ReportQueries.StudentsOnDate(s, new[] { ContextService.OuId }, ContextService.Now)
                                  .Where(c => schoolClassId == null || c.SchoolClass.Id == schoolClassId)
                                  .Where(c => sex == null || c.Student.Person.Sex == sex)
                                  .Where(c => !byBirthDate || c.Student.Person.BirthDate != null && birthPeriod.Contains(c.Student.Person.BirthDate.Value))
                                  .Where(c => fio.IsMatch(c.Student.Person.LongFio))
                                  .OrderBy(c => c.SchoolClass.ClassType).ThenBy(c => c.SchoolClass.Letter).ThenBy(c => c.Student.Person.LongFio))
                                  AddRow(report, sic.SchoolClass.Text, sic.Student.Person.LongFio, sic.Student.Person.BirthDate, sic.Student.Person.Sex);
                              return report;
                          });
        }

        /// <summary>Число учащихся в классах ОУ: всего, юношей, девушек.</summary>
        public override DtoReport DoGenerate(IList<Ou> ous, long studyYearId)
        {
            DtoReport report = NewReport(ReportType.StudentInClass, "Учащиеся в классах", "ОУ", "Класс", "Учащихся", "Юношей", "Девушек");
            return Do(s =>
                          {
                              DateTime date = DateIn(s.Get<StudyYear>(studyYearId));
                              IList<StudentInClass> students = ReportQueries.StudentsOnDate(s, ous.Select(o => o.Id), date);
                              foreach (SchoolClass c in ReportQueries.ClassesOnDate(s, ous.Select(o => o.Id), date))
                              {
                                  // The sex counts cover only Мужской and Женский, so persons with
                                  // another value or none add to the total only.
                                  List<Person> persons = students.Where(sic => sic.SchoolClass.Id == c.Id).Select(sic => sic.Student.Person).ToList();
                                  AddRow(report, c.StudyPlan.Ou.OuShortName, c.Text, persons.Count,
                                         persons.Count(p => p.Sex == Sex.Мужской), persons.Count(p => p.Sex == Sex.Женский));
                              }
                              return report;
                          });
        }
    }
}
