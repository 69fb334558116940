/*
 * Rejects an order whose old and new class have the same class id.
 */
using Contracts;
using Contracts.DTO.Orders;
using Contracts.Validation;

namespace Server.Services.Orders.Validation
{
	/// <summary>
	/// Проверка, что классы не совпадают
	/// </summary>
	public class OldAndNewSchoolClassDiffer : BaseValidationRule
	{
		public override ErrorList Validate(ValidationContext context)
		{
			ErrorList errorList = new ErrorList();
			// Orders that do not carry two classes pass with no error.
			if (context.DtoBaseOrder is IHasTwoDtoSchoolClass)
			{
				IHasTwoDtoSchoolClass twoDtoOrder = (IHasTwoDtoSchoolClass) context.DtoBaseOrder;
				// If either class is null, the rule passes. Only two set classes with equal ids
				// fail.
				if (twoDtoOrder.OldSchoolClass != null && twoDtoOrder.NewSchoolClass != null &&
				    twoDtoOrder.OldSchoolClass.SchoolClassId == twoDtoOrder.NewSchoolClass.SchoolClassId)
				{
					return errorList.AddError("Новый и текущий классы не должны совпадать");
				}
			}

			return errorList;
		}
	}
}
