/*
 * Requires each student on a student order to have at least count marks of a given standard mark
 * type up to the order date, as counted by the lesson DAO. Without markValues, every mark of that
 * type counts. With a list, the list is handed to the DAO's by-lesson-type count instead. Every
 * student is checked, and each one below the threshold gets one error. Equality and hashing cover
 * all four fields plus the base comparison.
 */
using System;
using System.Collections.Generic;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using Contracts.Validation;
using DB.DAOs.Dictionaries;

namespace Server.Services.Orders.Validation
{
    public class StudentsHaveAtleastNMarks : BaseValidationRule, IEquatable<StudentsHaveAtleastNMarks>
    {
        private readonly StandardMarkType markType;
        private readonly IList<MarkValue> markValues;
        private readonly long count;
        private readonly string errorString;

        public StudentsHaveAtleastNMarks(StandardMarkType markType, IList<MarkValue> markValues,
                                         long count, string errorString)
        {
            this.markType = markType;
            this.markValues = markValues;
            this.count = count;
            this.errorString = errorString;
        }

        public StudentsHaveAtleastNMarks(StandardMarkType markType, long count, string errorString)
        {
            this.markType = markType;
            this.count = count;
            this.errorString = errorString;
            // Validate tests this null to choose the plain CountMarks query.
            markValues = null;
        }

        #region Overrides of BaseValidationRule

        public override ErrorList Validate(ValidationContext context)
        {
            var result = new ErrorList();
            foreach (DtoOrderStudent student in ((DtoStudentOrder) context.DtoBaseOrder).Students)
            {
                long markCount;
                if (markValues == null)
                {
                    markCount = context.DaoContainer.LessonDao.CountMarks(
                        student.Id, markType, context.DtoBaseOrder.OrderInfo.Date);
                }
                else
                {
                    markCount = context.DaoContainer.LessonDao.CountMarksByLessonType(
                        student.Id, markType, context.DtoBaseOrder.OrderInfo.Date, markValues);
                }
                // Only a count strictly below the threshold is an error. For example, with count 3
                // a student with 2 marks fails and a student with 3 passes.
                if (markCount < count)
                {
                    // The placeholders are in reverse order: {1} takes count and {0} takes
                    // errorString. So count 3 places the number 3 first, followed by the
                    // errorString text.
                    result.AddError(student.Id, string.Format("Нет хотя бы {1} {0} по занятиям типа 'урок'", errorString, count));
                }
            }
            return result;
        }

        #region Equals and Hashcode

        public static bool operator !=(StudentsHaveAtleastNMarks x, StudentsHaveAtleastNMarks y)
        {
            return !Equals(x, y);
        }

        public static bool operator ==(StudentsHaveAtleastNMarks x, StudentsHaveAtleastNMarks y)
        {
            return Equals(x, y);
        }

        /// <summary>
        /// This is the IEquatable implementation. markValues is compared with object.Equals, so two
        /// lists count as equal when they are the same instance or when the list type's Equals says
        /// they are.
        /// </summary>
        public bool Equals(StudentsHaveAtleastNMarks studentsHaveAtleastNMarks)
        {
            if (studentsHaveAtleastNMarks == null)
            {
                return false;
            }
            if (!base.Equals(studentsHaveAtleastNMarks))
            {
                return false;
            }
            if (!Equals(markType, studentsHaveAtleastNMarks.markType))
            {
                return false;
            }
            if (!Equals(markValues, studentsHaveAtleastNMarks.markValues))
            {
                return false;
            }
            if (count != studentsHaveAtleastNMarks.count)
            {
                return false;
            }
            if (!Equals(errorString, studentsHaveAtleastNMarks.errorString))
            {
                return false;
            }
            return true;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            return Equals(obj as StudentsHaveAtleastNMarks);
        }

        public override int GetHashCode()
        {
            int result = base.GetHashCode();
            result = 29*result + markType.GetHashCode();
            result = 29*result + (markValues != null ? markValues.GetHashCode() : 0);
            // In the default unchecked context, the cast keeps only the low 32 bits of count.
            result = 29*result + (int) count;
            result = 29*result + (errorString != null ? errorString.GetHashCode() : 0);
            return result;
        }

        #endregion

        #endregion
    }
}
