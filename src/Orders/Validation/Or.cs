using Contracts;
using Contracts.Validation;

namespace Server.Services.Orders.Validation
{
	/// <summary>
	/// Проверка, что должно выполнится хоть одно правило
	/// </summary>
	public class Or : BaseValidationRule
	{
		private readonly IValidationRule one;
		private readonly IValidationRule two;

		public Or(IValidationRule one, IValidationRule two)
		{
			this.one = one;
			this.two = two;
		}

		/// <summary>
		/// Both rules always run, even when the first passes, so each rule's DAO queries execute
		/// regardless.
		/// </summary>
		public override ErrorList Validate(ValidationContext context)
		{
			var errors1 = one.Validate(context);
			var errors2 = two.Validate(context);
			// Passes if either rule passes; only when both fail are the two error lists merged,
			// first rule's errors first.
			if (errors1.HasErrors && errors2.HasErrors) //Если обе не проходят - то ошибка
			{
				return new ErrorList().AddErrors(errors1).AddErrors(errors2);
			}
			return new ErrorList();
		}
	}
}
