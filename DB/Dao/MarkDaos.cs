/*
 * Gives data access for marks: the kinds of marks of a lesson, students' marks of those kinds,
 * test participants with their Mark5 and Mark100 values, a student's stays in an institution found
 * by document, and migration messages. MarkTypeDao picks the standard kinds that belong to a way
 * of dividing the year, adds the year, exam and final kinds, and always keeps kinds a teacher
 * defined. StudentMarkDao reads StudentMark rows by student, kind or lesson. TestParticipantDao
 * keeps participation keyed by test, subject and class record. Its SaveAll and DeleteAll helpers
 * call Save or Delete once per item, in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Test;
using DB.Dao.Interfaces;
using DB.Objects;
using NHibernate.Linq;

namespace DB.Dao.Interfaces
{
    public interface IMarkTypeDao : IBaseDao<MarkType>
    {
        /// <summary>Виды оценок урока для деления года на эти учебные периоды: заведённые учителем и стандартные этого деления.</summary>
        IList<MarkType> GetForStudyPeriod(StudyPeriodType studyPeriodType, Lesson lesson);
        /// <summary>Стандартный вид оценки урока; null, если его ещё нет.</summary>
        MarkType Get(long lessonId, StandardMarkType standardMarkType);
        void SaveAll(IEnumerable<MarkType> markTypes);
    }

    public interface IStudentMarkDao : IBaseDao<StudentMark>
    {
        IList<StudentMark> GetForStudentAndMarkType(long studentId, long markTypeId);
        IList<StudentMark> GetForMarkType(MarkType markType);
        /// <summary>Оценки ученика по стандартным видам оценок урока.</summary>
        IDictionary<StandardMarkType, StudentMark> GetStandartMarks(long studentId, long lessonId);
        void SaveAll(IEnumerable<StudentMark> marks);
        void DeleteAll(IEnumerable<StudentMark> marks);
    }

    public interface ITestParticipantDao : IBaseDao<TestParticipant>
    {
        void RemoveFromTest(long testId);
        IList<DtoTestParticipant> GetTestParticipants(long testId, long subjectId);
        void RemoveFromTestSubject(long testId, long subjectId, long studentInClassId);
        void AddToTestSubject(long testId, long subjectId, long studentInClassId);
        IList<DtoTestParticipantMark> GetTestMarks(long testId, long subjectId);
        /// <summary>Участник испытания по дисциплине, чей ученик имеет документ с этими серией и номером.</summary>
        TestParticipant GetTestParticipant(long testId, long subjectId, string seria, string number);
        void SaveAll(IEnumerable<TestParticipant> participants);
        /// <summary>Ученики параллели испытания (IX или XI), числящиеся в классе на дату.</summary>
        IList<DtoTestParticipant> GetParticipants(TestParticipantsType type, DateTime date);
    }
}

namespace DB.Dao
{
    public class MarkTypeDao : BaseDao<MarkType>, IMarkTypeDao
    {
        /// <summary>
        /// A period type not listed in the switch adds no period kinds, so only YearMark, Exam and
        /// Itog are returned. For example, Полугодие gives Half1, Half2, YearMark, Exam, Itog.
        /// </summary>
        private static IList<StandardMarkType> StandardMarkTypes(StudyPeriodType periodType)
        {
            var result = new List<StandardMarkType>();
            switch (periodType)
            {
                case StudyPeriodType.Четверть:
                    result.AddRange(new[] { StandardMarkType.Quarter1, StandardMarkType.Quarter2, StandardMarkType.Quarter3, StandardMarkType.Quarter4 });
                    break;
                case StudyPeriodType.Полугодие:
                    result.AddRange(new[] { StandardMarkType.Half1, StandardMarkType.Half2 });
                    break;
                case StudyPeriodType.Триместр:
                    result.AddRange(new[] { StandardMarkType.Trimester1, StandardMarkType.Trimester2, StandardMarkType.Trimester3 });
                    break;
            }
            result.AddRange(new[] { StandardMarkType.YearMark, StandardMarkType.Exam, StandardMarkType.Itog });
            return result;
        }

        public IList<MarkType> GetForStudyPeriod(StudyPeriodType studyPeriodType, Lesson lesson)
        {
            IList<StandardMarkType> standard = StandardMarkTypes(studyPeriodType);
            // Loads every kind of the lesson, ordered by Id in the database, then filters in
            // memory. StandardMarkType.None marks a teacher's own kind and is always kept; a
            // standard kind is kept only if it belongs to the period type. So with quarters, a
            // Half1 kind of the same lesson is dropped.
            return Do(s => s.Query<MarkType>().Where(t => t.Lesson.Id == lesson.Id).OrderBy(t => t.Id).ToList())
                .Where(t => t.StandardMark == StandardMarkType.None || standard.Contains(t.StandardMark)).ToList();
        }

        public MarkType Get(long lessonId, StandardMarkType standardMarkType)
        {
            // When several kinds share the lesson and the standard type, the one with the lowest
            // Id is returned; null when there is none.
            return Do(s => s.Query<MarkType>().Where(t => t.Lesson.Id == lessonId && t.StandardMark == standardMarkType).OrderBy(t => t.Id).FirstOrDefault());
        }

        public void SaveAll(IEnumerable<MarkType> markTypes)
        {
            // Items are saved one by one, in the order given.
            foreach (MarkType markType in markTypes)
                Save(markType);
        }
    }

    public class StudentMarkDao : BaseDao<StudentMark>, IStudentMarkDao
    {
        public IList<StudentMark> GetForStudentAndMarkType(long studentId, long markTypeId)
        {
            return Do(s => s.Query<StudentMark>().Where(m => m.Student.Id == studentId && m.MarkType.Id == markTypeId).ToList());
        }

        public IList<StudentMark> GetForMarkType(MarkType markType)
        {
            return Do(s => s.Query<StudentMark>().Where(m => m.MarkType.Id == markType.Id).ToList());
        }

        public IDictionary<StandardMarkType, StudentMark> GetStandartMarks(long studentId, long lessonId)
        {
            var result = new Dictionary<StandardMarkType, StudentMark>();
            // Fetching MarkType lets the loop read StandardMark without another query. Rows whose
            // kind is None are excluded in the query, so teacher-defined kinds never reach the
            // dictionary. Ordering by Id means that, among repeats, the one with the highest Id
            // stays.
            IList<StudentMark> marks = Do(s => s.Query<StudentMark>().Fetch(m => m.MarkType)
                                                   .Where(m => m.Student.Id == studentId && m.MarkType.Lesson.Id == lessonId && m.MarkType.StandardMark != StandardMarkType.None)
                                                   .OrderBy(m => m.Id).ToList());
            // при повторах берётся последняя оценка, как в MarkService
            foreach (StudentMark mark in marks)
                result[mark.MarkType.StandardMark] = mark;
            return result;
        }

        public void SaveAll(IEnumerable<StudentMark> marks)
        {
            foreach (StudentMark mark in marks)
                Save(mark);
        }

        public void DeleteAll(IEnumerable<StudentMark> marks)
        {
            // The sequence is copied first, so a lazy sequence is evaluated only once and deleting
            // items cannot change an enumeration that is still running.
            foreach (StudentMark mark in marks.ToList())
                Delete(mark);
        }
    }

    public class TestParticipantDao : BaseDao<TestParticipant>, ITestParticipantDao
    {
        /// <summary>
        /// This is the base query shared by the subject-level methods: participants of one test in
        /// one subject. Callers add their own conditions and run it in the same session.
        /// </summary>
        private IQueryable<TestParticipant> InTestSubject(NHibernate.ISession s, long testId, long subjectId)
        {
            return s.Query<TestParticipant>().Where(p => p.Test.Id == testId && p.Subject.Id == subjectId);
        }

        private static DtoTestParticipant ToDto(StudentInClass sic)
        {
            // Class text comes from GetClassText. GetTestParticipants sorts these DTOs by Fio, and
            // GetParticipants sorts by this text and then by Fio.
            return new DtoTestParticipant { StudentInClassId = sic.Id, Fio = sic.Student.Person.LongFio, SchoolClass = sic.GetClassText() };
        }

        public void RemoveFromTest(long testId)
        {
            // Deletes the participants of the test across all subjects, loading each row and
            // deleting it in the session. The returned test id only gives the Do lambda a value.
            Do(s =>
                   {
                       foreach (TestParticipant p in s.Query<TestParticipant>().Where(p => p.Test.Id == testId).ToList())
                           s.Delete(p);
                       return testId;
                   });
        }

        public IList<DtoTestParticipant> GetTestParticipants(long testId, long subjectId)
        {
            // Selects the class records in the query, then builds the DTOs and sorts them by full
            // name in memory.
            return Do(s => InTestSubject(s, testId, subjectId).Select(p => p.StudentInClass).ToList().Select(ToDto).OrderBy(p => p.Fio).ToList());
        }

        public void RemoveFromTestSubject(long testId, long subjectId, long studentInClassId)
        {
            Do(s =>
                   {
                       // Every row for that class record in the test and subject is removed; if
                       // there is none, nothing happens.
                       foreach (TestParticipant p in InTestSubject(s, testId, subjectId).Where(p => p.StudentInClass.Id == studentInClassId).ToList())
                           s.Delete(p);
                       return testId;
                   });
        }

        public void AddToTestSubject(long testId, long subjectId, long studentInClassId)
        {
            // Load builds the three references from their ids, and the new participant is saved
            // with no marks set.
            Do(s => s.Save(new TestParticipant
                               {
                                   Test = s.Load<Test>(testId), Subject = s.Load<EgeSubject>(subjectId),
                                   StudentInClass = s.Load<StudentInClass>(studentInClassId)
                               }));
        }

        public IList<DtoTestParticipantMark> GetTestMarks(long testId, long subjectId)
        {
            // The student is fetched through the class record. Id and Version of each row are
            // passed on with the name and both marks, and the result is sorted by full name.
            return Do(s => InTestSubject(s, testId, subjectId).Fetch(p => p.StudentInClass).ThenFetch(sic => sic.Student).ToList())
                .Select(p => new DtoTestParticipantMark
                                 {
                                     Id = p.Id, Version = p.Version, Fio = p.StudentInClass.Student.Person.Fio,
                                     Mark5 = p.Mark5, Mark100 = p.Mark100
                                 })
                .OrderBy(m => m.Fio.LongFio).ToList();
        }

        public TestParticipant GetTestParticipant(long testId, long subjectId, string seria, string number)
        {
            return Do(s =>
                          {
                              // students stays a query rather than a list, so it is used as a
                              // subquery. If several participants match the document, the first
                              // returned is taken, with no ordering.
                              var students = s.Query<StudentDocument>().Where(d => d.Seria == seria && d.Number == number).Select(d => d.Student.Id);
                              return InTestSubject(s, testId, subjectId).FirstOrDefault(p => students.Contains(p.StudentInClass.Student.Id));
                          });
        }

        public void SaveAll(IEnumerable<TestParticipant> participants)
        {
            foreach (TestParticipant participant in participants)
                Save(participant);
        }

        public IList<DtoTestParticipant> GetParticipants(TestParticipantsType type, DateTime date)
        {
            // TestParticipantsType is converted through its number, so each of its values must
            // equal the number of the matching ClassType member.
            var classType = (ClassType)(int)type;
            // Uses the same date filter and fetches as IntegrationDao.Variants, but returns DTOs
            // sorted by class text and then by name.
            return Do(s => StudentInClassDao.OnDate(s.Query<StudentInClass>().Where(sic => sic.ClassType == classType), date)
                               .Fetch(sic => sic.Student).Fetch(sic => sic.SchoolClass).ToList())
                .Select(ToDto).OrderBy(p => p.SchoolClass).ThenBy(p => p.Fio).ToList();
        }
    }
}

namespace DB.Dao.Interfaces
{
    public interface IStudentInOuDao : IBaseDao<StudentInOu>
    {
        /// <summary>Пребывания в ОУ на дату учащихся с документом этих серии и номера.</summary>
        IList<StudentInOu> FindStudentInOu(string seria, string number, DateTime date);
    }

    public interface IMigrationMessageDao : IBaseDao<MigrationMessage> { }
}

namespace DB.Dao
{
    public class StudentInOuDao : BaseDao<StudentInOu>, IStudentInOuDao
    {
        public IList<StudentInOu> FindStudentInOu(string seria, string number, DateTime date)
        {
            return Do(s =>
                          {
                              // Seria and number must match exactly. A null BeginDate or EndDate
                              // leaves the stay open on that side, and both ends count as inside,
                              // so a stay ending on the date is still returned.
                              var students = s.Query<StudentDocument>().Where(d => d.Seria == seria && d.Number == number).Select(d => d.Student.Id);
                              // Each stay is loaded with its institution and that institution's
                              // ApplicationServer.
                              return s.Query<StudentInOu>()
                                  .Where(x => students.Contains(x.Student.Id)
                                              && (x.Period.BeginDate == null || x.Period.BeginDate <= date)
                                              && (x.Period.EndDate == null || x.Period.EndDate >= date))
                                  .Fetch(x => x.Ou).ThenFetch(o => o.ApplicationServer).ToList();
                          });
        }
    }

    /// <summary>
    /// Offers only the operations inherited from BaseDao.
    /// </summary>
    public class MigrationMessageDao : BaseDao<MigrationMessage>, IMigrationMessageDao { }
}
