/*
 * Reads and saves one class's marks for one lesson. GetMarksForSchoolClass builds a grid for every
 * student: an entry for each mark type of the class's study period, plus absence counts for the
 * non-final standard kinds, sorted by full name. SaveMarksForSchoolClass takes the same shape back
 * and checks that each student and mark type belongs to the class and lesson. It then reuses or
 * creates StudentMark rows, creates each new mark type once per request, audits changed values,
 * deletes custom mark types that are no longer sent together with their marks, and saves. Both
 * methods look up existing marks through GetForStudentAndMarkType.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Contracts;
using Contracts.Attributes;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.ProverimCom;
using Contracts.Exceptions;
using Contracts.Services;
using DB.Dao.Interfaces;
using DB.Objects;
using MarkType = DB.Objects.MarkType;
using Student = DB.Objects.Student;

namespace Server.Services
{
    /// <summary>
    /// Сервис работы с успеваемостью
    /// </summary>
    public class MarkService : IMarkService
    {
        // For threadsafe accessing to synchronous methods
        private readonly object saveMarksLock = new object();
        /// <summary>
        /// These collaborators are assigned from outside through the setters and used without null
        /// checks, so each must be set before any method runs.
        /// </summary>
        public IContextService ContextService { private get; set; }
        public IStudentMarkDao StudentMarkDao { private get; set; }
        public IStudentDao StudentDao { private get; set; }
        public IMarkTypeDao MarkTypeDao { private get; set; }
        public ILessonDao LessonDao { private get; set; }
        public ISchoolClassDao SchoolClassDao { private get; set; }
        public IAuditService AuditService { private get; set; }
        public IDictionaryService DictionaryService { private get; set; }

        /// <summary>
        /// Получить оценки для прочтения
        /// </summary>
        /// <param name="schoolClassId">Id класса</param>
        /// <param name="lessonId">Id урока</param>
        /// <returns></returns>
        [Spring.Transaction.Interceptor.Transaction(ReadOnly = true)]
        [RequireAnyPrivilege("", Privilege.ReadMarks, Privilege.ReadMarksForTeachers)]
        public DtoSchoolClassMarks GetMarksForSchoolClass(long schoolClassId, long lessonId)
        {
            // The attribute also admits ReadMarksForTeachers; without ReadMarks itself, the user
            // may only read a class whose class master is the current worker.
            if (!ContextService.CurrentUser.HasAnyPrivilege(Privilege.ReadMarks) && !SchoolClassDao.IsWorkerClassMaster(schoolClassId, ContextService.CurrentUser.Worker.Id))
                throw new InsufficientPrivilegeException();

            SchoolClass schoolClass = SchoolClassDao.Get(schoolClassId);
            Lesson lesson = LessonDao.Get(lessonId);

            // These mark types are the grid's columns; every student gets exactly one entry per
            // type.
            IList<MarkType> markTypesForStudyPeriod = MarkTypeDao.GetForStudyPeriod(schoolClass.StudyPeriodType, lesson);
            //по всему классу, т.к. если у ученика не окончен учебный год, то нужно отобразить причину прибытия/выбытия.
            IList<Student> students = StudentDao.GetByClassAndLesson(schoolClassId, lessonId, ContextService.Now);

            List<DtoStudentWithMarks> resultMarks = new List<DtoStudentWithMarks>();
            foreach (Student student in students)
            {
                DtoStudentWithMarks dtoStudentWithMark = new DtoStudentWithMarks
                {
                    StudentId = student.Id,
                    StudentFio = student.Person.LongFio,
                    StudyPeriodType = schoolClass.StudyPeriodType,
                    Marks = new Dictionary<long, DtoStudentMark>(),
                    Absences = new Dictionary<StandardMarkType, Dictionary<AbsenceType, int>>()
                };

                foreach (MarkType markType in markTypesForStudyPeriod)
                {
                    // A missing mark becomes an unsaved placeholder with Id -1, so the grid has no
                    // holes. canDel is false so that this read-only path never deletes duplicate
                    // rows.
                    StudentMark m = GetForStudentAndMarkType(student.Id, markType.Id, false) ?? new StudentMark { Id = -1, MarkType = markType, Student = student };
                    long key;

                    // Standard kinds are keyed by their StandardMarkType value cast to uint;
                    // custom types are keyed by their mark type id.
                    if (markType.StandardMark.IsStandard())
                    {
                        key = (uint)markType.StandardMark;

                        // Each non-final standard kind gets all three absence counters, copied
                        // from the stored mark or zero for a placeholder.
                        if (!markType.StandardMark.IsItog()) // отсутствия в итоговых оценках не должно быть вообще
                        {
                            dtoStudentWithMark.Absences[markType.StandardMark] = new Dictionary<AbsenceType, int>()
                            {
                                {AbsenceType.AbsenceSickness, m.AbsenceSickness},
                                {AbsenceType.AbsenceWithoutReason, m.AbsenceWithoutReason},
                                {AbsenceType.AbsenceWithReason, m.AbsenceWithReason}
                            };
                        }
                    }
                    else key = markType.Id;

                    // Dictionary.Add throws if two mark types produce the same key, for instance
                    // two types sharing one standard kind.
                    dtoStudentWithMark.Marks.Add(key, m.ToDtoStudentMark());
                }

                resultMarks.Add(dtoStudentWithMark);
            }

            // Sorts by the full name string with string.CompareTo, which compares according to the
            // current culture.
            resultMarks.Sort(delegate(DtoStudentWithMarks a, DtoStudentWithMarks b) { return a.StudentFio.CompareTo(b.StudentFio); });

            return new DtoSchoolClassMarks
            {
                Marks = resultMarks,
                StudyPeriodType = schoolClass.StudyPeriodType,
                LessonId = lesson.Id,
                SchoolClassId = schoolClass.Id
            };
        }

        /// <summary>
        /// Сохранить оценки класса
        /// </summary>
        /// <param name="dto">Класс для сохранения</param>
        [RequireAnyPrivilege("", Privilege.SaveMarks, Privilege.SaveOwnMarksAlways, Privilege.SaveOwnMarksOnlyDuringSession)]
        [Audit("Сохранить оценки ", "'LessonId = '+[0].LessonId")]
        [Spring.Transaction.Interceptor.Transaction]
        public void SaveMarksForSchoolClass(DtoSchoolClassMarks dto)
        {
            // The same narrowing as on reading: without SaveMarks, the user may only save for a
            // class they are class master of.
            if (!ContextService.CurrentUser.HasAnyPrivilege(Privilege.SaveMarks)
                && !SchoolClassDao.IsWorkerClassMaster(dto.SchoolClassId, ContextService.CurrentUser.Worker.Id))
                throw new InsufficientPrivilegeException();

            // Serialises saves that go through this service instance within one process, so
            // concurrent requests cannot both create the same mark type or mark.
            lock (saveMarksLock)
            {
                List<StudentMark> result = new List<StudentMark>();

                Lesson lesson = LessonDao.Get(dto.LessonId);

                SchoolClass schoolClass = SchoolClassDao.Get(dto.SchoolClassId);
                // The whole save is rejected if the class's study period type changed after the
                // grid was read, because the set of mark types and the absence keys depend on it.
                if (schoolClass.StudyPeriodType != dto.StudyPeriodType)
                    throw new ObjectVersionException("Свойства класса были изменены");

                IList<MarkType> markTypesForStudyPeriod = MarkTypeDao.GetForStudyPeriod(dto.StudyPeriodType, lesson);
                // Only students returned here may receive marks; any other student id in the
                // request aborts the save.
                IList<Student> classStudents = StudentDao.GetByClassAndLesson(dto.SchoolClassId, dto.LessonId, ContextService.Now);

                // для создаваемых типов оценок ключом является DtoMarkType
                var newMarkTypeCache = new Dictionary<DtoMarkType, MarkType>();

                // проверить неиспользованные типы оценок и удалить с оценками
                var usedMarkTypes = new List<MarkType>();

                foreach (var dtoStudMarks in dto.Marks)
                {
                    long studentId = dtoStudMarks.StudentId;
                    if (!classStudents.Any(s => s.Id == studentId))
                        throw new InsufficientPrivilegeException();
                    Student student = StudentDao.Get(studentId);
                    foreach (var mark in dtoStudMarks.Marks)
                    {
                        StudentMark m = null;
                        // A mark type id of -1 means the column is not stored yet, so no existing
                        // mark is looked up. A mark id of -1 is a placeholder, so the mark is
                        // found by student and type, with duplicates deleted; otherwise it is
                        // loaded by its id.
                        if (mark.Value.DtoMarkType.Id != -1)
                        {
                            if (mark.Value.Id == -1)
                                m = GetForStudentAndMarkType(studentId, mark.Value.DtoMarkType.Id, true);
                            else m = StudentMarkDao.Get(mark.Value.Id);
                        }

                        if (m != null)
                        {
                            // A loaded mark must belong to this student and to one of the allowed
                            // mark types, so an id taken from another student or lesson aborts the
                            // save.
                            if (m.Student.Id != studentId || !markTypesForStudyPeriod.Contains(m.MarkType))
                                throw new InsufficientPrivilegeException();

                            // An audit entry is written only when a real value is sent and it
                            // differs from the stored one.
                            if (mark.Value.Value != MarkValue.Unset && m.Mark != mark.Value.Value)
                            {
                                AuditService.Save(AuditEventType.ModifyLessonMarks, string.Format("{0} {1} {2} {3}", lesson.Subject.Text, student.Person.ShortFio, m.MarkType.ShortText, lesson.SubjectHours.StudyPlan.StudyPlan.StudyYear));
                            }
                        }

                        // From here on no stored mark was found, so the mark type is resolved
                        // first.
                        if (m == null)
                        {
                            MarkType markType;
                            // A negative type id marks a column created on the client. The cache
                            // is keyed by the DtoMarkType, so all students' marks for the same new
                            // column share one MarkType instance.
                            if (mark.Value.DtoMarkType.Id < 0)
                            {
                                // проверяем, может, такой тип уже был создан
                                if (newMarkTypeCache.ContainsKey(mark.Value.DtoMarkType))
                                {
                                    markType = newMarkTypeCache[mark.Value.DtoMarkType];
                                }
                                else
                                {
                                    // проверить, может, такой тип уже есть
                                    MarkType markTypeStandard = markTypesForStudyPeriod.FirstOrDefault(m2 => m2.StandardMark == mark.Value.DtoMarkType.StandardMarkType && m2.StandardMark != StandardMarkType.None);

                                    if (markTypeStandard == null)
                                    {
                                        // A new type is attached to this lesson and is only stored
                                        // by the SaveAll call after the loop.
                                        markTypeStandard = new MarkType
                                                               {
                                                                   Description = mark.Value.DtoMarkType.Description,
                                                                   Lesson = lesson,
                                                                   ShortText = mark.Value.DtoMarkType.ShortText,
                                                                   StandardMark = mark.Value.DtoMarkType.StandardMarkType
                                                               };
                                    }
                                    markType = markTypeStandard;
                                    // Reused existing types also go into the cache, so they are
                                    // passed to SaveAll together with the new ones.
                                    newMarkTypeCache.Add(mark.Value.DtoMarkType, markType);
                                }
                            }
                            else
                            {
                                // An existing type id sent by the client must be one of this
                                // lesson's allowed types.
                                markType = MarkTypeDao.Get(mark.Value.DtoMarkType.Id);
                                if (!markTypesForStudyPeriod.Contains(markType))
                                    throw new InsufficientPrivilegeException();
                            }


                            // A type with a real id may already hold a mark for this student, for
                            // example when the client sent a placeholder, so that mark is reused
                            // and its duplicates are removed.
                            if (markType.Id != -1)
                            {
                                m = GetForStudentAndMarkType(studentId, markType.Id, true);
                            }
                            if (m == null)
                            {
                                // A new mark is audited as a creation only when a value is set, so
                                // empty placeholders leave no trace.
                                m = new StudentMark { MarkType = markType, Student = student };
                                if (mark.Value.Value != MarkValue.Unset)
                                {
                                    AuditService.Save(AuditEventType.CreateLessonMarks, string.Format("{0} {1} {2} {3}", lesson.Subject.Text, student.Person.ShortFio, m.MarkType.ShortText, lesson.SubjectHours.StudyPlan.StudyPlan.StudyYear));
                                }
                            }
                        }

                        // This records every type the request touched; custom types left out of
                        // this list are deleted below.
                        if (!usedMarkTypes.Contains(m.MarkType))
                            usedMarkTypes.Add(m.MarkType);

                        // Unset is copied as well, so sending Unset clears a stored mark value.
                        m.Mark = mark.Value.Value;

                        // Сохраняем информацию об отсутствии только если переданный тип оценки
                        // является стандартным. При этом сохраняем только это конкретное отсутствие
                        // У оценок с типами, отличными от текущего стандартного типа и у оценок с
                        // произвольным типом информацию об отсутствии не трогаем (возможно, она была
                        // установлена в C3 административной системой, и не должна затираться)
                        if (m.MarkType.StandardMark.IsStandard() && !m.MarkType.StandardMark.IsItog())
                        {
                            // The indexer throws KeyNotFoundException if the request has no
                            // absence entry for this standard kind, so the client must send
                            // absences back in the shape they were read.
                            m.AbsenceSickness = dtoStudMarks.Absences[m.MarkType.StandardMark][AbsenceType.AbsenceSickness];
                            m.AbsenceWithoutReason = dtoStudMarks.Absences[m.MarkType.StandardMark][AbsenceType.AbsenceWithoutReason];
                            m.AbsenceWithReason = dtoStudMarks.Absences[m.MarkType.StandardMark][AbsenceType.AbsenceWithReason];
                        }

                        // Не сохраняем несохраненные (Id<0) нулевые оценки
                        if (m.Id != -1 || m.Mark != MarkValue.Unset
                            || m.AbsenceSickness != 0 || m.AbsenceWithoutReason != 0 || m.AbsenceWithReason != 0)
                            result.Add(m);
                    }
                }

                // проверяем типы оценок
                foreach (MarkType markType in markTypesForStudyPeriod)
                {
                    // A custom type that no mark in the request used is deleted together with
                    // every student's marks for it; standard types are never deleted here. A
                    // request with an empty Marks list therefore removes all of the lesson's
                    // custom types.
                    if (!usedMarkTypes.Contains(markType) && !markType.StandardMark.IsStandard())
                    {
                        IList<StudentMark> studentMarks = StudentMarkDao.GetForMarkType(markType);

                        foreach (StudentMark mark in studentMarks)
                            StudentMarkDao.Delete(mark);

                        MarkTypeDao.Delete(markType);
                    }
                }

                // Mark types are saved before student marks, so the marks refer to types that are
                // already stored.
                MarkTypeDao.SaveAll(newMarkTypeCache.Values);
                StudentMarkDao.SaveAll(result);
            }
        }

        /// <summary>
        /// Returns the mark with the highest Id for the student and type, or null if there is none.
        /// With canDel set, every older row is deleted; for example, rows with ids 5, 9 and 12
        /// return 12 and delete 9 and 5.
        /// </summary>
        private StudentMark GetForStudentAndMarkType(long studentId, long markTypeId, bool canDel)
        {
            var marks = StudentMarkDao.GetForStudentAndMarkType(studentId, markTypeId).OrderByDescending(t => t.Id);
            var first = marks.FirstOrDefault();
            if (canDel && marks.Count() > 1)
            {
                var marksToDel = marks.Skip(1);
                StudentMarkDao.DeleteAll(marksToDel);
            }
            return first;
        }

        /// <summary>
        /// Получить статистику по оценкам
        /// </summary>
        /// <param name="standardMarkType">Тип оценки</param>
        /// <returns></returns>
        [Spring.Transaction.Interceptor.Transaction(ReadOnly = true)]
        public IList<ProverimComStat> GetMarksStat(StandardMarkType standardMarkType)
        {
            // Statistics for the given standard kind are computed by LessonDao as of the context's
            // current date.
            return LessonDao.GetMarksStat(standardMarkType, ContextService.Now);
        }
    }
}
