/*
 * Checks that all students of a student order are in one class on the order date. A student
 * without a class gets their own error and is skipped. The first student with a class fixes the
 * class, and the first student in a different class ends the check with one more error.
 */
using Contracts;
using Contracts.DTO.Orders;
using Contracts.Validation;
using DB.Objects;
using DB.Objects.Orders;

namespace Server.Services.Orders.Validation
{
	/// <summary>
	/// Ученики находятся в одном классе
	/// </summary>
	public class StudentsAreInSameClass : BaseValidationRule
	{
		public override ErrorList Validate(ValidationContext context)
		{
			DtoStudentOrder dtoOrder = (DtoStudentOrder) context.DtoBaseOrder;

			ErrorList errorList = new ErrorList();

			SchoolClass schoolClass = null;

			foreach (var student in dtoOrder.Students)
			{
				StudentInClass sic = context.DaoContainer.StudentInClassDao.GetForStudent(student.Id, context.DtoBaseOrder.OrderInfo.Date);

				if (sic == null || sic.SchoolClass == null)
				{
					//У ученика нету класса
					errorList.AddError(student.Id, "ученик не причислен ни к одному классу ОУ на момент издания приказа");
					continue;
				}

				if(schoolClass == null)
				{
					schoolClass = sic.SchoolClass;
				}
				// Errors already added for students without a class are kept in the returned list.
				if(schoolClass != sic.SchoolClass)
				{
					return errorList.AddError("ученики должны обучаться в  одном  и том же классе");
				}
			}

			return errorList;
		}
	}
}
