/*
 * Holds the per-user context of the current server session and keeps its derived values
 * consistent. All reads and writes go through SessionManager.CurrentSession, which stores the
 * selected Ou, Muo, user, clock, study year and study plan id. Changing the clock (Now, ResetNow)
 * re-resolves the study year and then the study plan. Changing the Ou re-resolves only the study
 * plan, since the plan is looked up by Ou id and study year id. Database lookups go through the
 * DAO and service properties, which are set from outside and readable only inside the class.
 */
using System;
using Contracts;
using Contracts.DTO;
using Contracts.Services;
using DB.Dao.Interfaces;
using DB.Objects;
using Server.Authorization;
using Server.Services.Interfaces;
using Contracts.Attributes;
using Contracts.Utils;
using DB.SeverInfo;
using NHibernate;
using Privilege = Contracts.Privilege;
using Spring.Transaction.Interceptor;

namespace Server.Services
{
	/// <summary>
	/// Реализация интерфейса IContextService. В этом классе содержится данная о текущем пользователе и 
	/// методы для управления этими данными.
	/// </summary>
	public class ContextService : IServerContextService
	{
		/// <summary>
		/// Dependencies are set by property injection. Only CurrentUser checks for a missing
		/// SessionManager; every other member assumes it is set.
		/// </summary>
		public SessionManager SessionManager { private get; set; }

		public IStudyYearDao StudyYearDao { private get; set;}
		public IMuoPassportDao MuoPassportDao { private get; set; }
		public IOuDao OuDao { private get; set; }
		public IApplicationServerDao ApplicationServerDao { private get; set; }
		public IServerInfo ServerInfo { private get; set; }
		public IStudyPlanService StudyPlanService { private get; set; }

		[Transaction(ReadOnly = true)]
		public virtual ApplicationServer GetCurrentAppServer()
		{
			return ApplicationServerDao.GetDbOwner();
		}

		[Transaction(ReadOnly = true)]
		public virtual Ou GetOu(ApplicationServer schoolAppServer)
		{
			return OuDao.Get(schoolAppServer);
		}

		[Transaction(ReadOnly = true)]
		public virtual MuoPassport GetMuo(ApplicationServer appServer)
		{
			return MuoPassportDao.GetByAppServerId(appServer.Id);
		}

		public string AppServerCode
		{
			get{return ApplicationServerDao.GetDbOwnerCode();}
		}

		public long OuId
		{
			get { return SessionManager.CurrentSession.Ou.Id; }
		}

		public long MuoId
		{
			get { return SessionManager.CurrentSession.Muo.Id; }
		}

		public long StudyPlanId
		{
			get
			{ 
				// Zero means no plan is stored, either because none was looked up yet or because
				// setStudyPlan found none. While no plan exists, every read repeats the lookup.
				if (SessionManager.CurrentSession.StudyPlanId == 0)
				{
					setStudyPlan();
				}
				return SessionManager.CurrentSession.StudyPlanId;
			}
		}

		public bool HasPrivilege(Privilege privilege)
		{
			return SessionManager.CurrentSession.User.HasAnyPrivilege(privilege);
		}

		public DtoUser CurrentUser
		{
			get
			{
				if (SessionManager == null)
				{
					throw new InvalidOperationException("SessionManager not injected");
				}

				// With no current session this returns null instead of throwing.
				return 
					SessionManager.CurrentSession == null
					? null
					: SessionManager.CurrentSession.User;
			}
		}

		public DateTime Now
		{
			get { return SessionManager.CurrentSession.Now; }
			set
			{
				SessionManager.CurrentSession.Now = value;
				// The study year depends on the date, so it is recomputed after the new time is
				// stored. setStudyYear then refreshes the plan as well.
				setStudyYear();
			}
		}

		private void setStudyYear()
		{
			var yearNumber = Utils.CalcYearNumber(Now);

			var currentStudyYear = SessionManager.CurrentSession.StudyYear;

			// The year is reloaded only when it is missing or its number no longer matches. If no
			// year has that number, the last existing year is used.
			if (currentStudyYear == null || currentStudyYear.YearNumber != yearNumber)
			{
				SessionManager.CurrentSession.StudyYear =
					StudyYearDao.GetYearForNumber(yearNumber) ?? StudyYearDao.GetLastExistingYear();	
			}
			setStudyPlan();
		}

		public TimeSpan TimeDiff
		{
			get { return SessionManager.CurrentSession.TimeDiff; }
		}

		[EmptyPriviligeAttribute]
		[AuditAttribute("Сменить текущее ОУ", "'NewId = '+[0]")]
		public void ChangeOu(long ouId)
		{
			SessionManager.CurrentSession.Ou = OuDao.Get(ouId);
			// A plan belongs to an Ou and a year, so switching the Ou must refresh it. ChangeMuo
			// leaves the plan untouched.
			setStudyPlan();
		}

		[AuditAttribute("Сменить текущее МУО", "'NewId = '+[0]")]
		[EmptyPriviligeAttribute]
		public void ChangeMuo(long muoId)
		{
			SessionManager.CurrentSession.Muo = MuoPassportDao.Get(muoId);
		}

		[EmptyPriviligeAttribute]
		[AuditAttribute("Сбросить время", "")]
		public void ResetNow()
		{
			SessionManager.CurrentSession.ResetNow();
			setStudyYear();
		}

		public ApplicationServerType ServerType { get { return ServerInfo.ServerType; } }

		[Transaction(ReadOnly = true)]
		public long GetAppServerId()
		{
			return ApplicationServerDao.GetDbOwnerId();
		}


		DtoStudyYear IContextService.StudyYear
		{
			get { return SessionManager.CurrentSession.StudyYear.ToDto(); }
		}

		
		private void setStudyPlan()
		{
			// Reads OuId and StudyYearId, so the session needs both an Ou and a study year before
			// this runs.
			var studyPlan = StudyPlanService.Get(OuId, StudyYearId);
			SessionManager.CurrentSession.StudyPlanId = studyPlan != null ? studyPlan.Id : 0;
		}

		public StudyYear StudyYear
		{
			get { return SessionManager.CurrentSession.StudyYear; }
		}

		public long StudyYearId
		{
			get
			{
				return SessionManager.CurrentSession.StudyYear.Id;
			}
		}
	}
}
