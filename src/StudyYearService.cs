/*
 * Read-only access to study years: both methods load StudyYear entities through StudyYearDao and
 * convert them to DTOs inside read-only transactions.
 */
using System;
using System.Collections.Generic;
using Contracts.DTO;
using Contracts.Services;
using Contracts.Utils;
using DB.Dao.Interfaces;
using DB.Objects;
using Server.Services.Interfaces;
using Spring.Transaction.Interceptor;

namespace Server.Services
{
	/// <summary>
	/// Реализация сервиса по работе c учебными годами
	/// </summary>
	public class StudyYearService : IStudyYearService
	{
		/// <summary>
		/// Сервис доступа к контексту сессии на сервере
		/// </summary>
		public IServerContextService ContextService { private get; set; }

		/// <summary>
		/// Доступ к dao учебного года
		/// </summary>
		public IStudyYearDao StudyYearDao { private get; set; }

		/// <summary>
		/// Получение списка учебных лет
		/// </summary>
		/// <returns>Список учебных лет</returns>
		[Transaction(ReadOnly = true)]
		public IList<DtoStudyYear> GetAll()
		{
			// Every stored year is mapped with ToDto into a new list.
			return StudyYearDao.GetAll().ConvertToList(year => year.ToDto());
		}

		/// <summary>
		/// Получение учебного года для указанного номера года
		/// </summary>
		/// <param name="yearNumber">Номер года (например, 2009 год)</param>
		/// <returns>Учебный год, если найден; иначе - null</returns>
		[Transaction(ReadOnly = true)]
		public DtoStudyYear GetYearForNumber(Int32 yearNumber)
		{
			var studyYear = StudyYearDao.GetYearForNumber(yearNumber);
			// An unknown year number yields null instead of calling ToDto on a missing entity.
			return studyYear == null ? null : studyYear.ToDto();
		}
	}
}
