/*
 * Looks up students and their lessons so that incoming student records can be matched against the
 * database, and reads the one length-of-service record and the one military-registration record of
 * a worker. Both FindStudent overloads start from the same list of candidate students, which
 * Variants builds for one class parallel on a date. One overload then drops excluded ids; the
 * other keeps only students whose family and given names match, ignoring case. FindLessons maps
 * each student id to the lessons reached through the groups of that student's class records on the
 * date. It gets those lessons from LessonsOf, which is internal and static and works inside any
 * session it is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.ProverimCom;
using DB.Dao.Interfaces;
using DB.Objects;
using NHibernate.Linq;
using Student = DB.Objects.Student;

namespace DB.Dao.Interfaces
{
    /// <summary>Поиск обучающихся и занятий базы для данных, загружаемых из Проверим.</summary>
    public interface IIntegrationDao
    {
        /// <summary>Обучающиеся параллели на дату, кроме уже выбранных.</summary>
        IList<StudentVariant> FindStudent(ClassType classType, DateTime date, IList<long> excludeStudents);
        /// <summary>Обучающиеся на дату той же параллели, с теми же фамилией и именем.</summary>
        IList<StudentVariant> FindStudent(ConflictingStudent student, DateTime date);
        /// <summary>Занятия обучающихся на дату (через их группы): Id обучающегося - занятия с группой.</summary>
        IDictionary<long, IList<LessonVariant>> FindLessons(IList<long> studentIds, DateTime date);
    }

    public interface IStazhDao : IBaseDao<Stazh>
    {
        Stazh GetForWorker(long workerId);
    }

    public interface IMilitaryRegistrationDao : IBaseDao<MilitaryRegistration>
    {
        MilitaryRegistration GetForWorker(long workerId);
    }
}

namespace DB.Dao
{
    public class IntegrationDao : BaseDao<StudentInClass>, IIntegrationDao
    {
        public IList<StudentVariant> FindStudent(ClassType classType, DateTime date, IList<long> excludeStudents)
        {
            // A null exclusion list excludes nothing. The filter runs in memory over the list
            // Variants has already sorted, so the order by class letter and then full name is
            // kept.
            var exclude = excludeStudents ?? new List<long>();
            return Variants(classType, date).Where(v => !exclude.Contains(v.Id)).ToList();
        }

        public IList<StudentVariant> FindStudent(ConflictingStudent student, DateTime date)
        {
            // Only family and given name are compared and the patronymic is ignored, so namesakes
            // in different classes of the parallel are all returned.
            Fio fio = student.Student.Fio;
            return Variants(student.Student.ClassType, date)
                .Where(v => Same(v.Fio.Family, fio.Family) && Same(v.Fio.Name, fio.Name)).ToList();
        }

        private static bool Same(string first, string second)
        {
            // Null is treated as an empty string, and both sides are trimmed and upper-cased, so
            // "a " equals "A" and null equals a name made only of spaces.
            return (first ?? "").Trim().ToUpper() == (second ?? "").Trim().ToUpper();
        }

        private IList<StudentVariant> Variants(ClassType classType, DateTime date)
        {
            // Loads, in one session, the class records of the parallel that
            // StudentInClassDao.OnDate keeps for the date, with student and school class fetched
            // alongside. A record without a school class gets an empty letter, so it sorts first.
            // The variant Id is the student's Id, not the class record's Id.
            return Do(s => StudentInClassDao.OnDate(s.Query<StudentInClass>().Where(sic => sic.ClassType == classType), date)
                               .Fetch(sic => sic.Student).Fetch(sic => sic.SchoolClass).ToList())
                .Select(sic => new StudentVariant
                                   {
                                       Id = sic.Student.Id, ClassType = sic.ClassType, Fio = sic.Student.Person.Fio,
                                       SchoolClassLetter = sic.SchoolClass != null ? sic.SchoolClass.Letter : ""
                                   })
                .OrderBy(v => v.SchoolClassLetter).ThenBy(v => v.Fio.LongFio).ToList();
        }

        public IDictionary<long, IList<LessonVariant>> FindLessons(IList<long> studentIds, DateTime date)
        {
            // Students with no class record on the date get no key at all. A student with several
            // records gets one list that joins the lessons of all of them.
            return Do(s =>
                          {
                              var result = new Dictionary<long, IList<LessonVariant>>();
                              // studentIds.Contains in the query becomes a condition on the list
                              // of ids.
                              var sics = StudentInClassDao.OnDate(s.Query<StudentInClass>().Where(sic => studentIds.Contains(sic.Student.Id)), date).ToList();
                              foreach (StudentInClass sic in sics)
                              {
                                  if (!result.ContainsKey(sic.Student.Id))
                                      result[sic.Student.Id] = new List<LessonVariant>();
                                  // Each lesson is paired with the group through which the student
                                  // reaches it, so a lesson shared by two of the student's groups
                                  // is listed twice.
                                  foreach (var lg in LessonsOf(s, sic))
                                      result[sic.Student.Id].Add(new LessonVariant { Id = lg.Key.Id, Subject = lg.Key.Subject.Text, Group = lg.Value.Text });
                              }
                              return result;
                          });
        }

        /// <summary>Занятия групп, в которые входит запись о пребывании в классе, с этой группой.</summary>
        internal static IList<KeyValuePair<Lesson, StudentGroup>> LessonsOf(NHibernate.ISession s, StudentInClass sic)
        {
            // Copying the Id into a local keeps the query condition a plain value rather than a
            // reference to the entity.
            long sicId = sic.Id;
            var result = new List<KeyValuePair<Lesson, StudentGroup>>();
            // Groups are loaded first and then one lesson query runs per group, so the number of
            // queries grows with the number of groups.
            foreach (StudentGroup group in s.Query<StudentGroup>().Where(g => g.StudentInClasses.Any(x => x.Id == sicId)).ToList())
            {
                long groupId = group.Id;
                // Subject and teacher are fetched with each lesson; FindLessons reads the subject
                // text from these lessons.
                foreach (Lesson lesson in s.Query<Lesson>().Where(l => l.Groups.Any(g => g.Id == groupId)).Fetch(l => l.Subject).Fetch(l => l.Teacher).ToList())
                    result.Add(new KeyValuePair<Lesson, StudentGroup>(lesson, group));
            }
            return result;
        }
    }

    public class StazhDao : BaseDao<Stazh>, IStazhDao
    {
        public Stazh GetForWorker(long workerId)
        {
            // Returns null when the worker has no record. With several records, no ordering
            // decides which one comes back.
            return Do(s => s.Query<Stazh>().FirstOrDefault(x => x.Worker.Id == workerId));
        }
    }

    public class MilitaryRegistrationDao : BaseDao<MilitaryRegistration>, IMilitaryRegistrationDao
    {
        public MilitaryRegistration GetForWorker(long workerId)
        {
            return Do(s => s.Query<MilitaryRegistration>().FirstOrDefault(x => x.Worker.Id == workerId));
        }
    }
}
