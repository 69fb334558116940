/*
 * Gathers a student's data for the portal: the class name on the current date, an audit line, and
 * the student card as an XML file. The three write-only properties must be set before any method
 * uses them. Both reading methods run in read-only transactions.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Contracts.DTO.Portal;
using Contracts.Services;
using DB.Dao.Interfaces;
using DB.Objects;
using Spring.Transaction.Interceptor;

namespace Server.Services
{
    /// <summary>
    /// Сервис учащихся: карточка учащегося для выдачи на портал.
    /// </summary>
    public class StudentService : IStudentService
    {
        public IStudentDao StudentDao { private get; set; }

        public IStudentInClassDao StudentInClassDao { private get; set; }

        public IContextService ContextService { private get; set; }

        /// <summary>Класс учащегося на текущую дату ("5А", для параллели без класса - её номер); пусто, если его нет.</summary>
        [Transaction(ReadOnly = true)]
        public string GetSchoolClassName(long studentId)
        {
            // The date is ContextService.Now, so the class is the one the student is in at the
            // context's current time.
            StudentInClass sic = StudentInClassDao.GetForStudent(studentId, ContextService.Now);
            return sic == null ? "" : sic.GetClassText();
        }

        /// <summary>Сообщение аудита о выгрузке учащихся: их число.</summary>
        public static string GetStudentAuditMessage(IList<Student> students)
        {
            return string.Format("Выгружено учащихся: {0}", students.Count);
        }

        /// <summary>Карточка (учащийся, документы, ОУ) в XML, UTF-8; имя файла - код учащегося.</summary>
        [Transaction(ReadOnly = true)]
        public KeyValuePair<string, byte[]> SaveXmlStudentCard(long studentId)
        {
            Student student = StudentDao.Get(studentId);
            // Each document becomes one line "type series number" and each school one line "name
            // begin - end", joined with single spaces and with the dates in their default ToString
            // form; for example, type "Паспорт", series "4501" and number "123456" give "Паспорт
            // 4501 123456".
            var card = new DtoStudentCard
                           {
                               Student = student.ToDtoStudent(),
                               Documents = StudentDao.GetDocuments(studentId).Select(d => d.DocType + " " + d.Seria + " " + d.Number).ToList(),
                               Ous = StudentDao.GetOus(studentId).Select(o => o.Ou.OuName + " " + o.Period.BeginDate + " - " + o.Period.EndDate).ToList()
                           };
            using (var stream = new MemoryStream())
            {
                // UTF8Encoding(false) writes no byte-order mark. The inner using disposes the
                // writer, which flushes its buffer into the stream before ToArray reads it;
                // without it the XML could be cut short. ToArray still works after the stream is
                // closed.
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                    new XmlSerializer(typeof(DtoStudentCard)).Serialize(writer, card);
                // The name falls back to the numeric Id only when IxmenexCode is null, not when it
                // is empty; for example, Id 42 with no code gives "42.xml".
                return new KeyValuePair<string, byte[]>((student.IxmenexCode ?? student.Id.ToString()) + ".xml", stream.ToArray());
            }
        }
    }
}
