/*
 * Rejects a student order when any of its students already has an order, or an open class
 * placement, dated after this order's effective date. Both checks use the same list of student
 * ids, and the first check that fails returns its error alone.
 */
using System.Collections.Generic;
using Contracts;
using Contracts.DTO.Orders;
using Contracts.Validation;

namespace Server.Services.Orders.Validation
{
	/// <summary>
	/// У учеников приказа нету приказов, изданных позже
	/// </summary>
	public class NoLaterStudentOrders : BaseValidationRule
	{
		public override ErrorList Validate(ValidationContext context)
		{
			DtoStudentOrder dtoOrder = (DtoStudentOrder)context.DtoBaseOrder;

			ErrorList errorList = new ErrorList();

			IList<long> studentsIds = new List<long>();
			foreach (var student in dtoOrder.Students)
			{
				studentsIds.Add(student.Id);
			}

			// This check runs first, and its failure skips the class placement query.
			if (context.DaoContainer.StudentToOrderDao.HaveLaterOrders(studentsIds, context.DtoBaseOrder.EffectiveDate))
			{
				return errorList.AddError("по ученикам имеются приказы, изданные позже");
			}

			if(context.DaoContainer.StudentInClassDao.HasOpenAfter(studentsIds, context.DtoBaseOrder.EffectiveDate))
			{
				return errorList.AddError("ученики имеют переводы более поздней датой");
			}

			return errorList;
		}
	}
}
