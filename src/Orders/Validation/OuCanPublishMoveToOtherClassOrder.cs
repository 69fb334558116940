using Contracts;
using Contracts.Validation;

namespace Server.Services.Orders.Validation
{
	/// <summary>
	/// Проверка, что создающий приказ может создувать приказ "О переводе ученика в другое ОУ"
	/// </summary>
	public class OuCanPublishMoveToOtherClassOrder : BaseValidationRule
	{
		public override ErrorList Validate(ValidationContext context)
		{
			// Permission is looked up for the OU of the current caller from ContextService, not
			// the OU written in the order.
			if (context.DaoContainer.ApplicationServerDao.IsAllowMoveToOtherClassOrder(context.DaoContainer.ContextService.OuId))
			{
				return new ErrorList();
			}
			return new ErrorList().AddError("ОУ не имеет права издавать этот приказ");
		}
	}
}
