/*
 * Builds the РИК-83 report and its per-teacher rows. For the chosen ОУ and study year it gathers
 * the distinct teachers (lesson teachers and class masters of that year's plans). Each teacher is
 * paired with the Rik83DataHelper saved for the year, or a new empty one, and converted through
 * ConverterService with the report date. Generate turns these DTOs into one row per ОУ; the two
 * GetRik83Helpers overloads return them for a set of ОУ or for chosen workers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Contracts.DTO.Reports;
using Contracts.DTO.Reports2009.Rik83;
using Contracts.Utils;
using DB.Objects;
using DB.Services.Interfaces;
using NHibernate;
using NHibernate.Linq;

namespace DB.Reports2009.Rik83
{
    /// <summary>
    /// Форма РИК-83 (учителя ОУ): учителя по возрасту и строки 36, 37, 39, вводимые вручную
    /// (Rik83DataHelper). Учителя ОУ - ведущие занятия и классные руководители его плана на учебный год.
    /// </summary>
    public class Rik83ReportGenerator : Report2009Generator
    {
        /// <summary>
        /// Assigned from outside; Helpers dereferences it for every teacher it converts, so it must
        /// be set before any call that finds teachers.
        /// </summary>
        public IConverterService ConverterService { get; set; }

        public override DtoReport Generate(IList<Ou> ous, StudyYear studyYear, DateTime date)
        {
            DtoReport report = NewReport(ReportType.Rik83, string.Format("РИК-83 на {0:d}", date), "ОУ", "Учителей", "Моложе 30 лет",
                                         "30-54 лет", "55 лет и старше", "Строка 36", "Строка 37", "Строка 39");
            return Do(s =>
                          {
                              // Rows are ordered by full ОУ name but labelled with the short name.
                              // Each ОУ runs its own queries in the one session, so an ОУ with no
                              // teachers still gets a row of zeros, since Count and Sum of an
                              // empty list are 0.
                              foreach (Ou ou in ous.OrderBy(o => o.OuName))
                              {
                                  List<DtoRik83DataHelper> helpers = Helpers(s, Teachers(s, new[] { ou.Id }, studyYear.Id), studyYear, date);
                                  // Age bands split at 30 and 55: an age of 29 goes to the first
                                  // column, 30 and 54 to the second, 55 to the third.
                                  AddRow(report, ou.OuShortName, helpers.Count, helpers.Count(h => h.Age < 30), helpers.Count(h => h.Age >= 30 && h.Age < 55),
                                         helpers.Count(h => h.Age >= 55), helpers.Sum(h => h.Row36), helpers.Sum(h => h.Row37), helpers.Sum(h => h.Row39));
                              }
                              return report;
                          });
        }

        public IList<DtoRik83DataHelper> GetRik83Helpers(IList<Ou> ous, StudyYear studyYear, DateTime date)
        {
            return Do(s => Helpers(s, Teachers(s, ous.Select(o => o.Id), studyYear.Id), studyYear, date));
        }

        public IList<DtoRik83DataHelper> GetRik83Helpers(IList<long> workerIds, StudyYear studyYear, DateTime date)
        {
            // Workers are taken as given, with no check that they teach in any ОУ; an id with no
            // matching worker simply yields no row.
            return Do(s => Helpers(s, s.Query<Worker>().Where(w => workerIds.Contains(w.Id)).ToList(), studyYear, date));
        }

        private static IList<Worker> Teachers(ISession s, IEnumerable<long> ouIds, long studyYearId)
        {
            // Materialised once, so both queries below get a concrete list for their id filter and
            // a lazily built ouIds is enumerated only once.
            List<long> ids = ouIds.ToList();
            // Lesson teachers and class masters are loaded by two queries and merged in memory.
            // Distinct keeps one entry for a worker who teaches several lessons or also leads a
            // class, since one NHibernate session returns the same instance for the same row.
            return s.Query<Lesson>().Where(l => ids.Contains(l.SubjectHours.StudyPlan.StudyPlan.Ou.Id) && l.SubjectHours.StudyPlan.StudyPlan.StudyYear.Id == studyYearId
                                                && l.Teacher != null).Select(l => l.Teacher).ToList()
                .Concat(s.Query<SchoolClass>().Where(c => ids.Contains(c.StudyPlan.Ou.Id) && c.StudyPlan.StudyYear.Id == studyYearId && c.ClassMaster != null)
                            .Select(c => c.ClassMaster).ToList())
                .Distinct().ToList();
        }

        /// <summary>Сохранённые данные учителя за год или новые, пустые.</summary>
        private List<DtoRik83DataHelper> Helpers(ISession s, IEnumerable<Worker> workers, StudyYear studyYear, DateTime date)
        {
            // All saved helpers of the year are loaded at once and searched in memory. A worker
            // without a saved helper gets a new unsaved one, which is converted but not stored.
            List<Rik83DataHelper> saved = s.Query<Rik83DataHelper>().Where(h => h.StudyYear.Id == studyYear.Id).ToList();
            return workers.OrderBy(w => w.Person.LongFio)
                .Select(w => saved.FirstOrDefault(h => h.Worker.Id == w.Id) ?? new Rik83DataHelper { Worker = w, StudyYear = studyYear })
                .Select(h => ConverterService.ToDto(h, date)).ToList();
        }
    }
}
