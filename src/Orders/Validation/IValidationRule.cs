/*
 * Validation rule contract that returns an ErrorList, plus a ValidationMode enum.
 */
using Contracts.Validation;

namespace Server.Services.Orders.Validation
{
	public interface IValidationRule
	{
		ErrorList Validate(ValidationContext context);
		bool StopOnErrors { get; set; }
	}

	public enum ValidationMode
	{
		AllRules,
		Fast
	}
}
