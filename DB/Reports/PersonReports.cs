/*
 * Produces two-column personal cards (label and value) for a student and for a worker, each within
 * one Do session. Both cards start with name, birth date and sex rows, then add one row per
 * document with the document type as its label. They end with dated rows ordered by period start:
 * Ou stays and class records for the student, position records for the worker.
 */
using System.Linq;
using Contracts.DTO.Reports;
using DB.Objects;
using NHibernate.Linq;

namespace DB.Reports.PrintStudentCard
{
    /// <summary>Личная карточка учащегося: сведения, документы, ОУ и классы.</summary>
    public class PrintStudentCardReportGenerator : ReportReader
    {
        public DtoReport Generate(long studentId)
        {
            return Do(s =>
                          {
                              // Get returns null for an unknown studentId, so the next line then
                              // throws NullReferenceException.
                              var student = s.Get<Student>(studentId);
                              DtoReport report = NewReport(default(ReportType), "Личная карточка учащегося " + student.Person.LongFio, "Сведения", "Значение");
                              AddRow(report, "ФИО", student.Person.LongFio);
                              // Birth date and sex are passed as values, not preformatted text.
                              AddRow(report, "Дата рождения", student.Person.BirthDate);
                              AddRow(report, "Пол", student.Person.Sex);
                              AddRow(report, "Код", student.IxmenexCode);
                              foreach (StudentDocument d in s.Query<StudentDocument>().Where(d => d.Student.Id == studentId))
                                  AddRow(report, d.DocType, string.Format("{0} {1}, выдан {2:d} {3}", d.Seria, d.Number, d.GivenDate, d.GivenBy));
                              // Stays and class records are each ordered by period start, so the
                              // oldest comes first.
                              foreach (StudentInOu o in s.Query<StudentInOu>().Where(o => o.Student.Id == studentId).OrderBy(o => o.Period.BeginDate))
                                  AddRow(report, "ОУ", string.Format("{0} с {1:d} по {2:d}", o.Ou.OuName, o.Period.BeginDate, o.Period.EndDate));
                              foreach (StudentInClass c in s.Query<StudentInClass>().Where(c => c.Student.Id == studentId).OrderBy(c => c.Period.BeginDate))
                                  AddRow(report, "Класс", string.Format("{0} с {1:d} по {2:d}", c.GetClassText(), c.Period.BeginDate, c.Period.EndDate));
                              return report;
                          });
        }
    }
}

namespace DB.Reports.T2
{
    /// <summary>Личная карточка работника (форма Т-2): сведения, документы, ставки.</summary>
    public class T2ReportGenerator : ReportReader
    {
        public DtoReport Generate(long workerId)
        {
            return Do(s =>
                          {
                              // As with the student card, an unknown workerId gives a null worker
                              // and the next line throws.
                              var worker = s.Get<Worker>(workerId);
                              DtoReport report = NewReport(default(ReportType), "Личная карточка работника (Т-2) " + worker.Person.LongFio, "Сведения", "Значение");
                              AddRow(report, "ФИО", worker.Person.LongFio);
                              AddRow(report, "Дата рождения", worker.Person.BirthDate);
                              AddRow(report, "Пол", worker.Person.Sex);
                              foreach (WorkerDocument d in s.Query<WorkerDocument>().Where(d => d.Worker.Id == workerId))
                                  AddRow(report, d.DocType, string.Format("{0} {1}, выдан {2:d} {3}", d.Seria, d.Number, d.GivenDate, d.GivenBy));
                              foreach (Stavka st in s.Query<Stavka>().Where(st => st.Worker.Id == workerId).OrderBy(st => st.Period.BeginDate))
                                  AddRow(report, "Должность", string.Format("{0}, {1}, ставка {2}, с {3:d} по {4:d}, {5}", st.Job == null ? "" : st.Job.PositionName,
                                                                            st.JobType, st.StavkaPercent, st.Period.BeginDate, st.Period.EndDate, st.Qualification));
                              return report;
                          });
        }
    }
}
