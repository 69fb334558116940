/*
 * Provides data access for the school domain: study plans and their subject hours, federal plan
 * limits, workers, tests, classes, class complects, student groups, enrolments, students and
 * lessons. Every method passes a lambda to the inherited Do and queries through the session it
 * receives. Many methods materialize with ToList inside the lambda and then sort, deduplicate,
 * count or project in memory. Date checks on class memberships share StudentInClassDao.OnDate,
 * which treats a missing bound as open and both bounds as inclusive; SchoolClassDao keeps a
 * private counterpart for classes. TestDao decides which tests a server sees by walking the
 * ApplicationServer Parent and Children links in memory before it queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.SchoolClass;
using Contracts.DTO.StudyPlan;
using DB.Dao.Interfaces;
using DB.Dao.Objects;
using DB.Objects;
using NHibernate.Linq;

namespace DB.Dao
{
    public class StudyPlanDao : BaseDao<StudyPlan>, IStudyPlanDao
    {
        public StudyPlan Get(long ouId, long studyYearId)
        {
            // Null when the OU has no plan for that year; if several exist, which one comes back
            // is not fixed by any ordering.
            return Do(s => s.Query<StudyPlan>().FirstOrDefault(p => p.Ou.Id == ouId && p.StudyYear.Id == studyYearId));
        }

        public void CreateStudyPlan(StudyPlan studyPlan)
        {
            Save(studyPlan);
        }
    }

    public class StudyPlanForClassDao : BaseDao<StudyPlanForClass>, IStudyPlanForClassDao
    {
        public IList<StudyPlanForClass> GetStudyPlans(long studyPlanId)
        {
            // Sorted by class type, then by Text.
            return Do(s => s.Query<StudyPlanForClass>().Where(p => p.StudyPlan.Id == studyPlanId).OrderBy(p => p.ClassType).ThenBy(p => p.Text).ToList());
        }

        public IList<DtoSubjectHours> GetSubjHoursList(long studyPlanForClassId)
        {
            // Loads the SubjectHours rows of one class plan, then converts each with
            // ToDtoSubjectHours in memory.
            return Do(s => s.Query<SubjectHours>().Where(h => h.StudyPlan.Id == studyPlanForClassId).ToList())
                .Select(h => h.ToDtoSubjectHours()).ToList();
        }

        public void Delete(long id)
        {
            // This is an HQL bulk delete that runs as one statement past the session. Instances of
            // this plan already loaded stay in memory, and mapped cascades do not run.
            Do(s => s.CreateQuery("delete from StudyPlanForClass p where p.Id = :id").SetParameter("id", id).ExecuteUpdate());
        }
    }

    public class SubjectHoursDao : BaseDao<SubjectHours>, ISubjectHoursDao
    {
        public double GetFederalHours(long studyPlanForClassId, GroupSubject groupSubject)
        {
            // Takes the largest MaxFederalHours among the matching groups. DefaultIfEmpty makes an
            // empty list give 0 instead of letting Max throw. Example: limits 2 and 3.5 give 3.5,
            // and no groups give 0.
            return Limits(studyPlanForClassId, groupSubject).Select(g => g.MaxFederalHours).DefaultIfEmpty().Max();
        }

        public double GetRegionalHours(long studyPlanForClassId, GroupSubject groupSubject)
        {
            // Works like GetFederalHours, but over MaxRegionalHours.
            return Limits(studyPlanForClassId, groupSubject).Select(g => g.MaxRegionalHours).DefaultIfEmpty().Max();
        }

        private IList<GroupInFederalPlan> Limits(long studyPlanForClassId, GroupSubject groupSubject)
        {
            return Do(s =>
                          {
                              var plan = s.Get<StudyPlanForClass>(studyPlanForClassId);
                              // A missing plan, or one not linked to a federal class type, yields
                              // an empty list, which the two callers turn into 0.
                              if (plan == null || plan.ClassTypeInFederalPlan == null)
                                  return new List<GroupInFederalPlan>();
                              // Groups are matched through their area's ClassInFederalPlan against
                              // the plan's ClassTypeInFederalPlan id, and by groupSubject.
                              long ctId = plan.ClassTypeInFederalPlan.Id;
                              return s.Query<GroupInFederalPlan>()
                                  .Where(g => g.AreaInFederalPlan.ClassInFederalPlan.Id == ctId && g.GroupSubject == groupSubject)
                                  .ToList();
                          });
        }

        public void SaveAll(IEnumerable<SubjectHours> hours)
        {
            // Saves each item through the base Save in the order given.
            foreach (SubjectHours h in hours)
                Save(h);
        }
    }

    public class ClassTypeInFederalPlanDao : BaseDao<ClassTypeInFederalPlan>, IClassTypeInFederalPlanDao
    {
        public ClassTypeInFederalPlan Get(long federalPlanId, ClassType classType)
        {
            // Null when the federal plan has no entry for that class type.
            return Do(s => s.Query<ClassTypeInFederalPlan>().FirstOrDefault(c => c.FederalPlan.Id == federalPlanId && c.ClassType == classType));
        }
    }

    public class FederalPlanDao : BaseDao<FederalStudyPlan>, IFederalPlanDao
    {
        public IEnumerable<GroupInFederalPlan> GetGroupInFederalPlan(long classTypeInFederalPlanId)
        {
            // Returns all groups across every area of the given federal class type.
            return Do(s => s.Query<GroupInFederalPlan>().Where(g => g.AreaInFederalPlan.ClassInFederalPlan.Id == classTypeInFederalPlanId).ToList());
        }
    }

    public class SubjectDao : BaseDao<Subject>, ISubjectDao { }

    public class UkpDao : BaseDao<Ukp>, IUkpDao { }

    public class WorkerDao : BaseDao<Worker>, IWorkerDao
    {
        public IList<Worker> GetCurrentWorkers(long ouId, DateTime date)
        {
            // A worker counts when any of their stavkas covers date, with unset bounds open and
            // both ends inclusive. A worker with two such stavkas comes back twice from the query.
            // Distinct then collapses them, since one session returns the same instance for the
            // same row, before sorting by full name in memory.
            return Do(s => s.Query<Stavka>().Where(st => st.Worker.Ou.Id == ouId && (st.Period.BeginDate == null || st.Period.BeginDate <= date)
                                                         && (st.Period.EndDate == null || st.Period.EndDate >= date))
                               .Select(st => st.Worker).ToList())
                .Distinct().OrderBy(w => w.Person.LongFio).ToList();
        }

        public IList<Stavka> GetStavkas(long workerId)
        {
            // Newest stavka first, with Job fetched in the same query.
            return Do(s => s.Query<Stavka>().Where(st => st.Worker.Id == workerId).OrderByDescending(st => st.Period.BeginDate).Fetch(st => st.Job).ToList());
        }
    }

    public class EgeSubjectDao : BaseDao<EgeSubject>, IEgeSubjectDao { }

    public class TestDao : BaseDao<Test>, ITestDao
    {
        public bool TestEditable(long testId, DateTime now)
        {
            // The id -1 returns true without touching the database.
            if (testId == -1)
                return true;
            // Otherwise a test is editable strictly before its begin date and time. A test that
            // isn't found, or has no begin, counts as editable. Example: with a begin at 09:00,
            // now 08:59 gives true and now 09:00 gives false.
            return Do(s => s.Query<Test>().Where(t => t.Id == testId).Select(t => t.Period.BeginDate).FirstOrDefault()) is DateTime begin
                   ? now < begin
                   : true;
        }

        public bool TestParticipantsEditable(long testId, DateTime now)
        {
            // Compares only the date part of now with EndDate, so the whole end day still counts.
            // An unset end keeps the test editable, and a missing test gives false because Any
            // over an empty list is false.
            return Do(s => s.Query<Test>().Where(t => t.Id == testId).Select(t => t.Period.EndDate).ToList())
                .Any(end => end == null || now.Date <= end.Value);
        }

        public bool TestMarksEditable(long testId, DateTime now)
        {
            // True once the begin moment is reached, inclusive; an unset begin or a missing test
            // gives false.
            return Do(s => s.Query<Test>().Where(t => t.Id == testId).Select(t => t.Period.BeginDate).ToList())
                .Any(begin => begin != null && begin.Value <= now);
        }

        private static IList<long> Ancestors(ApplicationServer appServer)
        {
            var ids = new List<long>();
            // Collects the server and every ancestor up the Parent chain, the server itself first.
            for (ApplicationServer a = appServer; a != null; a = a.Parent)
                ids.Add(a.Id);
            return ids;
        }

        private static void AddDescendants(ApplicationServer appServer, IList<long> ids)
        {
            // Depth-first: each child is appended before its own children, all into the same list.
            foreach (ApplicationServer child in appServer.Children)
            {
                ids.Add(child.Id);
                AddDescendants(child, ids);
            }
        }

        public IList<Test> GetAll(ApplicationServer appServer)
        {
            // Returns tests organized by this server or any of its ancestors. Example: for a
            // school under a region, the result holds the tests of both the school and the region.
            IList<long> ids = Ancestors(appServer);
            return Do(s => s.Query<Test>().Where(t => ids.Contains(t.Organizer.Id)).OrderBy(t => t.Code).ToList());
        }

        public IList<Test> GetAllForReport(ApplicationServer appServer)
        {
            IList<long> ids = Ancestors(appServer);
            // Descendants go into the same list, so the report also sees tests organized by
            // servers below appServer.
            AddDescendants(appServer, ids);
            return Do(s => s.Query<Test>().Where(t => ids.Contains(t.Organizer.Id)).OrderBy(t => t.Code).ToList());
        }

        public void Delete(long testId)
        {
            Do(s =>
                   {
                       // Loading and then deleting through the session keeps mapped cascades,
                       // unlike the HQL deletes in this file. An unknown id is ignored.
                       var test = s.Get<Test>(testId);
                       if (test != null)
                           s.Delete(test);
                       return testId;
                   });
        }

        public bool CheckParticipantInSubject(long testId, long subjectId)
        {
            // True when any participant of the test is registered for the subject.
            return Do(s => s.Query<TestParticipant>().Any(p => p.Test.Id == testId && p.Subject.Id == subjectId));
        }
    }

    public class SchoolClassDao : BaseDao<SchoolClass>, ISchoolClassDao
    {
        private static IList<DtoSchoolClass> ToDtos(IEnumerable<SchoolClass> classes)
        {
            // Orders in memory by class type, then by letter, before converting.
            return classes.OrderBy(c => c.ClassType).ThenBy(c => c.Letter).Select(c => c.ToDtoSchoolClass()).ToList();
        }

        private static IQueryable<SchoolClass> OnDate(IQueryable<SchoolClass> query, DateTime date)
        {
            // Unset bounds are open and both ends are inclusive, as in StudentInClassDao.OnDate.
            return query.Where(c => (c.Period.BeginDate == null || c.Period.BeginDate <= date) && (c.Period.EndDate == null || c.Period.EndDate >= date));
        }

        public IList<DtoSchoolClass> GetDtoList(long studyPlanId, DateTime now, ClassType? classType)
        {
            return Do(s =>
                          {
                              // Takes the classes of the plan active on now, optionally narrowed
                              // to one class type.
                              var query = OnDate(s.Query<SchoolClass>().Where(c => c.StudyPlan.Id == studyPlanId), now);
                              if (classType.HasValue)
                                  query = query.Where(c => c.ClassType == classType.Value);
                              return ToDtos(query.ToList());
                          });
        }

        public IList<DtoSchoolClass> GetDtoListByDate(DateTime date)
        {
            // Covers classes across all plans and OUs.
            return Do(s => ToDtos(OnDate(s.Query<SchoolClass>(), date).ToList()));
        }

        public IList<SchoolClass> GetClassesByStudyPlan(long studyPlanId)
        {
            // Returns every class of the plan, regardless of its period.
            return Do(s => s.Query<SchoolClass>().Where(c => c.StudyPlan.Id == studyPlanId).OrderBy(c => c.ClassType).ThenBy(c => c.Letter).ToList());
        }

        public IList<SchoolClass> GetListByDate(long ouId, DateTime date)
        {
            return Do(s => OnDate(s.Query<SchoolClass>().Where(c => c.StudyPlan.Ou.Id == ouId), date).ToList());
        }

        public IList<SchoolClass> GetClassesByClassMaster(long workerId, long studyPlanId)
        {
            return Do(s => s.Query<SchoolClass>().Where(c => c.ClassMaster.Id == workerId && c.StudyPlan.Id == studyPlanId).ToList());
        }

        public bool HasStudentInClassRecords(long schoolClassId)
        {
            return Do(s => s.Query<StudentInClass>().Any(sic => sic.SchoolClass.Id == schoolClassId));
        }

        public void DeleteEmptyClass(long schoolClassId)
        {
            Do(s =>
                   {
                       // Groups point at the class through SchoolClass, so they are removed before
                       // the class. Neither statement looks at StudentInClass rows;
                       // HasStudentInClassRecords is the separate check for those.
                       s.CreateQuery("delete from StudentGroup g where g.SchoolClass.Id = :id").SetParameter("id", schoolClassId).ExecuteUpdate();
                       return s.CreateQuery("delete from SchoolClass c where c.Id = :id").SetParameter("id", schoolClassId).ExecuteUpdate();
                   });
        }

        public void PrecacheClassEntities(long schoolClassId)
        {
            // The list is discarded; the query runs for the groups and StudentInClasses it loads.
            Do(s => s.Query<StudentGroup>().Where(g => g.SchoolClass.Id == schoolClassId).FetchMany(g => g.StudentInClasses).ToList());
        }

        public bool IsWorkerClassMaster(long schoolClassId, long workerId)
        {
            return Do(s => s.Query<SchoolClass>().Any(c => c.Id == schoolClassId && c.ClassMaster.Id == workerId));
        }

        public IList<DtoSchoolClassPad> GetClassListForPad(long studyPlanId, DateTime date)
        {
            return Pad(studyPlanId, date, null);
        }

        public IList<DtoSchoolClassPad> GetClassListForPadForClassMaster(long studyPlanId, DateTime date, long workerId)
        {
            return Pad(studyPlanId, date, workerId);
        }

        private IList<DtoSchoolClassPad> Pad(long studyPlanId, DateTime date, long? workerId)
        {
            return Do(s =>
                          {
                              // Takes the classes of the plan active on date, limited to one class
                              // master when workerId is set.
                              var query = OnDate(s.Query<SchoolClass>().Where(c => c.StudyPlan.Id == studyPlanId), date);
                              if (workerId.HasValue)
                                  query = query.Where(c => c.ClassMaster.Id == workerId.Value);
                              var classes = query.OrderBy(c => c.ClassType).ThenBy(c => c.Letter).ToList();
                              // Yields one class id per active membership in the plan, so counting
                              // an id gives that class's head count. Example: ids 7, 7 and 9 give
                              // class 7 two students, class 9 one, and any other class 0.
                              var students = StudentInClassDao.OnDate(s.Query<StudentInClass>().Where(sic => sic.SchoolClass.StudyPlan.Id == studyPlanId), date)
                                  .Select(sic => sic.SchoolClass.Id).ToList();
                              return classes.Select(c => new DtoSchoolClassPad
                                                             {
                                                                 SchoolClassId = c.Id, Text = c.Text, ClassType = c.ClassType,
                                                                 ClassMaster = c.ClassMaster == null ? null : c.ClassMaster.ShortFio,
                                                                 StudentsCount = students.Count(id => id == c.Id)
                                                             }).ToList();
                          });
        }

        public IList<Contracts.DTO.Statistics.DtoSchoolClassInfo> GetSchoolClassListInfo(long ouId, DateTime date)
        {
            return Do(s =>
                          {
                              // Works like Pad, but scoped to all plans of the OU and without
                              // class master filtering.
                              var classes = OnDate(s.Query<SchoolClass>().Where(c => c.StudyPlan.Ou.Id == ouId), date)
                                  .OrderBy(c => c.ClassType).ThenBy(c => c.Letter).ToList();
                              var students = StudentInClassDao.OnDate(s.Query<StudentInClass>().Where(sic => sic.SchoolClass.StudyPlan.Ou.Id == ouId), date)
                                  .Select(sic => sic.SchoolClass.Id).ToList();
                              return classes.Select(c => new Contracts.DTO.Statistics.DtoSchoolClassInfo
                                                             {
                                                                 SchoolClassId = c.Id, Text = c.Text,
                                                                 ClassMaster = c.ClassMaster == null ? null : c.ClassMaster.ShortFio,
                                                                 StudentsCount = students.Count(id => id == c.Id)
                                                             }).ToList();
                          });
        }

        public IList<SchoolClass> GetDayClassesWithoutCorrection(long studyPlanId, ClassType min, ClassType max)
        {
            // Keeps only day classes with no CorrectionType.
            return Do(s => DayClasses(s.Query<SchoolClass>(), studyPlanId, min, max).Where(c => c.CorrectionType == null).ToList());
        }

        public IList<SchoolClass> GetDayClassesWithCorrection(long studyPlanId, ClassType min, ClassType max)
        {
            // Returns all day classes in the range, whether they have a correction or not.
            return Do(s => DayClasses(s.Query<SchoolClass>(), studyPlanId, min, max).ToList());
        }

        private static IQueryable<SchoolClass> DayClasses(IQueryable<SchoolClass> query, long studyPlanId, ClassType min, ClassType max)
        {
            // The ClassType range is inclusive at both ends, and only the Дневная education form
            // matches.
            return query.Where(c => c.StudyPlan.Id == studyPlanId && c.ClassType >= min && c.ClassType <= max
                                    && c.EducationFormType == EducationFormType.Дневная);
        }
    }

    public class ClassComplectDao : BaseDao<ClassComplect>, IClassComplectDao
    {
        public IList<ClassComplect> Get(long studyPlanId, ClassType min, ClassType max)
        {
            // FetchMany joins each complect's classes, which repeats the complect once per class
            // in the loaded list. Distinct after loading collapses the repeats and keeps the
            // order.
            return Do(s => s.Query<ClassComplect>().Where(c => c.StudyPlan.Id == studyPlanId && c.ClassType >= min && c.ClassType <= max)
                               .OrderBy(c => c.ClassType).ThenBy(c => c.Text).FetchMany(c => c.Classes).ToList().Distinct().ToList());
        }

        public bool AllClassesUnboundOrFromComplect(IList<DtoSchoolClass> classes, long complectId)
        {
            var ids = classes.Select(c => c.SchoolClassId).ToList();
            // True when none of the given classes belongs to a complect other than complectId; an
            // empty list gives true.
            return Do(s => !s.Query<ClassComplect>().Where(c => c.Id != complectId).SelectMany(c => c.Classes).Any(c => ids.Contains(c.Id)));
        }
    }

    public class StudentGroupDao : BaseDao<StudentGroup>, IStudentGroupDao
    {
        public IList<StudentGroup> GetForClass(long schoolClassId)
        {
            // The default group comes first, because true sorts after false and the order is
            // descending; the rest follow by Text.
            return Do(s => s.Query<StudentGroup>().Where(g => g.SchoolClass.Id == schoolClassId).OrderByDescending(g => g.IsDefault).ThenBy(g => g.Text).ToList());
        }

        public IList<StudentGroup> GetForClassType(long studyPlanId, ClassType classType)
        {
            return Do(s => s.Query<StudentGroup>().Where(g => g.SchoolClass.StudyPlan.Id == studyPlanId && g.SchoolClass.ClassType == classType)
                               .OrderBy(g => g.Text).ToList());
        }

        public StudentGroup GetDefault(long schoolClassId)
        {
            // Null when the class has no default group.
            return Do(s => s.Query<StudentGroup>().FirstOrDefault(g => g.SchoolClass.Id == schoolClassId && g.IsDefault));
        }

        public IList<Lesson> GetForStudentGroup(long studentGroupId)
        {
            // Returns the lessons attached to the group, with Subject fetched in the same query.
            return Do(s => s.Query<Lesson>().Where(l => l.Groups.Any(g => g.Id == studentGroupId)).Fetch(l => l.Subject).ToList());
        }

        public void SaveAll(IEnumerable<StudentGroup> groups)
        {
            foreach (StudentGroup g in groups)
                Save(g);
        }
    }

    public class StudentInClassDao : BaseDao<StudentInClass>, IStudentInClassDao
    {
        public StudentInClass GetForStudent(long studentId, DateTime date)
        {
            // Returns the student's first active membership on date, or null; if several are
            // active, which one is returned is not fixed.
            return Do(s => OnDate(s.Query<StudentInClass>().Where(sic => sic.Student.Id == studentId), date).FirstOrDefault());
        }

        public StudentInClass GetForStudent(long studentId, long schoolClassId, DateTime date)
        {
            return Do(s => OnDate(s.Query<StudentInClass>().Where(sic => sic.Student.Id == studentId && sic.SchoolClass.Id == schoolClassId), date).FirstOrDefault());
        }

        internal static IQueryable<StudentInClass> OnDate(IQueryable<StudentInClass> query, DateTime date)
        {
            // Shared by the other DAOs here: unset bounds are open and both ends are inclusive.
            return query.Where(sic => (sic.Period.BeginDate == null || sic.Period.BeginDate <= date) && (sic.Period.EndDate == null || sic.Period.EndDate >= date));
        }
    }

    public class StudentDao : BaseDao<Student>, IStudentDao
    {
        public string GetLkNumber(long studentId, DateTime date, long ouId)
        {
            // Returns the student's IxmenexCode when they are in a class of that OU on date,
            // otherwise null.
            return Do(s => StudentInClassDao.OnDate(s.Query<StudentInClass>().Where(sic => sic.Student.Id == studentId && sic.SchoolClass.StudyPlan.Ou.Id == ouId), date)
                               .Select(sic => sic.Student.IxmenexCode).FirstOrDefault());
        }

        public IList<Student> GetByClass(long schoolClassId, DateTime date)
        {
            // Distinct collapses a student with two active rows in the class, and the list is then
            // sorted by full name in memory.
            return Do(s => StudentInClassDao.OnDate(s.Query<StudentInClass>().Where(sic => sic.SchoolClass.Id == schoolClassId), date)
                               .Select(sic => sic.Student).ToList())
                .Distinct().OrderBy(st => st.Person.LongFio).ToList();
        }

        public IList<StudentDocument> GetDocuments(long studentId)
        {
            return Do(s => s.Query<StudentDocument>().Where(d => d.Student.Id == studentId).ToList());
        }

        public IList<StudentInOu> GetOus(long studentId)
        {
            return Do(s => s.Query<StudentInOu>().Where(x => x.Student.Id == studentId).Fetch(x => x.Ou).ToList());
        }

        public IList<Student> GetAllForDate(DateTime date)
        {
            // Selects students with an OU enrolment on date, drawn from StudentInOu rather than
            // class memberships.
            return Do(s => s.Query<StudentInOu>().Where(x => (x.Period.BeginDate == null || x.Period.BeginDate <= date) && (x.Period.EndDate == null || x.Period.EndDate >= date))
                               .Select(x => x.Student).ToList())
                .Distinct().OrderBy(st => st.Person.LongFio).ToList();
        }

        public IList<StudentInClass> GetAllByClass(long schoolClassId)
        {
            // Returns every membership ever recorded for the class, with Student fetched.
            return Do(s => s.Query<StudentInClass>().Where(sic => sic.SchoolClass.Id == schoolClassId).Fetch(sic => sic.Student).ToList());
        }

        public IList<Student> GetByClassAndLesson(long schoolClassId, long lessonId, DateTime date)
        {
            // Loads the lesson and walks its groups' memberships in memory; s.Get returns null for
            // an unknown id, which then throws. A row counts once its begin date is unset or on or
            // before date; its end date is not consulted.
            return Do(s => s.Get<Lesson>(lessonId).Groups.SelectMany(g => g.StudentInClasses)
                               .Where(sic => sic.SchoolClass.Id == schoolClassId && (sic.Period.BeginDate == null || sic.Period.BeginDate <= date))
                               .Select(sic => sic.Student).Distinct().ToList());
        }
    }

    public class LessonDao : BaseDao<Lesson>, ILessonDao
    {
        public IDictionary<string, int> GetStudentByGroupCount(long lessonId)
        {
            // ToDictionary throws if two groups of the lesson share a Text. The counts include
            // every membership row of each group, whatever its period.
            return Do(s => s.Get<Lesson>(lessonId).Groups.ToDictionary(g => g.Text, g => g.StudentInClasses.Count));
        }

        public int GetTotalStudentsCount(long lessonId)
        {
            // A membership in several groups of the lesson counts once, but the same student with
            // two membership rows counts twice.
            return Do(s => s.Get<Lesson>(lessonId).Groups.SelectMany(g => g.StudentInClasses).Distinct().Count());
        }

        public IList<Lesson> GetForClass(long schoolClassId)
        {
            return Do(s => s.Query<Lesson>().Where(l => l.Groups.Any(g => g.SchoolClass.Id == schoolClassId)).ToList());
        }

        public IDictionary<long, IList<StudentLessonHours>> GetForStudentsLite(IList<Student> students, DateTime date)
        {
            var ids = students.Select(st => st.Id).ToList();
            return Do(s =>
                          {
                              // Takes the active memberships of the given students on date.
                              var sics = StudentInClassDao.OnDate(s.Query<StudentInClass>().Where(sic => ids.Contains(sic.Student.Id)), date).ToList();
                              var result = new Dictionary<long, IList<StudentLessonHours>>();
                              foreach (StudentInClass sic in sics)
                              {
                                  long sicId = sic.Id;
                                  // Runs one lesson query per membership, matching lessons that
                                  // contain it through any of their groups.
                                  var lessons = s.Query<Lesson>().Where(l => l.Groups.Any(g => g.StudentInClasses.Any(x => x.Id == sicId))).ToList();
                                  // A student with several active memberships collects the lessons
                                  // of all of them in one list; students with none are absent from
                                  // the result.
                                  if (!result.ContainsKey(sic.Student.Id))
                                      result[sic.Student.Id] = new List<StudentLessonHours>();
                                  // Each lesson's hours add its federal, regional and OU parts.
                                  // Example: 2 + 1 + 0 gives 3.
                                  foreach (Lesson l in lessons)
                                      result[sic.Student.Id].Add(new StudentLessonHours
                                                                     {
                                                                         LessonType = l.LessonType,
                                                                         Hours = l.SubjectHours.HoursFederal + l.SubjectHours.HoursRegional + l.SubjectHours.HoursOu
                                                                     });
                              }
                              return result;
                          });
        }

        public bool LessonHasMarks(long lessonId)
        {
            // These existence checks use Any and follow the mark, lesson, subject hours and plan
            // links.
            return Do(s => s.Query<StudentMark>().Any(m => m.MarkType.Lesson.Id == lessonId));
        }

        public bool SubjectHoursHasMarks(long subjectHoursId)
        {
            return Do(s => s.Query<StudentMark>().Any(m => m.MarkType.Lesson.SubjectHours.Id == subjectHoursId));
        }

        public bool SubjectHoursHasLessons(long subjectHoursId)
        {
            return Do(s => s.Query<Lesson>().Any(l => l.SubjectHours.Id == subjectHoursId));
        }

        public bool StudyPlanHasLessons(long studyPlanId)
        {
            return Do(s => s.Query<Lesson>().Any(l => l.SubjectHours.StudyPlan.Id == studyPlanId));
        }

        public bool StudyPlanHasMarks(long studyPlanId)
        {
            return Do(s => s.Query<StudentMark>().Any(m => m.MarkType.Lesson.SubjectHours.StudyPlan.Id == studyPlanId));
        }

        public IList<Contracts.DTO.ProverimCom.ProverimComStat> GetMarksStat(StandardMarkType standardMarkType, DateTime date)
        {
            // Selects set marks of the given standard type in study years whose period contains
            // date, both ends inclusive. The pairs are then grouped in memory. Anonymous types
            // compare by value, so each distinct subject and mark pair becomes one entry with its
            // count, sorted by subject and then mark. Example: three marks of one value and one of
            // another in a subject give two entries, with counts 3 and 1.
            return Do(s => s.Query<StudentMark>()
                               .Where(m => m.MarkType.StandardMark == standardMarkType && m.Mark != MarkValue.Unset
                                           && m.MarkType.Lesson.SubjectHours.StudyPlan.StudyPlan.StudyYear.Period.BeginDate <= date
                                           && m.MarkType.Lesson.SubjectHours.StudyPlan.StudyPlan.StudyYear.Period.EndDate >= date)
                               .Select(m => new { Subject = m.MarkType.Lesson.Subject.Text, m.Mark }).ToList())
                .GroupBy(m => m)
                .Select(g => new Contracts.DTO.ProverimCom.ProverimComStat { Subject = g.Key.Subject, Mark = g.Key.Mark, Count = g.Count() })
                .OrderBy(x => x.Subject).ThenBy(x => x.Mark).ToList();
        }
    }
}
