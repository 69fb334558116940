/*
 * Manages the study plans of the current OU: the yearly frame plan (StudyPlan), the class plans
 * (StudyPlanForClass) under it, their subject hours and the lessons inside those hours. Most calls
 * read the OU, the study year and the frame plan id from ContextService, so the session context
 * must be set before any method runs. Get can create a missing frame plan on a Secondary server.
 * Writes go through the DAOs inside declarative transactions, and each change records an
 * AuditService event. Save and SaveLesson apply client DTOs to freshly loaded entities, merging
 * the nested hour, lesson and group collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Contracts;
using Contracts.Attributes;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.SchoolClass;
using Contracts.DTO.StudyPlan;
using Contracts.Exceptions;
using Contracts.Services;
using Contracts.Utils;
using DB.Dao.Interfaces;
using DB.Objects;
using DB.Services.Interfaces;
using Spring.Transaction.Interceptor;

namespace Server.Services
{
	/// <summary>
	/// Реализация сервиса управления учебными планами
	/// </summary>
	public class StudyPlanService : BaseService, IStudyPlanService
	{
		/// <summary>
		/// Monitor held for the whole of Save. Two saves through this service instance therefore
		/// cannot both pass the version check before either of them increments Version.
		/// </summary>
		private readonly object studyPlanLock = new object();

		/// <summary>
		/// конвертор DAO<->DTO
		/// </summary>
		public IConverterService ConverterService { private get; set; }

		/// <summary>
		/// Сервис доступа к справочникам
		/// </summary>
		public IDictionaryService DictionaryService { private get; set; }

		/// <summary>
		/// Dao для работы с типами параллелей федерального учебного плана
		/// </summary>
		public IClassTypeInFederalPlanDao ClassTypeInFederalPlanDao { private get; set; }

		/// <summary>
		/// Dao для работы с федеральным учебным планом
		/// </summary>
		public IFederalPlanDao FederalPlanDao { private get; set; }

		/// <summary>
		/// Dao для работы с УКП (Учебно-консультационные пункты)
		/// </summary>
		public IUkpDao UkpDao { private get; set; }

		/// <summary>
		/// Dao для работы с классами
		/// </summary>
		public ISchoolClassDao SchoolClassDao { private get; set; }

		/// <summary>
		/// Dao для работы с дисциплинами
		/// </summary>
		public ISubjectDao SubjectDao { private get; set; }

		/// <summary>
		/// Dao для работы с сотрудниками ОО
		/// </summary>
		public IWorkerDao WorkerDao { private get; set; }

		/// <summary>
		/// Dao для работы с часами дисциплин
		/// </summary>
		public ISubjectHoursDao SubjectHoursDao { private get; set; }

		/// <summary>
		/// Dao для работы с группами учащихся
		/// </summary>
		public IStudentGroupDao StudentGroupDao { private get; set; }

		/// <summary>
		/// Dao для работы с учебными планами классов
		/// </summary>
		public IStudyPlanForClassDao StudyPlanForClassDao { private get; set; }

		/// <summary>
		/// Сервис контекста сессии приложения
		/// </summary>
		public IContextService ContextService { private get; set; }

		/// <summary>
		/// Dao для работы с рамочными учебными планами
		/// </summary>
		public IStudyPlanDao StudyPlanDao { private get; set; }

		/// <summary>
		/// Dao для работы с учебными годами
		/// </summary>
		public IStudyYearDao StudyYearDao { private get; set; }

		/// <summary>
		/// Dao для работы с занятиями элемента учебного плана
		/// </summary>
		public ILessonDao LessonDao { private get; set; }

		/// <summary>
		/// Сервис аудита
		/// </summary>
		public IAuditService AuditService { private get; set; }

		/// <summary>
		/// Сервис работы с ОО
		/// </summary>
		public IOuService OuService { private get; set; }

		/// <summary>
		/// Dao для работы с ОО
		/// </summary>
		public IOuDao OuDao { private get; set; }

		/// <summary>
		/// получение списка доступных учебных планов классов текущей ОО
		/// </summary>
		/// <returns> список доступных учебных планов классов текущей ОО</returns>
		[RequireAnyPrivilege("", Privilege.LoadPlan)]
		[TransactionAttribute(ReadOnly = true)]
		public IList<DtoStudyPlanForClassPad> GetStudyPlans()
		{
			// Uses the study year from the session context, so the result follows whichever year
			// the session has selected.
			return GetStudyPlansForClasses(ContextService.StudyYearId);
		}


		/// <summary>
		/// получение списка доступных учебных планов классов текущей ОО для учебного года
		/// </summary>
		/// <param name="studyYearId">id учебного года</param>
		/// <returns> список доступных учебных планов классов текущей ОО</returns>
		[TransactionAttribute(ReadOnly = true)]
		[RequireAnyPrivilege("", Privilege.LoadPlan)]
		public IList<DtoStudyPlanForClassPad> GetStudyPlansForClasses(long studyYearId)
		{
			// Get may create the frame plan when it is missing on a Secondary server. A null
			// result returns null, not an empty list, so callers must handle both.
			DtoStudyPlan studyPlan = Get(ContextService.OuId, studyYearId);
			if (studyPlan == null) return null;

			// Each class plan of the frame plan becomes a pad DTO. ToList materializes the
			// projection so the caller receives a concrete list.
			return StudyPlanForClassDao.GetStudyPlans(studyPlan.Id).Select(t=> ConverterService.ToDtoStudyPlanForClassPad(t)).ToList();
		}

		/// <summary>
		/// получение списка доступных часов для учебного план класса
		/// </summary>
		/// <param name="studyPlanForClassId">id учебного плана класса</param>
		/// <returns> список часов по дисциплинам учебного плана класса</returns>
		[TransactionAttribute(ReadOnly = true)]
		[RequireAnyPrivilege("", Privilege.LoadPlan)]
		public IList<DtoSubjectHours> GetSubjHoursForPlan(long studyPlanForClassId)
		{
			// Delegates straight to the DAO, which already returns the hours as DTOs.
			return StudyPlanForClassDao.GetSubjHoursList(studyPlanForClassId);
		}

		/// <summary>
		/// Скопировать план класса
		/// </summary>
		/// <param name="studyPlanForClassId">Id копируемого плана</param>
		[TransactionAttribute(ReadOnly = false)]
		[RequireAnyPrivilege("", Privilege.LoadPlan)]
		[Audit("Скопировать учебный план", "'Id = '+[0]")]
		public void CopyPlan(long studyPlanForClassId)
		{
			// The source plan must exist; an unknown id is rejected before anything is written.
			StudyPlanForClass studyPlanForClass = StudyPlanForClassDao.Get(studyPlanForClassId);
			if (studyPlanForClass == null)
			{
				throw new IxmenexException("Попытка скопировать несуществующий учебный план");
			}

			// The copy is attached to the frame plan from the session context, not to the source's
			// frame plan, so a plan from another year lands in the current one. Text and ShortText
			// are copied unchanged, so the copy carries the same name.
			var newPlan = new StudyPlanForClass
			{
				Text = studyPlanForClass.Text,
				StudyPlan = StudyPlanDao.Get(ContextService.StudyPlanId),
				ShortText = studyPlanForClass.ShortText,
				IsFiveDaysWeek = studyPlanForClass.IsFiveDaysWeek,
				ClassTypeInFederalPlan = studyPlanForClass.ClassTypeInFederalPlan,
				ClassType = studyPlanForClass.ClassType
			};

			// The new plan is saved first so the hours created below can reference it.
			StudyPlanForClassDao.Save(newPlan);
			// The source hours are read as DTOs and rebuilt into new SubjectHours entities.
			// UpdateFromDto fills their values, and StudyPlan is then repointed at the copy so the
			// source's rows are left untouched.
			IList<DtoSubjectHours> dtoSubjectHourses = StudyPlanForClassDao.GetSubjHoursList(studyPlanForClass.Id);
			foreach (DtoSubjectHours dtoSubjectHours in dtoSubjectHourses)
			{
				var hours = new SubjectHours();
				hours.UpdateFromDto(dtoSubjectHours);
				hours.StudyPlan = newPlan;
				SubjectHoursDao.Save(hours);
			}
		}

		/// <summary>
		/// Создать учебный план
		/// </summary>
		/// <param name="studyPlan">Параметры создаваемого плана</param>
		[TransactionAttribute(ReadOnly = false)]
		[Audit("Создать учебный план", "")]
		[RequireAnyPrivilege("", Privilege.LoadPlan)]
		public void CreateStudyPlanForClass(DtoAddStudyPlan studyPlan)
		{
			// A null request is ignored silently, while a request without a parallel is rejected
			// with an exception.
			if (studyPlan == null)
			{
				return;
			}

			if (studyPlan.ClassType == null)
			{
				throw new IxmenexException("Не могу создать учебный план, поскольку параллель не указана");
			}
			// ClassTypeInFederalPlan is looked up by the chosen federal plan id and the parallel.
			// The week-mode limits read in GetStudyPlanForClass and the default hours created
			// below both come from it. ShortText starts as null.
			var newPlan = new StudyPlanForClass
			                       	{
			                       		Text = studyPlan.Name,
			                       		StudyPlan = StudyPlanDao.Get(ContextService.StudyPlanId),
			                       		ShortText = null,
			                       		IsFiveDaysWeek = studyPlan.IsFiveDay,
			                       		ClassType = studyPlan.ClassType.Value,
			                       		ClassTypeInFederalPlan = ClassTypeInFederalPlanDao.Get(studyPlan.IdFederalPlan, studyPlan.ClassType.Value),
			                       	};

			StudyPlanForClassDao.Save(newPlan);
			// The remark is the plan text followed by the year number of its frame plan's study
			// year; the same format is used by delete, rename and save.
			string remark = String.Format("{0} {1}", newPlan.Text, newPlan.StudyPlan.StudyYear.YearNumber);
			AuditService.Save(AuditEventType.CreateStudyPlan, remark);

			// создаем часы по ФУП
			IEnumerable<SubjectHours> hours = FederalPlanDao.GetGroupInFederalPlan(newPlan.ClassTypeInFederalPlan.Id)
				.Select(plan => new SubjectHours
				                	{
				                		HoursFederal = plan.MinFederalHours,
				                		HoursRegional = plan.MinRegionalHours,
				                		HoursOu = 0,
				                		StudyPlan = newPlan,
										GroupSubject = plan.GroupSubject
				                	});
			// The lazy Select yields one SubjectHours per group subject of the federal plan for
			// this parallel. Each starts with the minimum federal and regional hours and zero OU
			// hours, and SaveAll enumerates and persists them.
			SubjectHoursDao.SaveAll(hours);
		}

		/// <summary>
		/// Удалить учебный план
		/// </summary>
		/// <param name="studyPlanForClassId">Id удаляемого плана</param>
		/// <returns>
		/// true - в случае успешного удаления,
		/// false - в случае ошибки удаления (план уже содержит данные другого документа).
		/// </returns>
		[TransactionAttribute(ReadOnly = false)]
		[RequireAnyPrivilege("", Privilege.LoadPlan)]
		[Audit("Удалить учебный план", "'Id = '+[0]")]
		public bool DeleteStudyPlan(long studyPlanForClassId)
		{
			// A foreign key violation from the database becomes false, so the caller learns the
			// plan is still referenced by other data. Any other ADO error propagates.
			try
			{
				// The plan is loaded before deletion so its text and year are still available for
				// the audit remark.
				StudyPlanForClass studyPlan = StudyPlanForClassDao.Get(studyPlanForClassId);
				StudyPlanForClassDao.Delete(studyPlanForClassId);
				string remark = String.Format("{0} {1}", studyPlan.Text, studyPlan.StudyPlan.StudyYear.YearNumber);
				AuditService.Save(AuditEventType.DeleteStudyPlan, remark);
				return true;
			}
			catch (NHibernate.ADOException ex)
			{
				// The check matches the inner exception's message text, so it depends on the
				// wording the database driver reports.
				if (ex.InnerException != null
					&& ex.InnerException.Message.Contains("violation of FOREIGN KEY"))
				{
					// поймали ошибку - учебный план не был удален из-за связанных данных
					return false;
				}
				// A bare throw keeps the original stack trace.
				throw;
			}
		}

		/// <summary>
		/// Переименовать учебный план
		/// </summary>
		/// <param name="id">Id плана</param>
		/// <param name="name">Новое наименование плана</param>
		[RequireAnyPrivilege("", Privilege.LoadPlan)]
		[Audit("Переименовать учебный план", "'Id = '+[0]+'NewName = '+[1]")]
		[TransactionAttribute(ReadOnly = false)]
		public void RenameStudyPlan(long id, string name)
		{
			// Null, empty or whitespace-only names are ignored without error; otherwise the
			// trimmed name is stored, so " 5A " becomes "5A".
			if (name == null || name.Trim() == string.Empty)
			{
				return;
			}
			name = name.Trim();
			StudyPlanForClass studyPlanForClass = StudyPlanForClassDao.Get(id);
			if (studyPlanForClass == null)
			{
				throw new IxmenexException("Учебный план не найден");
			}
			studyPlanForClass.Text = name;
			// The audit remark below is built after the change, so it carries the new name.
			StudyPlanForClassDao.Save(studyPlanForClass);
			string remark = String.Format("{0} {1}", studyPlanForClass.Text, studyPlanForClass.StudyPlan.StudyYear.YearNumber);
			AuditService.Save(AuditEventType.StudyPlanEdit, remark);
		}

		/// <summary>
		/// Получение учебного плана класса
		/// </summary>
		/// <param name="studyPlanForClassId">Id учебного плана</param>
		/// <returns>учебный план класса</returns>
		[TransactionAttribute(ReadOnly = true)]
		[RequireAnyPrivilege("", Privilege.LoadPlan)]
		public DtoStudyPlanForClass GetStudyPlanForClass(long studyPlanForClassId)
		{
			// Builds the editing DTO. Version is copied so that Save can later detect edits made
			// by someone else in between.
			var result = new DtoStudyPlanForClass(studyPlanForClassId);
			StudyPlanForClass studyPlanForClass = StudyPlanForClassDao.Get(studyPlanForClassId);
			result.Version = studyPlanForClass.Version;
			result.ClassType = studyPlanForClass.ClassType;
			result.Text = studyPlanForClass.Text;
			// The limits depend on the week mode. A five-day plan takes MaxHours5Days and
			// SchoolComponent5Days from its federal parallel; otherwise the 6-day values are used.
			result.MaxHours = studyPlanForClass.IsFiveDaysWeek ? studyPlanForClass.ClassTypeInFederalPlan.MaxHours5Days : studyPlanForClass.ClassTypeInFederalPlan.MaxHours6Days;
			result.MaxOuHours = studyPlanForClass.IsFiveDaysWeek
									? studyPlanForClass.ClassTypeInFederalPlan.SchoolComponent5Days
									: studyPlanForClass.ClassTypeInFederalPlan.SchoolComponent6Days;

			// формируем список часов по дисциплинам
			var list = new List<SubjectHours>(studyPlanForClass.SubjectHourses);
			// Each hours entry is converted and enriched with its federal and regional limits from
			// SubjectHoursDao. The entity collection is first copied into a List so ConvertAll can
			// be used.
			result.Hours = list.ConvertAll(input =>
												{
													DtoSubjectHours output = input.ToDtoSubjectHours();
													output.MaxFederalHours = GetFederalHours(studyPlanForClassId, input.GroupSubject);
													output.MaxRegionalHours = GetRegionalHours(studyPlanForClassId, input.GroupSubject);
													output.Lessons =
														new List<Lesson>(input.Lessons).ConvertAll(
															lesson =>
															{
																// Each lesson DTO's SubjectHours points back to its
																// parent hours DTO, so the client can navigate from
																// a lesson to its hours.
																DtoLessonInStudyPlan dtoLesson = lesson.ToDtoLessonInStudyPlan();
																dtoLesson.SubjectHours = output;
																return dtoLesson;
															});
													return output;
												});

			return result;
		}

		/// <summary>
		/// Получить федеральные часы по данной дисциплине
		/// </summary>
		/// <param name="studyPlanForClassId">План класса</param>
		/// <param name="groupSubject">Дисциплина</param>
		/// <returns>Часы по федеральному учебному плану</returns>
		[TransactionAttribute(ReadOnly = true)]
		[RequireAnyPrivilege("", Privilege.LoadPlan)]
		public double GetFederalHours(long studyPlanForClassId, GroupSubject groupSubject)
		{
			// Passes through to SubjectHoursDao; GetStudyPlanForClass calls it for every hours
			// entry to fill MaxFederalHours.
			return SubjectHoursDao.GetFederalHours(studyPlanForClassId, groupSubject);
		}

		/// <summary>
		/// Получить региональные часы по данной дисциплине
		/// </summary>
		/// <param name="studyPlanForClassId">План класса</param>
		/// <param name="groupSubject">Дисциплина</param>
		/// <returns>Часы по региональному компоненту</returns>
		[TransactionAttribute(ReadOnly = true)]
		[RequireAnyPrivilege("", Privilege.LoadPlan)]
		public double GetRegionalHours(long studyPlanForClassId, GroupSubject groupSubject)
		{
			// Passes through to SubjectHoursDao; GetStudyPlanForClass calls it for every hours
			// entry to fill MaxRegionalHours.
			return SubjectHoursDao.GetRegionalHours(studyPlanForClassId, groupSubject);
		}

		/// <summary>
		/// Сохранение учебного плана класса
		/// </summary>
		/// <param name="dtoPlan">Учебный план класса</param>
		/// <returns> версия плана класса </returns>
		[Audit("Сохранить учебный план", "'План= '+[0].Text")]
		[Transaction]
		[RequireAnyPrivilege("", Privilege.SavePlan)]
		public long Save(DtoStudyPlanForClass dtoPlan)
		{
			lock (studyPlanLock)
			{
				// Reloads the stored plan so it can be compared with the state the client edited.
				StudyPlanForClass plan = StudyPlanForClassDao.Get(dtoPlan.Id);

				if (plan == null)
				{
					throw new ObjectDeletedException(string.Format("Учебный план '{0}' был удален за время редактирования", dtoPlan.Text));
				}
				// Optimistic concurrency check: dtoPlan.Version must equal the stored Version. For
				// example, two clients both load version 3; the first save stores 4, the second
				// still sends 3 and gets ObjectVersionException.
				if (plan.Version != dtoPlan.Version)
				{
					throw new ObjectVersionException(string.Format("Учебный план '{0}' был изменен за время редактирования", dtoPlan.Text));
				}

				// Without EditPlan, only the version bump and the audit below happen. In that case
				// the hours, lessons and new groups in the DTO are ignored.
				if (ContextService.HasPrivilege(Privilege.EditPlan))
				{
					// Maps the ids of groups created in this call to their entities. Lessons that
					// reference a new group then reuse the saved object instead of loading it
					// again.
					var groups = new Dictionary<long, StudentGroup>();

					foreach (var dtoGroup in dtoPlan.NewGroups)
					{
						var group = new StudentGroup
						            	{
						            		IsDefault = false,
						            		SchoolClass = SchoolClassDao.Get(dtoGroup.SchoolClassId),
						            		Text = dtoGroup.Text
						            	};
						StudentGroupDao.Save(group);
						// The generated id is written back into the DTO, so the DTO and the map
						// key agree.
						dtoGroup.Id = group.Id;
						if (!groups.ContainsKey(group.Id))
							groups.Add(group.Id, group);
					}

					// UpdateCollection merges the DTO hours into the plan's entities, and the
					// delegate copies the values of each one. For lessons, the delegate applies
					// the scalar fields and groups. The two extra lambdas save AddLesson and
					// DeleteLesson audit events, built from the plan text, the subject's short
					// text and the year number.
					plan.SubjectHourses.UpdateCollection(dtoPlan.Hours,
					                                     delegate(SubjectHours hours, DtoSubjectHours dtoHours)
					                                     	{
					                                     		hours.UpdateFromDto(dtoHours);

					                                     		hours.Lessons.UpdateCollection(dtoHours.Lessons,
					                                     		                               delegate(Lesson lesson, DtoLessonInStudyPlan dtoLesson)
					                                     		                               	{
					                                     		                               		applyProps(lesson, dtoLesson, hours);
					                                     		                               		proceedGroups(lesson, dtoLesson, groups);
					                                     		                               	},
					                                     		                               dtoLesson =>
																										AuditService.Save(AuditEventType.AddLesson, String.Format("{0} {1} {2}",
																										  plan.Text, dtoLesson.Subject.ShortText, plan.StudyPlan.StudyYear.YearNumber)),
					                                     		                               dtoLesson =>
																										AuditService.Save(AuditEventType.DeleteLesson, String.Format("{0} {1} {2}",
																										  plan.Text, dtoLesson.Subject.ShortText, plan.StudyPlan.StudyYear.YearNumber)));
					                                     	});
				}

				// Version is incremented on every successful save, even when only the version
				// changed, so any other client's copy becomes stale.
				plan.Version++;
				StudyPlanForClassDao.Save(plan);
				string remark = String.Format("{0} {1}", plan.Text, plan.StudyPlan.StudyYear.YearNumber);
				AuditService.Save(AuditEventType.StudyPlanEdit, remark);
				// The caller must send this new version with its next Save.
				return plan.Version;
			}
		}

		/// <summary>
		/// Resolves each group of the lesson DTO. Groups created earlier in the same Save are taken
		/// from the map; all others are loaded from StudentGroupDao by id.
		/// </summary>
		private void proceedGroups(Lesson lesson, DtoLessonInStudyPlan dtoLesson,
		                           IDictionary<long, StudentGroup> groups)
		{
			lesson.Groups.UpdateIndependentObjectsCollection(dtoLesson.Groups,
			                                                 dtoGrp =>
			                                                 	{
					                                         		if (!groups.ContainsKey(dtoGrp.Id))
					                                         			return StudentGroupDao.Get(dtoGrp.Id);

					                                         		return groups[dtoGrp.Id];
			                                                 	});
		}

		/// <summary>
		/// Copies the scalar lesson fields and reloads referenced entities by id. Save and
		/// SaveLesson both use it, so the rules here apply to both.
		/// </summary>
		private void applyProps(Lesson lesson, DtoLessonInStudyPlan dtoLesson, SubjectHours hours)
		{
			lesson.AdvancedLearning = dtoLesson.AdvancedLearning;
			lesson.AdvLearningType = dtoLesson.Profile;
			lesson.Tariff = dtoLesson.Tariff;
			// A null Teacher keeps the lesson's current teacher; it is not cleared.
			if (dtoLesson.Teacher != null)
			{
				lesson.Teacher = WorkerDao.Get(dtoLesson.Teacher.WorkerId);
			}

			// Subject is always reloaded by id, so the DTO must carry a Subject.
			lesson.Subject = SubjectDao.Get(dtoLesson.Subject.Id);
			// LessonType is nullable in the DTO, so it is asserted here before .Value is read
			// below.
			KAssert.IsNotNull(dtoLesson.LessonType, "тип занятия должен быть задан");
			

			lesson.LessonType = dtoLesson.LessonType.Value;
			// Links the lesson to the given hours entry, which in SaveLesson can differ from the
			// one it had before.
			lesson.SubjectHours = hours;
		
		}

		/// <summary>
		/// Получение рамочного учебного плана
		/// </summary>
		/// <param name="ouId">Id ou</param>
		/// <param name="studyYearId">Id учебного года</param>
		[Transaction]
		public DtoStudyPlan Get(Int64 ouId, Int64 studyYearId)
		{
			var studyPlan = StudyPlanDao.Get(ouId, studyYearId);
			// получение учебного плана и возможно создание рамочного учебного плана для ОО
			if (studyPlan == null && ContextService.ServerType == ApplicationServerType.Secondary)
			{
				// Only on a Secondary server is a missing frame plan created for the OU and the
				// year; on other servers a null plan goes to the converter unchanged.
				studyPlan = new StudyPlan
				            	{
				            		Ou = OuDao.Get(ouId),
				            		StudyYear = StudyYearDao.Get(studyYearId)
				            	};
				StudyPlanDao.CreateStudyPlan(studyPlan);
				// Read again after creation so the returned entity is the one the DAO now finds
				// for this OU and year.
				studyPlan = StudyPlanDao.Get(ouId, studyYearId);
				// Runs only when a frame plan has just been created here.
				OuService.CopyProperties();
			}
			return ConverterService.ToDtoStudyPlan(studyPlan);
		}

		/// <summary>
		/// Создание учебного плана на год
		/// </summary>
		/// <param name="studyYearId">id учебного года</param>
		/// <param name="schoolClassParallels">список классов</param>
		[Audit("Создать  учебный план на год", "'Год(Id)= '+[0]")]
		[Transaction]
		[RequireAnyPrivilege("", Privilege.LoadPlan)]
		public Int64 CreateStudyPlan(Int64 studyYearId, IList<DtoSchoolClassParallel> schoolClassParallels)
		{
			// Uses the existing frame plan for the current OU and the given year; the method adds
			// classes and groups to it rather than creating a new frame plan.
			var studyPlan = StudyPlanDao.Get(ContextService.OuId, studyYearId);
			foreach (var parallel in schoolClassParallels)
			{
				foreach (var newSchoolClass in parallel.SchoolClasses)
				{
					// One SchoolClass is created per entry in each parallel. Its period begin and
					// end are the study year's begin and end dates, each moved 16 days earlier.
					var schoolClass = new SchoolClass
					                  	{
					                  		ClassType = parallel.ClassType.Key,
					                  		StudyPlan = studyPlan,
					                  		Letter = newSchoolClass.Letter,
											Period =
											{
												BeginDate	= studyPlan.StudyYear.Period.BeginDate.Value.AddDays(-16),
												EndDate		= studyPlan.StudyYear.Period.EndDate.Value.AddDays(-16)
											}
					                  	};

					// The optional Ukp and properties are applied only when present. Without
					// properties, the class keeps a new SchoolClass's defaults, including its
					// schedule, which is set only inside that block.
					if (newSchoolClass.Ukp != null)
					{
						schoolClass.Ukp = UkpDao.Get(newSchoolClass.Ukp.Id);
					}
					if (newSchoolClass.Properties != null)
					{
						var properties = newSchoolClass.Properties;
						if (properties.ClassMaster != null)
						{
							schoolClass.ClassMaster = WorkerDao.Get(properties.ClassMaster.Id);
						}
						schoolClass.ClassMasterType = properties.ClassMasterType;
						schoolClass.Compensatory = properties.IsCompensatoryClass;
						schoolClass.CorrectionType = properties.CorrectionClassType;
						schoolClass.EducationFormType = properties.EducationFormType;
						schoolClass.StudyingSchedule = newSchoolClass.Schedule;
						schoolClass.Language = properties.Language;
						schoolClass.Smena = properties.SmenaType;
						schoolClass.StudyPeriodType = properties.StudyPeriodType;

					}
					SchoolClassDao.Save(schoolClass);

					// Every new class also gets its default whole-class group, marked IsDefault
					// and named from the class text plus a fixed suffix.
					var group = new StudentGroup
					{
						IsDefault = true,
						SchoolClass = schoolClass,
						Text = schoolClass.Text + ".Весь класс"
					};
					StudentGroupDao.Save(group);
				}
			}
			// The audit remark carries the frame plan id, which is also the return value.
			string remark = String.Format("Учебный план на год {0}", studyPlan.Id);
			AuditService.Save(AuditEventType.CreateStudyPlan, remark);
			return studyPlan.Id;
		}

		/// <summary>
		/// Получение занятия рамочного плана
		/// </summary>
		/// <param name="lessonId">занятие рамочного плана</param>
		[Transaction(ReadOnly = true)]
		public DtoLessonInStudyPlan GetLessonInStudyPlan(long lessonId)
		{
			// Returns null for an unknown lesson id.
			Lesson lesson = LessonDao.Get(lessonId);
			if (lesson != null)
			{
				var result = lesson.ToDtoLessonInStudyPlan();
				result.SubjectHours = lesson.SubjectHours.ToDtoSubjectHours();
				// The hours DTO receives the full GroupSubject list, and AvailableSubjectHours
				// holds only the lesson's own hours entry.
				result.SubjectHours.GroupSubjects = DictionaryService.GetEnum<GroupSubject, GroupSubjectEx>();
				result.AvailableSubjectHours = new List<DtoSubjectHours> { result.SubjectHours };
				return result;
			}
			return null;
		}

		/// <summary>
		/// Изменение занятия рамочного плана
		/// </summary>
		/// <param name="dtoLesson">занятие рамочного плана</param>
		/// <returns>версия плана</returns>
		[RequireAnyPrivilege("", Privilege.SavePlan)]
		[Transaction]
		public long SaveLesson(DtoLessonInStudyPlan dtoLesson)
		{
			// Saves a single lesson directly, outside the lock and version check of Save; the
			// plan's Version is not changed.
			Lesson lesson = LessonDao.Get(dtoLesson.Id);
			
			// The hours entry is loaded by the DTO's SubjectHours id, so applyProps can reassign
			// the lesson to it.
			SubjectHours hour = SubjectHoursDao.Get(dtoLesson.SubjectHours.Id);
			
			applyProps(lesson, dtoLesson, hour);

			// Groups whose id is -1 are created here and saved immediately so they have an id
			// before being attached; unlike the groups created in Save, they do not set IsDefault.
			lesson.Groups.UpdateIndependentObjectsCollection(dtoLesson.Groups,
				dtoGrp=>{ 
					//новую группу создаем
					if(dtoGrp.Id == -1 )
					{
						var group =	new StudentGroup
						{
							SchoolClass = SchoolClassDao.Get(dtoGrp.SchoolClassId),
							Text = dtoGrp.Text
						};	
						StudentGroupDao.Save(group);
						return group;
					}
					//Существующую дергаем из бд
					return StudentGroupDao.Get(dtoGrp.Id);
			});

			LessonDao.Save(lesson);
			
			// The remark holds the class plan's short text, lesson type, subject and year number.
			// For plans made by CreateStudyPlanForClass ShortText is null, so that slot is empty.
			string remark = String.Format("{0} {1} {2} {3}", lesson.SubjectHours.StudyPlan.ShortText, lesson.LessonType,
						  lesson.Subject, lesson.SubjectHours.StudyPlan.StudyPlan.StudyYear.YearNumber);
			AuditService.Save(AuditEventType.SaveLesson, remark);
			
			// Returns the lesson's own Version, not the plan's.
			return lesson.Version;		

		}

		/// <summary>
		/// Получение учебного года для указанного номера года
		/// </summary>
		/// <param name="yearNumber">Год</param>
		/// <returns>Учебный год</returns>
		[Transaction]
		public DtoStudyYear GetStudyYear(Int32 yearNumber)
		{
			// Delegates to StudyYearDao and converts the entity with ToDto.
			return StudyYearDao.GetYearForNumber(yearNumber).ToDto();
		}		
	}
}
