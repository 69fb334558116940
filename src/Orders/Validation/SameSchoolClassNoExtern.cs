/*
 * Checks in one pass over the students that each student has a class on the order date and is not
 * an extern. It also checks that all students share one class with the graduate type given to the
 * constructor. A missing class or extern status adds a per-student error, and the loop goes on. A
 * class mismatch or a wrong graduate type returns at once.
 */
using Contracts;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using Contracts.Validation;
using DB.Objects;
using DB.Objects.Orders;

namespace Server.Services.Orders.Validation
{
	/// <summary>
	/// Приказ издается на учеников, находящихся в одну параллели и не экстернов.
	/// Сокращает количество запросов.
	/// </summary>
	public class SameSchoolClassNoExtern : BaseValidationRule
	{
		private readonly GraduateType graduateType;

		public SameSchoolClassNoExtern(GraduateType graduateType)
		{
			this.graduateType = graduateType;
		}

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
					errorList.AddError(student.Id, "ученик не причислен ни  к одному классу ОУ на момент издания приказа");
					continue;
				}
				if (sic.StudyType == StudyType.Extern)
				{
					errorList.AddError(student.Id, "приказ не может быть издан на ученика, обучающегося по системе экстернат");
					continue;
				}

				// The first student who passes the class and extern checks fixes the class that
				// the others are compared with.
				if (schoolClass == null)
				{
					schoolClass = sic.SchoolClass;
				}
				if (schoolClass != sic.SchoolClass)
				{
					return errorList.AddError("ученики должны обучаться в  одном  и том же классе");
				}
				//Должен быть в выпускном классе
				if (schoolClass.GraduateType != graduateType)
				{
					return errorList.AddError("приказ может быть издан только на учеников, обучающихся в выпускном классе");
				}
			}

			return errorList;
		}

		/// <summary>
		/// Two instances are equal only when the base comparison holds and their graduate types
		/// match. GetHashCode adds the enum value, so unequal graduate types give different hashes
		/// for the same base hash.
		/// </summary>
		public override bool Equals(object obj)
		{
			return base.Equals(obj) && ((SameSchoolClassNoExtern) obj).graduateType == graduateType;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode() + (int)graduateType;
		}
	}
}
