/*
 * Checks each student's enrolment in the order's school on the effective date, requiring or
 * forbidding it according to the constructor flag. Each failing student gets one error, using the
 * text chosen in the constructor. A non-student order returns a single error instead of failing on
 * a cast.
 */
using Contracts;
using Contracts.DTO.Orders;
using Contracts.Validation;
using DB.Objects;
using DB.Objects.Orders;

namespace Server.Services.Orders.Validation
{
	/// <summary>
	/// Ученики причислены к данному ОУ
	/// </summary>
	public class StudentsAreInOu : BaseValidationRule
	{
		private readonly bool needInOu;
		private readonly string errText;

		public StudentsAreInOu(bool needInOu)
		{
			this.needInOu = needInOu;
			errText = needInOu ? "ученик не причислен к данному ОУ" : "ученик уже числится в ОУ";
			StopOnErrors = true;
		}

		/// <summary>
		/// The parameterless form requires enrolment.
		/// </summary>
		public StudentsAreInOu() : this(true)
		{
		}

		public override ErrorList Validate(ValidationContext context)
		{
			DtoStudentOrder dtoOrder = context.DtoBaseOrder as DtoStudentOrder;
			if (dtoOrder == null)
			{
				return new ErrorList().AddError("Необходимо dto, приводимое к DtoStudentOrder");
			}
			ErrorList errorList = new ErrorList();
			foreach (var student in dtoOrder.Students)
			{
				StudentInOu sto = context.DaoContainer.StudentInOuDao.Get(student.Id, context.DtoBaseOrder.EffectiveDate);
				bool isInOu = IsInOu(sto, context.DtoBaseOrder.OrderInfo.OuId);
				// This is the same as needInOu != isInOu. With needInOu true, a student outside
				// the school fails; with needInOu false, a student inside fails.
				if ((needInOu && !isInOu) || (!needInOu && isInOu))
				{
					errorList.AddError(student.Id, errText);
				}
			}

			return errorList;
		}

		private static bool IsInOu(StudentInOu sto, long ouId)
		{
			// No enrolment record, or a record with no school, counts as not enrolled.
			return sto != null && sto.Ou != null && sto.Ou.Id == ouId;
		}

		public override bool Equals(object obj)
		{
			return base.Equals(obj) && ((StudentsAreInOu) obj).needInOu == needInOu;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode() + (needInOu ? 1 : 0);
		}
	}
}
