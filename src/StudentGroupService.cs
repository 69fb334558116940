/*
 * Read-only lookups that fetch student groups and their lessons through the injected DAO and turn
 * them into DTOs or subject names, each behind a TimetableCreate privilege check and a read-only
 * transaction; both injected properties must be set before any call.
 */
using System.Collections.Generic;
using System.Linq;
using Contracts;
using Contracts.Attributes;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.Services;
using DB.Dao.Interfaces;
using DB.Objects;
using Spring.Transaction.Interceptor;

namespace Server.Services
{
	public class StudentGroupService : IStudentGroupService
	{
		public IContextService ContextService { private get; set; }

		public IStudentGroupDao StudentGroupDao { private get; set; }

		[RequireAnyPrivilege("",Privilege.TimetableCreate)]
		[Transaction(ReadOnly = true)]
		public IList<DtoStudentGroup> GetForClassType(ClassType? classType)
		{
			// A null class type gives an empty list without querying the DAO.
			if (classType == null) return new List<DtoStudentGroup>();

			// Groups are filtered by the current context's study plan as well as by the class
			// type.
			return StudentGroupDao.GetForClassType(ContextService.StudyPlanId, classType.Value).Select(t=>t.ToDtoStudentGroup(0L)).ToList();
		}

		[Transaction(ReadOnly = true)]
		[RequireAnyPrivilege("", Privilege.TimetableCreate)]
		public DtoStudentGroup GetDefault(long schoolClassId)
		{
			return StudentGroupDao.GetDefault(schoolClassId).ToDtoStudentGroup(0L);
		}

		[Transaction(ReadOnly = true)]
		[RequireAnyPrivilege("", Privilege.TimetableCreate)]
		public IList<string> GetLessonsGroupAssignedTo(long studentGroupId)
		{
			// Yields one subject short text per record the DAO returns, without removing repeats.
			return StudentGroupDao.GetForStudentGroup(studentGroupId).Select(t => t.Subject.ShortText).ToList();
		}
	}
}
