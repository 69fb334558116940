/*
 * Implements the school-class service: listing classes, building a detailed view of one class,
 * creating, editing and deleting classes and their student groups, and managing class complects
 * that bundle several classes together. Persistence goes through DAOs and services injected via
 * property setters, and most public methods carry attributes that declare a required privilege, a
 * transaction mode and an audit label. The current study plan, organization, date and user are
 * read from ContextService, so it must be populated before these methods run. Edits compare the
 * DTO Version with the stored one to detect concurrent changes, and changes are written to
 * AuditService.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Contracts;
using Contracts.Attributes;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.SchoolClass;
using Contracts.DTO.StudersPad;
using Contracts.Exceptions;
using Contracts.Services;
using Contracts.Utils;
using DB;
using DB.Dao.Interfaces;
using DB.Objects;
using DB.Services.Interfaces;
using Iesi.Collections;
using NHibernate;
using Spring.Transaction.Interceptor;
using Spring.Validation;
using ObjectDeletedException = Contracts.Exceptions.ObjectDeletedException;

#endregion

namespace Server.Services
{
  /// <summary>
  /// Сервис для работы с классами
  /// </summary>
  public class SchoolClassService : BaseService, ISchoolClassService
  {
    #region Атрибуты

    /// <summary>
    /// Dependencies are assigned from outside through the public setters and can only be read
    /// inside this class; this validator checks incoming class-complect DTOs in SaveClassComplect
    /// before anything is loaded or changed.
    /// </summary>
    public IValidator ClassComplectValidator { private get; set; }

    /// <summary>
    /// Класскомплекты
    /// </summary>
    public IClassComplectDao ClassComplectDao { private get; set; }

    /// <summary>
    /// Словарный сервис
    /// </summary>
    public IDictionaryService DictionaryService { private get; set; }

    /// <summary>
    /// Учебные годы
    /// </summary>
    public IStudyYearDao StudyYearDao { private get; set; }

    /// <summary>
    /// Сервис конвертации сущностей
    /// </summary>
    public IConverterService ConverterService { private get; set; }

    /// <summary>
    /// Сервис для работы со студентами в классах
    /// </summary>
    public IStudentInClassDao StudentInClassDao { private get; set; }

    /// <summary>
    /// Дао для занятий
    /// </summary>
    public ILessonDao LessonDao { private get; set; }

    /// <summary>
    /// Дао для студентов
    /// </summary>
    public IStudentDao StudentDao { private get; set; }

    /// <summary>
    /// Дао для учебных групп
    /// </summary>
    public IStudentGroupDao StudentGroupDao { private get; set; }

    /// <summary>
    /// Дао для ОУ
    /// </summary>
    public IOuDao OuDao { private get; set; }

    /// <summary>
    /// Дао для Учебных планов
    /// </summary>
    public IStudyPlanDao StudyPlanDao { private get; set; }

    /// <summary>
    /// Дао для Ukp
    /// </summary>
    public IUkpDao UkpDao { private get; set; }

    /// <summary>
    /// Дао для сотрудников
    /// </summary>
    public IWorkerDao WorkerDao { private get; set; }

    /// <summary>
    /// Сервис для работы с модальными параметрами
    /// </summary>
    public IContextService ContextService { private get; set; }

    /// <summary>
    /// Дао для классов
    /// </summary>
    public ISchoolClassDao SchoolClassDao { private get; set; }

    /// <summary>
    /// Аудит
    /// </summary>
    public IAuditService AuditService { private get; set; }

    #endregion

    #region Методы

    /// <summary>
    /// Возвращает список классов по учебному плану
    /// </summary>
    /// <param name="studyPlanId">id учебного плана (для журнала УП всегда один, а вот для школьного учета - нет)</param>
    /// <param name="now">системная дата</param>
    /// <returns>Список классов</returns>
    [RequireAnyPrivilege("Call", Privilege.ViewDiaryList)]
    [Transaction(ReadOnly = true)]
    public IList<DtoSchoolClass> GetSchoolClasses(long studyPlanId, DateTime now)
    {
      // Passing null as the class type lets the DAO return classes of every parallel for the given
      // plan and date.
      return SchoolClassDao.GetDtoList(studyPlanId, now, null);
    }

    [Transaction(ReadOnly = true)]
    [RequireAnyPrivilege("Call", Privilege.ViewDiaryList)]
    public IList<DtoSchoolClass> GetSchoolClasses(ClassType? classType)
    {
      // A null class type yields an empty list without querying; otherwise the study plan and date
      // come from ContextService rather than from the caller.
      return classType == null ? new List<DtoSchoolClass>() : SchoolClassDao.GetDtoList(ContextService.StudyPlanId, ContextService.Now, classType);
    }

    /// <summary>
    /// Возвращает все буквы у классов для каждой параллели с текущим учебным годом, который указан в ContextService
    /// </summary>
    [Transaction(ReadOnly = true)]
    public IDictionary<ClassType, IList<string>> GetExistLettersForParrallels()
    {
      // Only parallels that have at least one class appear as keys; a parallel with no classes is
      // absent rather than mapped to an empty list.
      var result = new Dictionary<ClassType, IList<string>>();
      // получаем список классов за учебный год, указанный в ContextService
      IList<SchoolClass> classes = SchoolClassDao.GetClassesByStudyPlan(ContextService.StudyPlanId);
      // у каждого класса есть тип
      foreach (SchoolClass cl in classes)
      {
        //разбираем по типу классов
        if (!result.ContainsKey(cl.ClassType))
          result.Add(cl.ClassType, new List<string>());

        // Letters are appended as found and are not deduplicated, so two classes with the same
        // letter in one parallel give that letter twice.
        result[cl.ClassType].Add(cl.Letter);
      }
      return result;
    }

    /// <summary>
    /// Сохраняет класс
    /// </summary>
    /// <param name="dtoNewSchoolClass">Информация о классе</param>
    [Audit("Сохранить новый учебный класс")]
    [RequireAnyPrivilege("Call", Privilege.UpdateSchoolNet)]
    [Transaction]
    public void SaveNewSchoolClass(DtoNewSchoolClass dtoNewSchoolClass)
    {
      // The new entity is filled from the DTO first; the class master, UKP, study plan and period
      // are then set explicitly from loaded entities.
      var nsc = new SchoolClass();
      nsc.UpdateFromDto(dtoNewSchoolClass);
      // используем фейковый период
      if (dtoNewSchoolClass.Properties != null && dtoNewSchoolClass.Properties.ClassMaster != null)
      {
        // The worker is loaded by id and asserted to exist, so an id that no longer resolves stops
        // the save before anything is written.
        Worker classMaster = WorkerDao.Get(dtoNewSchoolClass.Properties.ClassMaster.WorkerId);
        KAssert.IsNotNull(classMaster);
        nsc.ClassMaster = classMaster;
      }
      if (dtoNewSchoolClass.Ukp != null)
      {
        // The UKP reference is optional; when given it must resolve to an existing record, just
        // like the class master.
        Ukp ukp = UkpDao.Get(dtoNewSchoolClass.Ukp.Id);
        KAssert.IsNotNull(ukp);
        nsc.Ukp = ukp;
      }
      // The study plan always comes from ContextService, not from the DTO, so a class is created
      // in whatever plan the user currently has selected.
      var sp = StudyPlanDao.Get(ContextService.StudyPlanId);
      nsc.StudyPlan = sp;
      // Both period bounds are the study year bounds shifted back by 16 days; for a year running
      // from 1 September to 31 August the class period would run from 16 August to 15 August.
      nsc.Period.BeginDate = sp.StudyYear.Period.BeginDate.Value.AddDays(-16);
      nsc.Period.EndDate = sp.StudyYear.Period.EndDate.Value.AddDays(-16);
      // Without a Properties block the study period type falls back to NotSet instead of throwing.
      nsc.StudyPeriodType = dtoNewSchoolClass.Properties == null ? StudyPeriodType.NotSet : dtoNewSchoolClass.Properties.StudyPeriodType;
      // The class must be saved before its default group is created, because the group refers to
      // it.
      SchoolClassDao.Save(nsc);

      // Every new class gets one default student group whose name is the class text with a
      // whole-class suffix appended.
      var sg = new StudentGroup { IsDefault = true, SchoolClass = nsc, Text = nsc.Text + ".Весь класс" };
      StudentGroupDao.Save(sg);
      
      // Пишем в лог
      var auditMessage = nsc.Text + nsc.StudyPlan.StudyYear.YearNumber;
      // The audit text is the class text directly followed by the study year number, with no
      // separator between them.
      AuditService.Save(AuditEventType.AddSchoolClass, auditMessage);
    }

    /// <summary>
    /// Удалить класс
    /// </summary>
    /// <param name="id">Идентификатор класса</param>
    /// <returns>Признак удаления</returns>
    [Transaction(ReadOnly = false)]
    [RequireAnyPrivilege("Call", Privilege.DeleteSchoolClass)]
    [Audit("Удалить класс", "'Id= '+[0]")]
    public bool DeleteSchoolClass(long id)
    {
      // Returns false rather than throwing when the class is already gone, so callers see a
      // missing class and a class with students the same way.
      var schoolClass = SchoolClassDao.Get(id);
      if (schoolClass == null)
        return false;

      // A class that has any student-in-class records is never deleted and the method reports
      // false.
      var hasRecords = SchoolClassDao.HasStudentInClassRecords(id);
      if (hasRecords)
        return false;
      try
      {
        // Physical deletion is tried first; if the database rejects it because other rows still
        // reference the class, the class is closed instead.
        SchoolClassDao.DeleteEmptyClass(id);
      }
      catch (ADOException e)
      {
        // Only an inner exception whose message contains the foreign-key violation text is treated
        // as recoverable; any other ADO failure is rethrown unchanged.
        if (e.InnerException != null && e.InnerException.Message.Contains("violation of FOREIGN KEY"))
        {
          // удаляем все привязки из справочников
          CloseSchoolClass(id);
        }
        else
        {
          // Rethrowing with a bare throw keeps the original stack trace.
          throw;
        }
      }

      // Пишем в лог
      var auditMessage = schoolClass.Text + schoolClass.StudyPlan.StudyYear.YearNumber;
      // The audit entry is written for both a real delete and the close fallback, and the method
      // returns true in both cases.
      AuditService.Save(AuditEventType.DeleteSchoolClass, auditMessage);
      return true;
    }

    /// <summary>
    /// Возвращает информацию о классе
    /// </summary>
    /// <param name="id">Идентификатор класса</param>
    /// <returns>Информация о классе</returns>
    [RequireAnyPrivilege("Call",
        Privilege.SchoolClassGroup,
        Privilege.SchoolClassProperties,
        Privilege.SchoolClassEducationLoad,
        Privilege.ViewClassByClassMaster)]
    [Transaction(ReadOnly = true)]
    public DtoSchoolClassView GetDtoSchoolClassView(long id)
    {
      
      // An unknown id raises an error here instead of returning an empty view.
      var sc = SchoolClassDao.Get(id);
      if (sc == null)
      {
        throw new IxmenexException("Класс не найден");
      }
      // Related entities of the class are loaded up front so the sections built below can read
      // them from the session.
      SchoolClassDao.PrecacheClassEntities(id);
      // The header fields are always filled; each further section is added only when the user
      // holds the matching privilege or is this class's master with the class-master view
      // privilege.
      var result = new DtoSchoolClassView
      {
        Version = sc.Version,
        SchoolClassId = id,
        Letter = sc.Letter,
        Number = (int) sc.ClassType
      };
      // Properties are shown to holders of SchoolClassProperties, or to the class master; the
      // master check queries the DAO each time it is evaluated.
      if (ContextService.CurrentUser.HasAnyPrivilege(Privilege.SchoolClassProperties) ||
          (ContextService.CurrentUser.HasAnyPrivilege(Privilege.ViewClassByClassMaster) && IsCurrentUserClassMaster(id)))
      {
        var ouclass = OuDao.GetOuClass(ContextService.OuId);
        // A class master who lacks the full privilege gets the section in class-master mode, which
        // the flag tells the client.
        var eduOnly = !ContextService.CurrentUser.HasAnyPrivilege(Privilege.SchoolClassProperties);
        result.Properties = new DtoSchoolClassProperties
        {
          IsClassMasterMode = eduOnly,
          ClassMaster = sc.ClassMaster != null ? sc.ClassMaster.ToDtoWorker() : null,
          ClassMasterType = sc.ClassMasterType,
          CorrectionClassType = sc.CorrectionType,
          EducationFormType = sc.EducationFormType,
          IsCompensatoryClass = sc.Compensatory,
          IsCorrectionClass = sc.CorrectionType != null,
          Language = sc.Language,
          StudyPeriodType = sc.StudyPeriodType,
          OuClass = (ouclass != null) ? (OuClass) ouclass : OuClass.School,
          SmenaType = sc.Smena,
          ClassProfileType = sc.ClassProfileType
        };
      }
      // Students are fetched once for the current date and reused by the pad, groups and education
      // load sections below.
      var studentsInClasses = StudentDao.GetByClass(id, ContextService.Now);
      
      if (ContextService.CurrentUser.HasAnyPrivilege(Privilege.SchoolClassPad) || (ContextService.CurrentUser.HasAnyPrivilege(Privilege.ViewClassByClassMaster) && IsCurrentUserClassMaster(id)))
      {
        result.Students = studentsInClasses.ConvertToList(t => t.ToDtoStudent());

        // All student-in-class records of the class are reduced to one per student: the record
        // whose period contains today, or else the one that ended most recently.
        var sics = StudentDao.GetAllByClass(id);
        var dtoStudentsInClasses = new List<long>();
        var filteredStudentsInClasses = new List<StudentInClass>(); 
        foreach (var sic in sics)
        {
          // The id list makes sure each student is processed once even though sics can contain
          // several records for them.
          if (!dtoStudentsInClasses.Contains(sic.Student.Id))
          {
            var classStudents = sics.Where(t => t.Student.Id == sic.Student.Id && t.Period.Contains(ContextService.Now)).FirstOrDefault();
            if (classStudents == null)
              classStudents = sics.Where(t => t.Student.Id == sic.Student.Id && t.Period.EndDate <= ContextService.Now).OrderByDescending(t => t.Period.EndDate).FirstOrDefault();

            if (classStudents != null)
            {
              filteredStudentsInClasses.Add(classStudents);
              dtoStudentsInClasses.Add(classStudents.Student.Id);
            }
          }
        }
        // The grid rows come from the reduced records, so each student appears at most once.
        result.StudentsBaseGrid = filteredStudentsInClasses.Select(t => ConverterService.ToDtoStudentBaseGridItem(t, false)).ToList();
      }

      if (ContextService.CurrentUser.HasAnyPrivilege(Privilege.SchoolClassGroup) || (ContextService.CurrentUser.HasAnyPrivilege(Privilege.ViewClassByClassMaster) && IsCurrentUserClassMaster(id)))
      {
        var eduOnly = !ContextService.CurrentUser.HasAnyPrivilege(Privilege.SchoolClassGroup);
        
        // Group section follows the same pattern: the full privilege or the class master, with
        // class-master mode when only the latter applies.
        var groups = new DtoSchoolClassGroups { IsClassMasterMode = eduOnly};
        var studentGroups = StudentGroupDao.GetForClass(id);
        foreach (var studentGroup in studentGroups)
        {
          // Each group is converted together with its students by the converter service.
          var group = ConverterService.ToDtoStudentGroupWithStudents(studentGroup);
          groups.Groups.Add(group);
        }
        // ClassStudents reuses the list filled by the pad section above; when that section did not
        // run, this keeps whatever the view already held.
        groups.ClassStudents = result.Students;
        groups.SchoolClass = sc.ToDtoSchoolClass();
        result.Groups = groups;
      }

      if (ContextService.CurrentUser.HasAnyPrivilege(Privilege.SchoolClassEducationLoad) || (ContextService.CurrentUser.HasAnyPrivilege(Privilege.ViewClassByClassMaster) && IsCurrentUserClassMaster(id)))
      {
        var eduOnly = !ContextService.CurrentUser.HasAnyPrivilege(Privilege.SchoolClassEducationLoad);

        var dtoLessons = new List<DtoSchoolClassLesson>();
        // Distinct removes repeated lessons that the class query can return more than once.
        var lessons = LessonDao.GetForClass(id).Distinct().ToList();
        foreach (Lesson lesson in lessons)
        {
          var item = new DtoSchoolClassLesson
              {
                Id = lesson.Id,
                SchoolClassId = id,
                SchoolClassName = sc.Text,
                DeepStudy = lesson.AdvancedLearning ? "Да" : "Нет",
                FederalHours = lesson.SubjectHours.HoursFederal
              };
          Worker worker = lesson.Teacher;
          // Teacher is optional; without one the name field stays unset.
          if (worker != null)
            item.Fio = worker.Person.Fio;
          item.LessonName = lesson.Subject.Text;
          item.LessonType = lesson.LessonType;
          item.RegionHours = lesson.SubjectHours.HoursRegional;
          item.SchoolHours = lesson.SubjectHours.HoursOu;
          var students = new List<DtoStudentInLesson>();
          // A lesson's students are gathered from all its groups for the current date, so a
          // student in two groups of one lesson is listed twice.
          foreach (StudentGroup studentGroup in lesson.Groups)
          {
            students.AddRange(ConverterService.ToDtoStudentInLesson(studentGroup, ContextService.Now));
          }
          // Students are sorted by full name, and TotalStudent counts every collected entry
          // including repeats.
          item.StudentLesson = students.OrderBy(t => t.StudentFio.LongFio).ToList();
          item.TotalStudent = students.Count;
          dtoLessons.Add(item);
        }
        result.Lessons = dtoLessons;

        // Each per-student load row keeps a reference back to this shared education object.
        var education = new DtoSchoolClassEducationLoad{ IsClassMasterMode = eduOnly };
        var dtoLoads = new List<DtoStudentEducationLoad>();
        // Hours for all class students are fetched in one call and keyed by student id.
        var loadHours = LessonDao.GetForStudentsLite(studentsInClasses, ContextService.Now);
        foreach (var student in studentsInClasses)
        {
          var load = new DtoStudentEducationLoad
            {
              Load = education,
              Fio = student.Person.Fio.LongFio,
              IxmenexCode = student.IxmenexCode,
              StudentId = student.Id
            };
          // A student with no entry in the map keeps all hour totals at their initial values.
          if (loadHours.ContainsKey(student.Id))
            foreach (var slesson in loadHours[student.Id])
            {
              // Regular, consultation, exam-preparation, elective and individual lessons add to
              // HoursWithoutCircles and to their own total; circle hours only add to CircleHours.
              // Example: 3 regular hours and 2 circle hours give HoursWithoutCircles 3,
              // LessonHours 3, CircleHours 2. Any other lesson type is ignored.
              switch (slesson.LessonType)
              {
                case LessonType.Учебное:
                  load.HoursWithoutCircles += slesson.Hours;
                  load.LessonHours += slesson.Hours;
                  break;
                case LessonType.Консультация:
                case LessonType.ПодготовкаКЭкзамену:
                case LessonType.Факультатив:
                  load.HoursWithoutCircles += slesson.Hours;
                  load.OtherHours += slesson.Hours;
                  break;
                case LessonType.Индивидуальное:
                  load.HoursWithoutCircles += slesson.Hours;
                  load.IndHours += slesson.Hours;
                  break;
                case LessonType.Кружок:
                  load.CircleHours += slesson.Hours;
                  break;
              }
            }

          dtoLoads.Add(load);
        }
        education.EducationLoads = dtoLoads;
        // The class load limits are passed along so the client can compare each student's hours
        // against them.
        education.MaxLoad = sc.MaxLoad;
        education.MinLoad = sc.MinLoad;
        result.Education = education;

        
      }
      

      return result;
    }

    /// <summary>
    /// Проверяет является ли текущий пользователь классным руководителем для данного класса
    /// </summary>
    public bool IsCurrentUserClassMaster(long schoolClassId )
    {
      // A user without a linked worker can never be a class master.
      var worker = ContextService.CurrentUser.Worker;
      if (worker == null)
        return false;
      return SchoolClassDao.IsWorkerClassMaster(schoolClassId, worker.WorkerId);
    }

    /// <summary>
    /// Возвращает классы, в которых данный сотрудник является Клазным руководителем
    /// </summary>
    public IList<DtoSchoolClass> GetClassesByClassMaster(long workerId, long studyPlanId)
    {
        // Converts every class the worker leads in the given plan into a DTO; this method has no
        // privilege or transaction attribute of its own.
        return SchoolClassDao.GetClassesByClassMaster(
         workerId, studyPlanId).Select(t => t.ToDtoSchoolClass()).ToList();
    }
    /// <summary>
    /// Возвращает информацию о классе
    /// </summary>
    /// <param name="id">Идентификатор класса</param>
    /// <returns>Информация о классе</returns>
    [RequireAnyPrivilege("Call", Privilege.ViewDiaryList)]
    [Transaction(ReadOnly = true)]
    public DtoSchoolClass GetDtoSchoolClass(long id)
    {
      // Loads the class by id and converts it; there is no explicit missing-class branch here.
      var schoolClass = SchoolClassDao.Get(id);
      return schoolClass.ToDtoSchoolClass();
    }


    /// <summary>
    /// Сохраняет класс
    /// </summary>
    /// <param name="dto">Информация о классе</param>
    [RequireAnyPrivilege("Call",
      Privilege.UpdateSchoolClassEducationLoad,
      Privilege.UpdateSchoolClass,
      Privilege.UpdateSchoolClassGroup,
      Privilege.UpdateSchoolClassEducation)]
    [Audit("Сохранить класс", "'Id= '+[0].SchoolClassId")]
    [Transaction(ReadOnly = false)]
    public long SaveSchoolClass(DtoSchoolClassView dto)
    {
      // The stored class is compared with the DTO before any change so that an edit based on stale
      // data is rejected.
      SchoolClass sc = SchoolClassDao.Get(dto.SchoolClassId);

      if (sc == null)
      {
        // The message identifies the class by its number followed by its letter from the DTO.
        throw new ObjectDeletedException(string.Format("Класс '{0}' был удален за время редактирования", dto.Number + dto.Letter));
      }

      // Optimistic concurrency: a Version that differs from the one the client loaded means
      // someone else saved first.
      if (sc.Version != dto.Version)
      {
        throw new ObjectVersionException(string.Format("Класс '{0}' был изменен за время редактирования", dto.Number + dto.Letter));
      }
      // Class-master status is computed once and opens every editable section below, just like the
      // specific update privileges.
      var isClMaster = ContextService.CurrentUser.HasAnyPrivilege(Privilege.ViewClassByClassMaster) && IsCurrentUserClassMaster(sc.Id);
      if (ContextService.CurrentUser.HasAnyPrivilege(Privilege.UpdateSchoolClassEducationLoad) || isClMaster)
      {
        // Load limits and the study period type are changed only under the education-load
        // privilege or by the class master.
        sc.MaxLoad = dto.Education.MaxLoad;
        sc.MinLoad = dto.Education.MinLoad;
        if (dto.Properties != null)
          sc.StudyPeriodType = dto.Properties.StudyPeriodType;
      }
      // Groups are loaded regardless of privilege because SaveAll below always saves them, edited
      // or not.
      var studentGroups = StudentGroupDao.GetForClass(dto.SchoolClassId);
      if (ContextService.CurrentUser.HasAnyPrivilege(Privilege.UpdateSchoolClassGroup) || isClMaster)
        ProceedGroups(dto, sc, studentGroups);
      if (ContextService.CurrentUser.HasAnyPrivilege(Privilege.UpdateSchoolClass) || isClMaster)
      {
        DtoSchoolClassProperties props = dto.Properties;
        // A missing class master in the DTO clears the stored one; otherwise the worker is
        // reloaded by id.
        sc.ClassMaster = props.ClassMaster != null ? WorkerDao.Get(props.ClassMaster.WorkerId) : null;
        sc.ClassMasterType = props.ClassMasterType;
        sc.CorrectionType = props.CorrectionClassType;
        sc.EducationFormType = props.EducationFormType;
        sc.Compensatory = props.IsCompensatoryClass;
        sc.Language = props.Language;
        sc.Smena = props.SmenaType;
        sc.ClassProfileType = props.ClassProfileType;
      }
      //save all groups
      StudentGroupDao.SaveAll(studentGroups);
      // Groups are saved before the class, and the version returned is read from the class after
      // Save.
      SchoolClassDao.Save(sc);
      var auditMessage = sc.Text + sc.StudyPlan.StudyYear.YearNumber;
      AuditService.Save(AuditEventType.EditSchoolClass, auditMessage); 
      return sc.Version;
    }

    /// <summary>
    /// Reconciles the stored groups of a class with the groups sent from the client: groups missing
    /// from the DTO are deleted, the rest are matched and updated.
    /// </summary>
    private void ProceedGroups(DtoSchoolClassView dto, SchoolClass sc, IList<StudentGroup> studentGroups)
    {
      foreach (StudentGroup studentGroup in studentGroups)
      {
        // A stored group is deleted when no DTO group has its id; each deletion writes its own
        // audit entry.
        if (!dto.Groups.Groups.Any(students => students.Id == studentGroup.Id))
        {
          StudentGroupDao.Delete(studentGroup);
          AuditService.Save(AuditEventType.DeleteStudentGroup, string.Format("{0} {1} {2}", studentGroup.Text, studentGroup.SchoolClass.Text, studentGroup.SchoolClass.StudyPlan.StudyYear));
        }
      }
      // Matching uses ids when both sides are saved; if either id is -1, meaning not yet saved, it
      // falls back to the same class plus the same group name.
      Utils.ComparerDelegate<StudentGroup, DtoStudentGroupWithStudents> comparer =
        (studentGroup, dtoGroup) => studentGroup.Id != -1 && dtoGroup.Id != -1
                                     ? studentGroup.Id == dtoGroup.Id
                                     : studentGroup.SchoolClass.Id == dtoGroup.SchoolClass.Id && studentGroup.Text == dtoGroup.GroupName;
        // Stored groups, DTO groups and the comparer go to Utils.UpdateCollection, with applyDto
        // as the callback that copies one DTO group onto its entity.
        Utils.UpdateCollection(
          studentGroups, 
          dto.Groups.Groups, 
          comparer, 
          (obj, dtoObj) => applyDto(obj, dtoObj, sc));


    }
    /// <summary>
    /// Copies a DTO group onto an entity, syncs its student membership and writes the matching
    /// audit events.
    /// </summary>
    private void applyDto(StudentGroup obj, DtoStudentGroupWithStudents dtoObj, SchoolClass sc)
    {
      obj.IsDefault = dtoObj.IsDefault;
      obj.Text = dtoObj.GroupName;
      obj.SchoolClass = sc;
     
      // A missing membership collection is replaced with an empty list so the loops below can run.
      if (obj.StudentInClasses == null)
      {
        obj.StudentInClasses = new List<StudentInClass>();
      }
      // Iterating over a copy allows removing items from the real collection inside the loop
      // without invalidating the enumeration.
      foreach (StudentInClass studentInClass in new List<StudentInClass>(obj.StudentInClasses))
      {
        // Memberships whose student is not listed in the DTO are dropped from the group.
        if (!dtoObj.Students.Any(student => student.Id == studentInClass.Student.Id))
        {
          obj.StudentInClasses.Remove(studentInClass);
        }
      }
      // если изменения есть
      bool studentsChanged = false;
      foreach (var student in dtoObj.Students)
      {
        // Only students not already in the group are looked up; existing memberships are left as
        // they are.
        if (!obj.StudentInClasses.Any(inClass => inClass.Student.Id == student.Id))
        {
          // The student's record in this class at the current date is what gets added, not the
          // student itself.
          var sicFromClass = StudentInClassDao.GetForStudent(student.Id, sc.Id, ContextService.Now);
          if (sicFromClass == null)
          {
            // If the student has no record in the class at the current date, the whole save fails
            // as a concurrent-deletion error.
            throw new ObjectDeletedException(string.Format("{0} был удален за время редактирования", student));
          }
          studentsChanged = true;
          obj.StudentInClasses.Add(sicFromClass);
        }
      }

      // A DTO id of -1 marks a group created on the client, which gets an add event.
      if (dtoObj.Id == -1)
        AuditService.Save(AuditEventType.AddStudentGroup, string.Format("{0} {1} {2}", obj.Text, obj.SchoolClass.Text, obj.SchoolClass.StudyPlan.StudyYear));
      // Since Text was set from GroupName above, an existing group always gets an edit event,
      // while a new one gets it only when students were added.
      if (dtoObj.Id != -1 || dtoObj.GroupName != obj.Text || studentsChanged)
        AuditService.Save(AuditEventType.EditStudentGroup, string.Format("{0} {1} {2}", obj.Text, obj.SchoolClass.Text, obj.SchoolClass.StudyPlan.StudyYear));
    }

    /// <summary>
    /// Возвращает классы учебного плана отобранные по учебному году и отсортированные
    /// по названию классного руководителя и названию класса
    /// В случае, если дата задана, то будут высвечиваться классы с пустым годом
    /// </summary>
    /// <returns>Список учебных классов</returns>
    [RequireAnyPrivilege("Call", Privilege.ViewDiaryList)]
    [Transaction(ReadOnly = true)]
    public IList<DtoSchoolClass> GetSchoolClassesByDate(DateTime date)
    {
      // Loads class DTOs for the given date directly from the DAO.
      return SchoolClassDao.GetDtoListByDate(date);
    }

    /// <summary>
    /// Возвращает классы группированные по параллелям
    /// </summary>
    /// <param name="studyYearId">Идентификатор года</param>
    /// <returns>Классы, сгруппированные по параллелям</returns>
    [RequireAnyPrivilege("Call", Privilege.ViewSchoolClass)]
    [Transaction(ReadOnly = true)]
    public IList<DtoSchoolClassParallel> GetClassStructure(long studyYearId)
    {
      // The previous study year is found by year number minus one and is needed to project its
      // classes into this year.
      var studyYear = StudyYearDao.Get(studyYearId);
      var prevStudyYear = StudyYearDao.GetYearForNumber(studyYear.YearNumber - 1);
      
      // Display names for every class type come from the dictionary service and label the
      // parallels.
      var enm = DictionaryService.GetEnum<ClassType, ClassTypeEx>();
      var result = new Dictionary<ClassType, DtoSchoolClassParallel>();

      // Every class type gets a parallel entry, so parallels with no classes are still returned,
      // with empty lists.
      foreach (ClassType classType in Enum.GetValues(typeof(ClassType)))
        result.Add(classType, new DtoSchoolClassParallel(enm[classType]));

      // Classes are taken as of the previous year's end shifted back 16 days, the same shift
      // SaveNewSchoolClass applies to a new class period.
      var classes = SchoolClassDao.GetListByDate(ContextService.OuId, prevStudyYear.Period.EndDate.Value.AddDays(-16));
      foreach (SchoolClass schoolClass in classes) 
      {
        // The two final parallels are skipped because they have no following parallel.
        if (schoolClass.ClassType != ClassType.XIкласс && schoolClass.ClassType != ClassType.XIIкласс)
        {
          var cls = ConverterService.ToDtoNewSchoolClass(schoolClass);
          // Both the DTO type and the target key move up by one numeric step, which relies on
          // consecutive ClassType values; for example a previous-year class of one parallel
          // appears as a proposed new class in the next.
          cls.ClassType++;
          result[(ClassType) (((byte) schoolClass.ClassType) + 1)].SchoolClasses.Add(cls);
        }
      }
      var values = result.Values.ToList();
      // Dictionary order is not guaranteed, so the parallels are sorted by their numeric class
      // type.
      values.Sort((x, y) => ((int) x.ClassType.Key).CompareTo((int) y.ClassType.Key));
      return values;
    }

    /// <summary>
    /// Возвращает классы ОУ
    /// </summary>
    /// <returns>Список учебных классов</returns>
    [RequireAnyPrivilege("", Privilege.ViewDiaryList)]
    [Transaction(ReadOnly = true)]
    public IList<DtoSchoolClass> GetSchoolClasses()
    {
      // Uses the study plan and date from ContextService.
      return GetSchoolClasses(ContextService.StudyPlanId, ContextService.Now);
    }

    /// <summary>
    /// Возвращает список класскомплектов
    /// </summary>
    [Transaction(ReadOnly = true)]
    [RequireAnyPrivilege("", Privilege.ViewDiaryList)]
    public IList<DtoClassComplect> GetClassComplectList()
    {
      // Fetches complects in the current plan for the whole range of class types from IклассСпец
      // to XIIкласс.
      return
        ClassComplectDao.Get(ContextService.StudyPlanId, ClassType.IклассСпец, ClassType.XIIкласс)
                        .Select(t => t.ToDto())
                        .ToList();
    }

    /// <summary>
    /// Удаляет класскомплект из базы
    /// </summary>
    [RequireAnyPrivilege("Call", Privilege.DeleteClassComplect)]
    [Audit("Удалить класс-комплект", "'Id = '+[0]")]
    [Transaction(ReadOnly = false)]
    public void RemoveClassComplect(long id)
    {
      // A missing complect is reported as deleted during editing.
      ClassComplect cc = ClassComplectDao.Get(id);
      if (cc == null)
        throw new ObjectDeletedException("Класс комплект был удален за время редактирования");
      // Member links are cleared and saved before the complect is deleted, so the classes
      // themselves stay and only the grouping goes away.
      cc.Classes.Clear();
      ClassComplectDao.Save(cc);
      ClassComplectDao.Delete(cc);
      // Пишем в лог
      var auditMessage = cc.Text + cc.StudyPlan.StudyYear.YearNumber;
      // The audit uses the school-class delete event type with the complect text and year number.
      AuditService.Save(AuditEventType.DeleteSchoolClass, auditMessage);
    }

    /// <summary>
    /// Загружает данные для грида классов, доступных для аттестации
    /// </summary>
    [RequireAnyPrivilege("Call", Privilege.ViewDiaryList, Privilege.ViewClassByClassMaster)]
    [Transaction(ReadOnly = true)]
    public IList<DtoSchoolClassPad> GetSchoolClassesForPad(long studyPlanId, DateTime date)
    {
      // Without ViewDiaryList the user sees only classes they lead; a user with no linked worker
      // gets an empty list.
      if (!ContextService.CurrentUser.HasAnyPrivilege(new Privilege[] {Privilege.ViewDiaryList}))
      {
        if (ContextService.CurrentUser.Worker != null)
        {
          return SchoolClassDao.GetClassListForPadForClassMaster(studyPlanId, date,
                                                                 ContextService.CurrentUser.Worker.WorkerId);
        }
        else
        {
          return new List<DtoSchoolClassPad>();
        }
      }
      else
      {
        return SchoolClassDao.GetClassListForPad(studyPlanId, date);
      }
    }

    /// <summary>
    /// Cохраняет класс комплект в базу
    /// </summary>
    [RequireAnyPrivilege("Call", Privilege.UpdateClassComplect)]
    [Transaction(ReadOnly = false)]
    [Audit("Сохранить класс-комплект", "")]
    public void SaveClassComplect(DtoClassComplect dto)
    {
      // A null DTO is ignored instead of throwing.
      if (dto == null)
        return;
      // Validation runs before any lookup, so an invalid DTO fails without touching stored data.
      Validate(ClassComplectValidator, dto);
      // An id of -1 creates a new complect; any other id must exist or the call fails as a
      // concurrent deletion.
      var classComplect = GetStuderObject(dto.Id, ClassComplectDao, true);
      classComplect.UpdateFromDto(dto);
      // Membership is rebuilt from scratch from the DTO, so any class not listed there is removed
      // from the complect.
      classComplect.Classes = new List<SchoolClass>();

      // A new complect takes the current study plan; an existing one keeps its plan.
      if (classComplect.StudyPlan == null)
      {
        classComplect.StudyPlan = StudyPlanDao.Get(ContextService.StudyPlanId);
      }
      // Version mismatch means the complect was saved by someone else after the client loaded it.
      if (classComplect.Version != dto.Version)
        throw new IxmenexException("Класс-комплект был изменен за время редактирования");

      foreach (DtoSchoolClass dtoClass in dto.DtoSchoolClasses)
      {
        // createNew is false, so a class with id -1 comes back null and is rejected as unsaved.
        SchoolClass schoolClass = GetStuderObject(dtoClass.SchoolClassId, SchoolClassDao, false);
        if (schoolClass == null)
          throw new IxmenexException("Нельзя причислить к класс-комплекту несохраненные классы");
        classComplect.Classes.Add(schoolClass);
      }
      // A class may join only if it is in no complect or already in this one.
      if(!ClassComplectDao.AllClassesUnboundOrFromComplect(dto.DtoSchoolClasses, dto.Id))
        throw new ServerValidationException("Нельзя причислить к класс-комплекту классы, состоящие в других класс-комплектах");
      var auditMessage = classComplect.Text + classComplect.StudyPlan.StudyYear.YearNumber;
      // The add or edit event is chosen by whether the complect is still unsaved at this point.
      if (classComplect.Id == -1)
      {
        AuditService.Save(AuditEventType.AddSchoolClass, auditMessage);
      }
      else
      {
        AuditService.Save(AuditEventType.EditSchoolClass, auditMessage); 
      }
      ClassComplectDao.Save(classComplect);
    }


    /// <summary>
    /// Удаляет все привязки в спавочниках для класса
    /// </summary>
    private void CloseSchoolClass(long id)
    {
      // Closes a class that cannot be deleted by rewriting its period instead of removing the row.
      var sch = SchoolClassDao.Get(id);
      // The begin date is set a few seconds after now and the end date a few minutes before, so
      // the period ends before it begins.
      sch.Period.BeginDate = DateTime.Now.AddSeconds(5);
      sch.Period.EndDate = DateTime.Now.AddMinutes(-5);
      SchoolClassDao.Save(sch);
    }

    /// <summary>
    /// Получает объект типа T с заданным id, если id = -1 создает объект (если createNew = True, иначе null), иначе бросает сообщение об удалении объекта
    /// </summary>
    private static T GetStuderObject<T>(long id, IBaseDao<T> dao, bool createNew) where T : StuderObject, new()
    {
      // Returns the stored object, a new instance, or null; an id of -1 means the object was never
      // saved.
      if (id != -1)
      {
        var result = dao.Get(id);
        if (result == null) throw new ObjectDeletedException("Объект удален за время редактирования");
        return result;
      }
      return createNew ? new T() : null;
    }

    /// <summary>
    /// Counts day classes without correction in the range, treating each qualifying complect as one
    /// unit instead of its member classes.
    /// </summary>
    public long GetClassesAndComplectsCountWithOutCorrByRange(long studyPlanId, ClassType min, ClassType max)
    {
      IList<ClassComplect> complects = ClassComplectDao.Get(studyPlanId, min, max);

      IList<SchoolClass> allClasses = SchoolClassDao.GetDayClassesWithoutCorrection(studyPlanId, min, max);

      // With no complects the answer is just the number of classes.
      if (complects.Count == 0)
      {
        return allClasses.Count;
      }

      ISet allClassesSet = new ListSet((ICollection) allClasses);

      ISet classesFromComplects = new ListSet();

      var complectsCount = 0;
      foreach (ClassComplect complect in complects)
      {
        var classesFromComplect = complect.Classes;
        if (classesFromComplect.Count > 0)
        {
          // A complect qualifies by its first class only: that class must have no correction type
          // and day education form.
          if (!classesFromComplect[0].CorrectionType.HasValue && classesFromComplect[0].EducationFormType == EducationFormType.Дневная)
          {
            complectsCount++;
            classesFromComplects.AddAll((ICollection) classesFromComplect);
          }
          
        }
      }

      // Example: 5 classes, one qualifying complect holding 2 of them, gives 5 - 2 + 1 = 4.
      var diff = allClassesSet.Minus(classesFromComplects);
      return diff.Count + complectsCount;
    }

    /// <summary>
    /// Same counting as above, but over day classes with correction and with complects qualified
    /// only by the first class's day education form.
    /// </summary>
    public long GetClassesAndComplectsCountByRange(long studyPlanId, ClassType min, ClassType max)
    {
      IList<ClassComplect> complects = ClassComplectDao.Get(studyPlanId, min, max);

      

      if (complects.Count == 0)
      {
        // Without complects the class count is returned directly.
        return SchoolClassDao.GetDayClassesWithCorrection(studyPlanId, min, max).Count;
      }
      
      IList<SchoolClass> allClasses = SchoolClassDao.GetDayClassesWithCorrection(studyPlanId, min, max);
      ISet classesFromComplects = new ListSet();

      var complectsCount = 0;
      foreach (ClassComplect complect in complects)
      {
        var classesFromComplect = complect.Classes;
        if (classesFromComplect.Count > 0 && (classesFromComplect[0].EducationFormType == EducationFormType.Дневная))
        {
          complectsCount++;
          classesFromComplects.AddAll((ICollection) classesFromComplect);
        }
      }

      ISet allClassesSet = new ListSet((ICollection) allClasses);
      // Classes inside qualifying complects are removed from the set, and each such complect adds
      // one back.
      var diff = allClassesSet.Minus(classesFromComplects);
      
      return diff.Count + complectsCount;
    }

    [RequireAnyPrivilege("Call", Privilege.UpdateClassComplect)]
    [Audit("Добавить класс в класс-комплект", "")]
    [Transaction(ReadOnly = false)]
    public string AddClassToClassComplect(long schoolClassId, long classComplectId)
    {
      // Returns a message string when the class cannot be added and null on success.
      SchoolClass schoolClass = SchoolClassDao.Get(schoolClassId);
      ClassComplect classComplect = ClassComplectDao.Get(classComplectId);
      // Adding a class that is already a member returns a message and changes nothing.
      if (classComplect.Classes.Contains(schoolClass))
      {
        return String.Format("Класс '{0}' уже находится в класс-комплекте '{1}'", schoolClass.Text,
                          classComplect.Text);
      }
      bool eveningFound = false;
      bool commonFound = false;
      bool corrFound = false;
      bool notCorrFound = false;

      // The delegate collects which kinds of classes occur across the candidate and all current
      // members.
      Action<SchoolClass> noteClassKinds = delegate(SchoolClass cl)
                                             {
                                               // Evening, family education and external study all
                                               // count as the evening kind.
                                               eveningFound = eveningFound ||
                                                              (cl.EducationFormType == EducationFormType.Вечерняя ||
                                                               cl.EducationFormType ==
                                                               EducationFormType.СемейноеОбразование ||
                                                               cl.EducationFormType == EducationFormType.Экстернат);

                                               commonFound = commonFound ||
                                                              cl.EducationFormType == EducationFormType.Дневная;

                                               corrFound = corrFound || cl.CorrectionType != null;
                                               notCorrFound = notCorrFound || (cl.CorrectionType == null);
                                             };
      noteClassKinds(schoolClass);
      foreach (var memberClass in classComplect.Classes)
      {
        noteClassKinds(memberClass);
      }
      // Rejected when the result would mix correction with non-correction classes, or evening-kind
      // with day classes. Example: a correction class added to a complect of ordinary day classes
      // sets both correction flags and is refused.
      if ((corrFound && notCorrFound != false) || (eveningFound && commonFound != false))
        return String.Format("Класс '{0}' не может находится в класс-комплекте '{1}', так как в класс-комплекте не могут одновременно находиться вечерние, общеобразовательные и коррекционные классы", schoolClass.Text,
                          classComplect.Text);

      // The class is added and the complect saved only after all members passed the mixing check.
      classComplect.Classes.Add(schoolClass);
      ClassComplectDao.Save(classComplect);
      // Пишем в лог
      var auditMessage = classComplect.Text + classComplect.StudyPlan.StudyYear.YearNumber;
      AuditService.Save(AuditEventType.EditSchoolClass, auditMessage);
      // Null signals success to the caller; every refusal returns a non-null message.
      return null;

    }
    #endregion
  }
}
