/*
 * Checks each student's class type on the order date against a given type. It requires a match, or
 * forbids one when shouldHave is false. The first offending student ends the check with a single
 * error that names the type.
 */
using Contracts;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using Contracts.Validation;

namespace Server.Services.Orders.Validation
{
	/// <summary>
	/// Класс ученика соответствует параллеле
	/// </summary>
	public class StudentsClassType : BaseValidationRule
	{
		private readonly ClassType classType;
		private readonly bool shouldHave;

		public StudentsClassType(ClassType classType, bool shouldHave)
		{
			this.classType = classType;
			this.shouldHave = shouldHave;
		}

		/// <summary>
		/// Defaults to requiring the type.
		/// </summary>
		public StudentsClassType(ClassType classType) : this(classType, true)
		{
		}

		public override ErrorList Validate(ValidationContext context)
		{
			DtoStudentOrder dtoOrder = (DtoStudentOrder)context.DtoBaseOrder;

			ErrorList errorList = new ErrorList();
			
			foreach (var student in dtoOrder.Students)
			{
				// The placement is used without a null check, so each student must have one on the
				// order date.
				var sic = context.DaoContainer.StudentInClassDao.GetForStudent(student.Id, dtoOrder.OrderInfo.Date);
				if (shouldHave)
				{
					if (sic.ClassType != classType)
						return errorList.AddError(student.Id, string.Format("Приказ может быть издан только на ученика в '{0}' параллели",
						                                              classType));
				}
				else
				{
					if (sic.ClassType == classType)
						return errorList.AddError(student.Id, string.Format("Приказ не может быть издан на ученика в '{0}' параллели",
						                                              classType));
				}
			}

			return errorList;
		}
	}
}
