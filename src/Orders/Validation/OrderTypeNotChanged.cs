/*
 * Guards editing. It loads the stored order by the incoming id and fails if that order is missing
 * or its type differs from the incoming order's type.
 */
using Contracts;
using Contracts.Validation;
using DB.Objects.Orders;

namespace Server.Services.Orders.Validation
{
	/// <summary>
	/// Проверка, что не поменяли тип приказа
	/// </summary>
	public class OrderTypeNotChanged : BaseValidationRule
	{
		public override ErrorList Validate(ValidationContext context)
		{
			BaseOrder baseOrder = context.DaoContainer.OrderDao.Get(context.DtoBaseOrder.Id);
			if (baseOrder == null)
			{
				return new ErrorList().AddError("Редактируемый приказ не существует");
			}
			// The stored type is compared with the key of the incoming type.
			if (!baseOrder.OrderInfo.OrderType.Equals(context.DtoBaseOrder.OrderInfo.OrderType.Key))
			{
				return new ErrorList().AddError("Тип приказа не может меняться при редактировании");
			}
			return new ErrorList();
		}
	}
}
