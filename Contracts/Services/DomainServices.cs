/*
 * Declares the server contracts for school structure: classes and class complects, student groups,
 * lessons and study plans. All methods work through ids and DTOs. Reads return DTO lists or single
 * DTOs, and writes take a DTO back and return the stored id where the return type is long. The
 * delete methods for classes and plans report their outcome as a bool.
 */
using System;
using System.Collections.Generic;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.SchoolClass;
using Contracts.DTO.StudersPad;
using Contracts.DTO.StudyPlan;

namespace Contracts.Services
{
    public interface ISchoolClassService
    {
        /// <summary>
        /// GetSchoolClasses has three overloads: one by study plan and date, one by a nullable
        /// class type, and one with no filter.
        /// </summary>
        IList<DtoSchoolClass> GetSchoolClasses(long studyPlanId, DateTime now);
        IList<DtoSchoolClass> GetSchoolClasses(ClassType? classType);
        IDictionary<ClassType, IList<string>> GetExistLettersForParrallels();
        void SaveNewSchoolClass(DtoNewSchoolClass dtoNewSchoolClass);
        bool DeleteSchoolClass(long id);
        DtoSchoolClassView GetDtoSchoolClassView(long id);
        /// <summary>
        /// No user id is passed, so the answer depends on who is logged in.
        /// </summary>
        bool IsCurrentUserClassMaster(long schoolClassId );
        IList<DtoSchoolClass> GetClassesByClassMaster(long workerId, long studyPlanId);
        DtoSchoolClass GetDtoSchoolClass(long id);
        long SaveSchoolClass(DtoSchoolClassView dto);
        IList<DtoSchoolClass> GetSchoolClassesByDate(DateTime date);
        IList<DtoSchoolClassParallel> GetClassStructure(long studyYearId);
        IList<DtoSchoolClass> GetSchoolClasses();
        IList<DtoClassComplect> GetClassComplectList();
        void RemoveClassComplect(long id);
        IList<DtoSchoolClassPad> GetSchoolClassesForPad(long studyPlanId, DateTime date);
        void SaveClassComplect(DtoClassComplect dto);
        /// <summary>
        /// Both counts take a study plan and a range bounded by two ClassType values.
        /// </summary>
        long GetClassesAndComplectsCountWithOutCorrByRange(long studyPlanId, ClassType min, ClassType max);
        long GetClassesAndComplectsCountByRange(long studyPlanId, ClassType min, ClassType max);
        string AddClassToClassComplect(long schoolClassId, long classComplectId);
    }

    public interface IStudentGroupService
    {
        IList<DtoStudentGroup> GetForClassType(ClassType? classType);
        DtoStudentGroup GetDefault(long schoolClassId);
        IList<string> GetLessonsGroupAssignedTo(long studentGroupId);
    }

    public interface ILessonService
    {
        /// <summary>
        /// Each check answers whether marks or lessons exist under the given lesson, subject hours
        /// record or study plan.
        /// </summary>
        bool LessonHasMarks(long lessonId);
        bool SubjectHoursHasMarks(long subjectHoursId);
        bool SubjectHoursHasLessons(long subjectHoursId);
        bool StudyPlanHasLessons(long studyPlanId);
        bool StudyPlanHasMarks(long studyPlanId);
    }

    public interface IStudyPlanService
    {
        IList<DtoStudyPlanForClassPad> GetStudyPlans();
        IList<DtoStudyPlanForClassPad> GetStudyPlansForClasses(long studyYearId);
        IList<DtoSubjectHours> GetSubjHoursForPlan(long studyPlanForClassId);
        void CopyPlan(long studyPlanForClassId);
        void CreateStudyPlanForClass(DtoAddStudyPlan studyPlan);
        bool DeleteStudyPlan(long studyPlanForClassId);
        void RenameStudyPlan(long id, string name);
        DtoStudyPlanForClass GetStudyPlanForClass(long studyPlanForClassId);
        double GetFederalHours(long studyPlanForClassId, GroupSubject groupSubject);
        double GetRegionalHours(long studyPlanForClassId, GroupSubject groupSubject);
        long Save(DtoStudyPlanForClass dtoPlan);
        /// <summary>
        /// Int64 and long are the same type, so the mixed spelling in these signatures changes
        /// nothing for callers.
        /// </summary>
        DtoStudyPlan Get(Int64 ouId, Int64 studyYearId);
        Int64 CreateStudyPlan(Int64 studyYearId, IList<DtoSchoolClassParallel> schoolClassParallels);
        DtoLessonInStudyPlan GetLessonInStudyPlan(long lessonId);
        long SaveLesson(DtoLessonInStudyPlan dtoLesson);
        DtoStudyYear GetStudyYear(Int32 yearNumber);
    }
}
