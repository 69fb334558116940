using Contracts.Privileges;
using Contracts.Services;
using Contracts.Validation;

namespace Server.Services.Orders.Validation
{
	/// <summary>
	/// Правило валидации проверяющее тип текущего сервера.
	/// Метод Validate() возвращает ошибку если текущий сервер не является сервером уровня ОУ
	/// </summary>
	public class OuServerType: BaseValidationRule
	{
		#region Методы

		public override ErrorList Validate(ValidationContext context)
		{
			var errorList = new ErrorList();
			
			// Issuing orders is allowed only when the current server is of type ОУ; every other
			// server type gets one error.
			if (context.DaoContainer.ServerInfo.ServerType != ApplicationServerType.ОУ)
			{
				errorList.AddError("Приказы можно издавать только на уровне ОУ");
			}
			
			// An empty list means the rule passed.
			return errorList;
		}

		#endregion
	}
}
