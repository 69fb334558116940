/*
 * Exchanges school data with outside systems. It exports the unit's data as LZMA-compressed
 * semicolon-separated text, exports current students and workers as text lines, and imports marks.
 * Mark import runs in steps. CheckImportProverimComStudent ties each incoming student to a
 * database student (Solution) or offers Variants. CheckImportProverimComLesson uses those
 * solutions to match each incoming lesson. ImportMarksFromProverimCom(ConflictingStudent) stores
 * new marks and returns differing existing marks as conflicts, and the ConflictingStudentMark
 * overload applies one confirmed conflict. The current unit and date always come from
 * ContextService.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Contracts;
using Contracts.Attributes;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.ProverimCom;
using Contracts.Services;
using DB.Dao.Interfaces;
using DB.Objects;
using Server.Services.Export;
using SevenZip;
using SevenZip.Compression.LZMA;
using Spring.Transaction.Interceptor;
using MarkType = DB.Objects.MarkType;
using Student = DB.Objects.Student;

namespace Server.Services
{
    public class IntegrationService : IIntegrationService
    {
        // properties for LZMA compression http://www.7-zip.org/sdk.html
        private const Int32 dictionary = 1 << 21;
        private const Int32 posStateBits = 2;
        private const Int32 litContextBits = 3;
        private const Int32 litPosBits = 0;
        private const Int32 algorithm = 2;
        private const Int32 numFastBytes = 128;
        private const Boolean eos = false;
        private const string mf = "bt4";

        /// <summary>
        /// Property identifiers passed to SetCoderProperties together with properties; each
        /// identifier pairs with the value at the same index.
        /// </summary>
        private static CoderPropID[] propIDs = 
        {
            CoderPropID.DictionarySize,
            CoderPropID.PosStateBits,
            CoderPropID.LitContextBits,
            CoderPropID.LitPosBits,
            CoderPropID.Algorithm,
            CoderPropID.NumFastBytes,
            CoderPropID.MatchFinder,
            CoderPropID.EndMarker
        };

        /// <summary>
        /// Values are matched to propIDs by position, so both arrays must keep the same order and
        /// length. The dictionary size 1 &lt;&lt; 21 is 2,097,152 bytes, and the EndMarker value
        /// false means no end-of-stream marker is written, so a reader relies on the length header
        /// written in ExportForProverim.
        /// </summary>
        private static Object[] properties = 
        {
            dictionary,
            posStateBits,
            litContextBits,
            litPosBits,
            algorithm,
            numFastBytes,
            mf,
            eos
        };


        /// <summary>
        /// Dependencies are injected through these setters. The getters are private, so only this
        /// class reads them, and each stays null until it is set.
        /// </summary>
        public IOuDao OuDao { private get; set; }

        public IStudentDao StudentDao { private get; set; }

        public IWorkerDao WorkerDao { private get; set; }

        public IMilitaryRegistrationDao MilitaryRegistrationDao { private get; set; }

        public IStazhDao StazhDao { private get; set; }

        public IIntegrationDao IntegrationDao { private get; set; }

        public IStudentInClassDao StudentInClassDao { private get; set; }

        public IStudentMarkDao StudentMarkDao { private get; set; }

        public IMarkTypeDao MarkTypeDao { private get; set; }

        public ILessonDao LessonDao { private get; set; }


        public IContextService ContextService { private get; set; }

        public IDictionaryService DictionaryService { private get; set; }

        public IStudentService StudentService { private get; set; }

        public IWorkerService WorkerService { private get; set; }

        public IAuditService AuditService { private get; set; }

        [Transaction(ReadOnly = true)]
        [RequireAnyPrivilege("", Privilege.ImportMarks)]
        public byte[] ExportForProverim(DateTime date)
        {
            // Each row is an object array whose columns and order are decided by OuDao for the
            // current unit and the given date.
            var data = OuDao.GetDataForProverimExport(ContextService.OuId, date);
            using (MemoryStream outStream = new MemoryStream())
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    foreach (object[] row in data)
                    {
                        // Values are joined with semicolons and null becomes an empty field, so a
                        // row {5, null, "A"} becomes "5;;A" followed by the platform newline, all
                        // encoded as UTF-8.
                        var str = string.Join(";", row.Select(o => o == null ? string.Empty : o.ToString()).ToArray()) + Environment.NewLine;
                        var bytes = Encoding.UTF8.GetBytes(str);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                    stream.Flush();
                    // The rewind is needed because the encoder reads from the current position;
                    // after the loop the stream sits at its end and nothing would be compressed.
                    stream.Position = 0;
                    var encoder = new SevenZip.Compression.LZMA.Encoder();
                    encoder.SetCoderProperties(propIDs, properties);
                    // The output starts with the standard .lzma header: first the encoded coder
                    // properties, then the uncompressed length.
                    encoder.WriteCoderProperties(outStream);
                    for (int i = 0; i < 8; i++)
                    {
                        // Writes the uncompressed length as 8 bytes, least significant first; for
                        // a 300-byte text (0x12C) the bytes are 0x2C, 0x01 and six zeros.
                        outStream.WriteByte((Byte)(stream.Length >> (8 * i)));
                    }
                    // Sizes of -1 let the encoder read the input to its end, and no progress
                    // callback is given.
                    encoder.Code(stream, outStream, -1, -1, null);
                    outStream.Flush();
                    return outStream.ToArray();
                }
            }
        }

        /// <summary>
        /// Поиск возможного варианта обучающегося для загрузки
        /// </summary>
        /// <param name="student">Данные обучающегося, возможно - с Id</param>
        /// <param name="excludeStudents">Idшники обучающихся, уже использованных при разрешении конфликтов</param>
        [RequireAnyPrivilege("", Privilege.ImportMarks)]
        [Transaction(ReadOnly = true)]
        public ConflictingStudent CheckImportProverimComStudent(ConflictingStudent student, IList<long> excludeStudents)
        {
            // An Id of -1 means the incoming student has no database id and must be matched by its
            // data instead.
            if (student.Student.Id != -1) // заданы данные обучающегося с Id
            {
                Student s = StudentDao.Get(student.Student.Id);
                if (s != null) // если обучающийся с таким Id есть в базе
                {
                    // текущее обучение обучающегося
                    var sic = StudentInClassDao.GetForStudent(student.Student.Id, ContextService.Now);
                    // The id is accepted only when the student currently studies in a group of the
                    // same type and the class letter matches, ignoring case and surrounding spaces
                    // (the letter check is skipped when the current study has no SchoolClass), and
                    // CompareFio accepts the names.
                    if (sic != null // есть текущее обучение
                        && sic.ClassType == student.Student.ClassType // тип учебной группы совпадает
                        && (sic.SchoolClass == null || sic.SchoolClass.Letter.Trim().ToUpper() == student.Student.SchoolClassLetter.Trim().ToUpper()) // буква класса совпадает - но для вида учебной группы, которая класс не является, не сравниваем
                        && CompareFio(student.Student.Fio, s.Person.Fio)) // фио совпадает
                    {
                        // An exact match makes the incoming data itself the solution, so its Id is
                        // kept as given.
                        student.Solution = student.Student;
                    }
                    else
                    {
                        student.Conflict = "Нет точных совпадений";
                    }
                }
                else
                {
                    student.Conflict = "Ученик с заданным Id не найден";
                }
                if (student.Solution == null)
                {
                    // Without a solution, candidates of the same class type are offered, leaving
                    // out students already used to resolve other conflicts.
                    student.Variants = IntegrationDao.FindStudent(student.Student.ClassType, ContextService.Now, excludeStudents);
                }
                else
                {
                    student.Variants = new List<StudentVariant>();
                }
            }
            else // ищем по данным
            {
                // In this branch excluded ids are filtered after the search, and a null exclusion
                // list keeps every candidate; Solution is not set, so the caller must choose among
                // Variants.
                student.Variants = IntegrationDao.FindStudent(student, ContextService.Now)
                    .Where(v => excludeStudents == null || !excludeStudents.Contains(v.Id)).ToList();
            }
            return student;
        }

        /// <summary>
        /// Family name and name are compared trimmed and case-insensitively, and both must be
        /// non-null. Patronymics match when both are null or empty, or when they are equal after
        /// the same normalisation with null read as empty, so null and "  " also match.
        /// </summary>
        private static bool CompareFio(Fio first, Fio second)
        {
            return first.Family.Trim().ToUpper() == second.Family.Trim().ToUpper()
                   && first.Name.Trim().ToUpper() == second.Name.Trim().ToUpper()
                   && (String.IsNullOrEmpty(first.Surname) && String.IsNullOrEmpty(second.Surname)
                       || (first.Surname ?? String.Empty).Trim().ToUpper() == (second.Surname ?? String.Empty).Trim().ToUpper());
        }

        /// <summary>
        /// Поиск возможного варианта занятия для загрузки
        /// </summary>
        [RequireAnyPrivilege("", Privilege.ImportMarks)]
        [Transaction(ReadOnly = true)]
        public IList<ConflictingStudent> CheckImportProverimComLesson(IList<ConflictingStudent> students)
        {
            // Every student must already have a Solution, because its Id is read here and below;
            // the result maps a student id to that student's candidate lessons.
            var possibleLessons = IntegrationDao.FindLessons(students.Select(t => t.Solution.Id).ToList(), ContextService.Now);
            foreach (var student in students)
            {
                foreach (var lesson in student.Lessons)
                {
                    if (possibleLessons.ContainsKey(student.Solution.Id))
                    {
                        var studentLessons = possibleLessons[student.Solution.Id];

                        // A candidate must agree with the incoming lesson on subject and group,
                        // both compared trimmed and lower-cased.
                        var lessonsToCheck = studentLessons.Where(t => t.Subject.Trim().ToLower() == 
                            lesson.Lesson.Subject.Trim().ToLower() && t.Group.Trim().ToLower() == lesson.Lesson.Group.Trim().ToLower()).ToList();
                        if (lessonsToCheck.Count > 0)
                        {
                            // With an incoming Id, only the candidate with that Id is accepted.
                            // Without one, a match is taken only if it is unique, so two lessons
                            // with the same subject and group leave the lesson unresolved.
                            if (lesson.Lesson.Id != -1)
                            {
                                lesson.Solution = lessonsToCheck.Where(t => t.Id == lesson.Lesson.Id).FirstOrDefault();
                            }
                            else if (lessonsToCheck.Count == 1)
                            {
                                lesson.Solution = lessonsToCheck.First();
                            }
                        }

                        if (lesson.Solution == null)
                        {
                            lesson.Conflict = "Нет точных совпадений";
                            // Variants list all of the student's candidate lessons, not only those
                            // that matched subject and group.
                            lesson.Variants = possibleLessons[student.Solution.Id].ToList();
                        }
                        else
                        {
                            lesson.Variants = new List<LessonVariant>();
                        }
                    }
                    else
                    {
                        // When there are no candidate lessons for the student, the lesson gets an
                        // empty variant list and no conflict text.
                        lesson.Variants = new List<LessonVariant>();
                    }
                }
            }
            return students;

        }

        [RequireAnyPrivilege("", Privilege.ImportMarks)]
        [Transaction(ReadOnly = true)]
        public string[] ExportStudents()
        {
            var studentList = StudentDao.GetAllForDate(ContextService.Now);
            // Each current student becomes one text line built by ChronoStudent, and the audit
            // entry is saved only after all lines are built.
            string[] result = studentList.Select(t => new ChronoStudent(t, DictionaryService, StudentService).ToString()).ToArray();
            AuditService.Save(AuditEventType.ExportStudents, Server.Services.StudentService.GetStudentAuditMessage(studentList));
            return result;
        }

        [RequireAnyPrivilege("", Privilege.ExportStaff)]
        [Transaction(ReadOnly = true)]
        public string[] ExportWorkers()
        {
            IList<Worker> workerList = WorkerDao.GetCurrentWorkers(ContextService.OuId, ContextService.Now);
            // One formatter instance serves every worker and is given the DAOs and services it
            // uses while formatting.
            ChronoWorker exporter = new ChronoWorker {MilitaryRegistrationDao = MilitaryRegistrationDao, DictionaryService = DictionaryService, WorkerService = WorkerService, StazhDao = StazhDao};
            string[] result = workerList.Select(t => exporter.ToString(t)).ToArray();
            // The audit entry lists the same workers that were exported.
            AuditService.Save(AuditEventType.ExportWorkers, Server.Services.WorkerService.GetWorkerAuditMessage(workerList));
            return result;
        }

        [RequireAnyPrivilege("", Privilege.ImportMarks)]
        [Transaction]
        public IList<ConflictingStudentMark> ImportMarksFromProverimCom(ConflictingStudent student)
        {
            // Conflicts returned to the caller; an existing mark with a different value is never
            // overwritten here.
            List<ConflictingStudentMark> marks = new List<ConflictingStudentMark>();
            // Mark types created during this call. They are searched before another is created, so
            // a lesson and standard mark type get at most one new type even when several incoming
            // marks need it.
            List<MarkType> newMarkTypes = new List<MarkType>();
            foreach (var ls in student.Lessons.Where(t => !t.Ignore))
            {
                var lesson = LessonDao.Get(ls.Solution.Id);
                // Existing marks of the resolved student for this lesson, keyed by standard mark
                // type, so each standard type holds at most one mark.
                IDictionary<StandardMarkType, StudentMark> studentMarks = StudentMarkDao.GetStandartMarks(student.Solution.Id, ls.Solution.Id);
                List<StudentMark> newStudentMarks = new List<StudentMark>();
                foreach (var mark in ls.Marks.Where(t => t.Mark != 0)) // проверяем только те оценки, которые выставлены - с оценкой 0 вообще не работаем - оценки 0 из проверима не грузим
                {
                    if (studentMarks.ContainsKey(mark.MarkType.Key))
                    {
                        var studentMark = studentMarks[mark.MarkType.Key];
                        // An equal value needs no action. A different value becomes a pre-checked
                        // conflict holding both values, for the user to confirm through the other
                        // overload.
                        if (studentMark.Mark != mark.Mark)
                        {
                            ConflictingStudentMark studentConflictingStudentMark = new ConflictingStudentMark()
                            {
                                Id = studentMark.Id,
                                Student = student,
                                MarkValue = mark,
                                Subject = ls.Lesson.Subject,
                                OldMarkValue = studentMarks[mark.MarkType.Key].Mark,
                                Teacher = lesson.Teacher != null ? lesson.Teacher.ShortFio : "не задан",
                                Checked = true
                            };
                            marks.Add(studentConflictingStudentMark);
                        }
                    }
                    else
                    {
                        // Reuses a mark type already stored for this lesson and standard type,
                        // otherwise one created earlier in this call.
                        var type = MarkTypeDao.Get(ls.Solution.Id, mark.MarkType.Key)
                            ?? newMarkTypes.FirstOrDefault(t => t.Lesson.Id == ls.Solution.Id && t.StandardMark == mark.MarkType.Key);
                        if (type == null)
                        {
                            type = new MarkType
                                       {
                                           Description = mark.MarkType.Text,
                                           Lesson = lesson,
                                           ShortText = mark.MarkType.ShortText,
                                           StandardMark = mark.MarkType.Key
                                       };
                            newMarkTypes.Add(type);
                        }
                        // The absence flags are copied together with the mark value.
                        var studentMark = new StudentMark {MarkType = type, Student = StudentDao.Get(student.Solution.Id)};
                        studentMark.Mark = mark.Mark;
                        studentMark.AbsenceSickness = mark.AbsenceSickness;
                        studentMark.AbsenceWithoutReason = mark.AbsenceWithoutReason;
                        studentMark.AbsenceWithReason = mark.AbsenceWithReason;
                        newStudentMarks.Add(studentMark);
                    }
                }
                // Saving happens once per lesson after all its marks are processed, and the types
                // are saved before the marks that refer to them.
                MarkTypeDao.SaveAll(newMarkTypes);
                StudentMarkDao.SaveAll(newStudentMarks);
            }
            return marks;
        }

        [RequireAnyPrivilege("", Privilege.ImportMarks)]
        public bool ImportMarksFromProverimCom(ConflictingStudentMark studentMark)
        {
            // Applies one confirmed conflict. The stored mark changes only if it still exists and
            // belongs to the student resolved for the conflict; otherwise false is returned and
            // nothing is saved. Only the value is replaced, and the stored absence flags stay as
            // they are.
            var mark = StudentMarkDao.Get(studentMark.Id);
            if (mark != null && mark.Student.Id == studentMark.Student.Solution.Id)
            {
                mark.Mark = studentMark.MarkValue.Mark;
                StudentMarkDao.Save(mark);
                return true;
            }
            return false;
        }
    }
}
