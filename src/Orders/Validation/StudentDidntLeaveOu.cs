/*
 * Fails for students who already have any of three leaving-school orders. It runs a fixed set of
 * StudentsHaveOrder rules and merges all their errors. Every inner rule runs, so a student with
 * several such orders can collect several errors.
 */
using Contracts;
using Contracts.DTO.Dictionaries;
using Contracts.Validation;

namespace Server.Services.Orders.Validation
{
	/// <summary>
	/// Ученику не издавались приказы, в результате которых он выбыл из школы
	/// </summary>
	public class StudentDidntLeaveOu : BaseValidationRule
	{
		/// <summary>
		/// Each inner rule gets an order type and its display name, with both flags false.
		/// </summary>
		private BaseValidationRule[] rules = new BaseValidationRule[]
                                             {
                                                 new StudentsHaveOrder(OrderType.ExternLeavingOrder, "Приказ о выпуске из полной школы по системе экстернат",
                                                                       false, false),
                                                 new StudentsHaveOrder(OrderType.LeavingSchoolOrder, "Приказ о выпуске из полной школы",
                                                                       false, false),
                                                 new StudentsHaveOrder(OrderType.ArchiveLeavingSchoolOrder,
                                                                       "Приказ о выпуске из полной школы со справкой", false,
                                                                       false)
                                             };

		public override ErrorList Validate(ValidationContext context)
		{
			ErrorList errorList = new ErrorList();
			// Errors are appended for every rule, with no early exit.
			foreach (var rule in rules)
			{
				errorList.AddErrors(rule.Validate(context));
			}
			return errorList;
		}
	}
}
