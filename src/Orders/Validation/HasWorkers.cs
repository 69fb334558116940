/*
 * Checks that a worker order has at least one worker. A null or empty list yields a single error;
 * otherwise the error list is empty.
 */
using Contracts;
using Contracts.DTO.Orders;
using Contracts.Validation;

namespace Server.Services.Orders.Validation
{
	/// <summary>
	/// В приказе есть сотрудники
	/// </summary>
	public class HasWorkers : BaseValidationRule
	{
		public override ErrorList Validate(ValidationContext context)
		{
			DtoWorkerOrder dtoOrder = (DtoWorkerOrder)context.DtoBaseOrder;

			if(dtoOrder.Workers == null || dtoOrder.Workers.Count == 0)
			{
				return new ErrorList().AddError("В приказе должны быть сотрудники");
			}

			return new ErrorList();
		}
	}
}
