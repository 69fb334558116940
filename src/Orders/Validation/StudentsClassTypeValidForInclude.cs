/*
 * Requires each student's stored temporary class type to be first or tenth class. It loads each
 * student by id and adds one error for every student outside those two.
 */
using Contracts;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using Contracts.Validation;
using DB.Objects;

namespace Server.Services.Orders.Validation
{
	/// <summary>
	/// Класс ученика должен соответствовать параллеле
	/// </summary>
	public class StudentsClassTypeValidForInclude : BaseValidationRule
	{
		public override ErrorList Validate(ValidationContext context)
		{
			DtoStudentOrder dtoOrder = (DtoStudentOrder) context.DtoBaseOrder;

			ErrorList errorList = new ErrorList();

			foreach (var dtoStudent in dtoOrder.Students)
			{
				// Each student must exist, because the result is used without a null check.
				Student student = context.DaoContainer.StudentDao.Get(dtoStudent.Id);

				if(student.TempClassType != ClassType.FirstClass && student.TempClassType != ClassType.TenClass)
				{
					errorList.AddError(dtoStudent.Id, "Ученик должен находится в 1-ой или 10-ой параллели");
				}
			}

			return errorList;
		}
	}
}
