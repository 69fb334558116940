/*
 * Reports, for each student on a student order, the subjects for which the lesson DAO finds no
 * mark of the configured type as of the order date. A student with no such subjects produces no
 * error. Otherwise one error lists all of those subject names in a single message. Equality and
 * hashing combine the base comparison with markType.
 */
using System;
using System.Linq;
using System.Text;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using Contracts.Validation;
using DB.DAOs.Dictionaries;
using DB.Objects;
using DB.Objects.Dictionaries;
using Server.Services.Orders;

namespace Server.Services.Orders.Validation
{
    public class StudentsHaveMarks : BaseValidationRule
    {
        private readonly StandardMarkType markType;
        private readonly string errorString;

        public StudentsHaveMarks(StandardMarkType markType, string errorString)
        {
            this.markType = markType;
            this.errorString = errorString;
        }

        #region Overrides of BaseValidationRule

        public override ErrorList Validate(ValidationContext context)
        {
            var result = new ErrorList();
            foreach (var student in ((DtoStudentOrder) context.DtoBaseOrder).Students)
            {
                var sbjNames = context.DaoContainer.LessonDao.GetSubjectNamesWithoutMarks(
                    student.Id, markType, context.DtoBaseOrder.OrderInfo.Date);
                // An empty list means the student has every required mark, so nothing is added for
                // them.
                if (sbjNames.Count == 0)
                {
                    continue;
                }
                // For example, subjects A and B build "A, B, ", and TrimEnd then strips the
                // trailing comma and space to give "A, B".
                var sb = new StringBuilder();
                foreach (var name in sbjNames)
                {
                    sb.Append(name);
                    sb.Append(", ");
                }
                // {1} takes the mark description errorString, and {0} takes the joined subject
                // names.
                result.AddError(student.Id, string.Format("Не проставлена {1} оценка по предметам: '{0}'", sb.ToString().TrimEnd(new[] { ',', ' '}), errorString));
            }
            return result;
        }

        #region Equals and Hashcode

        public static bool operator !=(StudentsHaveMarks studentsHaveMarks1, StudentsHaveMarks studentsHaveMarks2)
        {
            return !Equals(studentsHaveMarks1, studentsHaveMarks2);
        }

        public static bool operator ==(StudentsHaveMarks studentsHaveMarks1, StudentsHaveMarks studentsHaveMarks2)
        {
            return Equals(studentsHaveMarks1, studentsHaveMarks2);
        }

        protected bool Equals(StudentsHaveMarks studentsHaveMarks)
        {
            if (studentsHaveMarks == null)
            {
                return false;
            }
            if (!base.Equals(studentsHaveMarks))
            {
                return false;
            }
            return Equals(markType, studentsHaveMarks.markType);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            return Equals(obj as StudentsHaveMarks);
        }

        public override int GetHashCode()
        {
            // The hash is the base hash plus 29 times the markType hash.
            return base.GetHashCode() + 29*markType.GetHashCode();
        }

        #endregion

        #endregion
    }
}
