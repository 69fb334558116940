/*
 * Checks a student order by looking up each student's study type as of the order date and
 * comparing it with one configured type, which is either required or forbidden. Each student who
 * fails gets an error under their id, with the display string in the message. Equality and hashing
 * combine base equality with the type and the flag, but not the display string.
 */
using System.Linq;

using Contracts.DTO;
using Contracts.DTO.Orders;
using Contracts.Validation;

namespace Server.Services.Orders.Validation
{
	public class StudentsStudyType : BaseValidationRule
	{
		private readonly Contracts.DTO.Dictionaries.StudyType studyType;
		/// <summary>
		/// True means every student must have the study type; false means none may have it.
		/// </summary>
		private readonly bool shouldHave;
		/// <summary>
		/// Used only in error messages, so two rules that differ only here are equal.
		/// </summary>
		private readonly string studyTypeString;

		public StudentsStudyType(Contracts.DTO.Dictionaries.StudyType studyType, bool shouldHave, string studyTypeString)
		{
			this.studyType = studyType;
			this.shouldHave = shouldHave;
			this.studyTypeString = studyTypeString;
		}
		
		public override ErrorList Validate(ValidationContext context)
		{
			// The cast assumes a student order; any other order type throws InvalidCastException.
			var studentOrder = (DtoStudentOrder)context.DtoBaseOrder;
			var result = new ErrorList();
			foreach (var student in studentOrder.Students.Cast<DtoStudent>())
			{
				// The lookup is made as of the order date, so the same student can pass or fail
				// depending on that date.
				var studyInClass = context.DaoContainer.StudentInClassDao.GetForStudent(
					student.Id, context.DtoBaseOrder.OrderInfo.Date);
				if (shouldHave)
				{
					if (studyInClass.StudyType != studyType)
					{
						result.AddError(student.Id,
							string.Format(
								"приказ может быть издан только на ученика, тип обучения которого '{0}'",
								studyTypeString));
					}
				}
				else
				{
					if (studyInClass.StudyType == studyType)
					{
						result.AddError(student.Id,
							string.Format(
								"приказ не может быть издан на ученика, тип обучения которого '{0}'",
								studyTypeString));
					}	
				}
			}
			return result;
		}

		public static bool operator != (StudentsStudyType studentsStudyType1, StudentsStudyType studentsStudyType2)
		{
			return !object.Equals(studentsStudyType1, studentsStudyType2);
		}

		public static bool operator == (StudentsStudyType studentsStudyType1, StudentsStudyType studentsStudyType2)
		{
			// The null check in Equals(StudentsStudyType) calls this operator. It does not
			// recurse, because object.Equals returns false for a single null argument without
			// calling the override.
			return object.Equals(studentsStudyType1, studentsStudyType2);
		}

		protected bool Equals(StudentsStudyType studentsStudyType)
		{
			if (studentsStudyType == null)
			{
				return false;
			}

			if (!base.Equals(studentsStudyType))
			{
				return false;
			}

			return object.Equals(this.studyType, studentsStudyType.studyType) && object.Equals(this.shouldHave, studentsStudyType.shouldHave);
		}

		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}

			return this.Equals(obj as StudentsStudyType);
		}

		public override int GetHashCode()
		{
			int hash = base.GetHashCode();
			// Multiplying by 29 makes the result depend on field order. For example, a base hash
			// of 1 becomes 29 plus the type's hash.
			hash = 29 * hash + this.studyType.GetHashCode();
			hash = 29 * hash + this.shouldHave.GetHashCode();
			return hash;
		}
	}
}
