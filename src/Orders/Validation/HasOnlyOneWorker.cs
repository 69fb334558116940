/*
 * Checks that a worker order names exactly one worker. A missing or empty worker list gets one
 * error, and two or more workers get a different one.
 */
using System.Collections.Generic;
using Contracts;
using Contracts.DTO.Orders;
using Contracts.Validation;

namespace Server.Services.Orders.Validation
{
	/// <summary>
	/// В приказе только один сотрудник
	/// </summary>
	public class HasOnlyOneWorker : BaseValidationRule
	{
		public override ErrorList Validate(ValidationContext context)
		{
			ErrorList errorList = new ErrorList();

			DtoWorkerOrder dtoOrder = (DtoWorkerOrder)context.DtoBaseOrder;

			IList<Contracts.DTO.DtoWorker> workers = dtoOrder.Workers;
			// A null list counts as empty, so Count is never read on null.
			if (workers == null || workers.Count == 0)
			{
				errorList.AddError("В приказе должен быть сотрудник");
			}
			else if (workers.Count > 1)
			{
				errorList.AddError("В приказе может быть только один сотрудник");
			}

			return errorList;
		}
	}
}
