/*
 * Answers whether lessons or marks already exist for a lesson, a subject-hours record or a study
 * plan. Each check is one LessonDao call run in a read-only transaction behind a privilege check.
 */
using Contracts;
using Contracts.Attributes;
using Contracts.Services;
using DB.Dao.Interfaces;
using Spring.Caching;
using Spring.Transaction.Interceptor;

namespace Server.Services
{
    public class LessonService : ILessonService
    {

        public ILessonDao LessonDao { private get; set; }

        /// <summary>
        /// Results are cached in ServiceCache for ten seconds under a key made of a name prefix and
        /// the id, so an answer can be up to ten seconds old after lessons or marks change. The
        /// prefixes keep the five checks apart when their ids coincide.
        /// </summary>
        [RequireAnyPrivilege("", Privilege.SubjectHoursManagement)]
        [CacheResult(CacheName = "ServiceCache", Key = "'LessonHasMarks#' + #lessonId", TimeToLive = "00:00:10")]
        [Transaction(ReadOnly = true)]
        public bool LessonHasMarks(long lessonId)
        {
            return LessonDao.LessonHasMarks(lessonId);
        }

        [CacheResult(CacheName = "ServiceCache", Key = "'SubjectHoursHasMarks#' + #subjectHoursId", TimeToLive = "00:00:10")]
        [Transaction(ReadOnly = true)]
        [RequireAnyPrivilege("", Privilege.SubjectHoursManagement)]
		public bool SubjectHoursHasMarks(long subjectHoursId)
		{
            return LessonDao.SubjectHoursHasMarks(subjectHoursId);
        }

        [CacheResult(CacheName = "ServiceCache", Key = "'SubjectHoursHasLessons#' + #subjectHoursId", TimeToLive = "00:00:10")]
        [RequireAnyPrivilege("", Privilege.SubjectHoursManagement)]
        [Transaction(ReadOnly = true)]
        public bool SubjectHoursHasLessons(long subjectHoursId)
        {
            return LessonDao.SubjectHoursHasLessons(subjectHoursId);
        }

        [RequireAnyPrivilege("", Privilege.SubjectHoursManagement)]
        [CacheResult(CacheName = "ServiceCache", Key = "'StudyPlanHasLessons#' + #studyPlanId", TimeToLive = "00:00:10")]
        [Transaction(ReadOnly = true)]
        public bool StudyPlanHasLessons(long studyPlanId)
        {
            return LessonDao.StudyPlanHasLessons(studyPlanId);
        }

        /// <summary>
        /// Unlike the other checks, this one requires the GridMarkTreeView privilege rather than
        /// SubjectHoursManagement.
        /// </summary>
        [RequireAnyPrivilege("", Privilege.GridMarkTreeView)]
        [CacheResult(CacheName = "ServiceCache", Key = "'StudyPlanHasMarks#' + #studyPlanId", TimeToLive = "00:00:10")]
        [Transaction(ReadOnly = true)]
        public bool StudyPlanHasMarks(long studyPlanId)
        {
            return LessonDao.StudyPlanHasMarks(studyPlanId);
        }
    }
}
