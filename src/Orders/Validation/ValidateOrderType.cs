/*
 * Rejects the order when the current user lacks the publish privilege that the stored order type
 * asks for, returning one error, otherwise an empty list. Equality and hashing combine base-class
 * equality with the order type, so two rules for the same order type count as equal.
 */
using System;
using Contracts.DTO.Dictionaries;
using Contracts.Validation;

namespace Server.Services.Orders.Validation
{
	/// <summary>
	/// Проверка, что есть доступ на издание приказа 
	/// </summary>
	public class ValidateOrderType: BaseValidationRule, IEquatable<ValidateOrderType>
	{
		public ValidateOrderType(OrderType orderType)
		{
			this.orderType = orderType;
		}

		private readonly OrderType orderType;

		#region Implementation
		public bool Equals(ValidateOrderType validateOrderType)
		{
			if (validateOrderType == null) return false;
			return base.Equals(validateOrderType) && Equals(orderType, validateOrderType.orderType);
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj)) return true;
			return Equals(obj as ValidateOrderType);
		}


		public override int GetHashCode()
		{
			// Example: a base hash of 5 and an order-type hash of 2 give 5 + 29 * 2 = 63.
			return base.GetHashCode() + 29 * orderType.GetHashCode();
		}
		#endregion

		public override ErrorList Validate(ValidationContext context)
		{
			var hasPrivilege = context.DaoContainer.ContextService.CurrentUser.HasAnyPrivilege(orderType.GetPublishPrivilege());
			var errorList = new ErrorList();
			if (!hasPrivilege) return errorList.AddError("Недостаточно привилегий");
			return errorList;
		}
	}


}
