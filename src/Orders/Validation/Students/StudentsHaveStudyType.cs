/*
 * Validation rule that checks, for each student on a student order, whether the student's class
 * placement on the order's effective date has a given study type. It adds an error for a student
 * when that result differs from the required flag. A student with no placement on that date is
 * always reported. Equality and hashing add the three constructor values to the base rule's own
 * equality. ValidationContext keys its cache of results by rule, so equal rules share one stored
 * result.
 */
namespace Server.Services.Orders.Validation.Students
{
    using System;

    using Contracts.DTO.Dictionaries;
    using Contracts.DTO.Orders;
    using Contracts.Validation;

    public class StudentsHaveStudyType : BaseValidationRule, IEquatable<StudentsHaveStudyType>
    {
        private readonly bool needStudyType;
        private readonly StudyType studyType;
        private readonly string errText;
        /// <summary>
        /// needStudyType true means every student must have studyType; false means no student may
        /// have it. errText is the message for every error this rule adds.
        /// </summary>
        public StudentsHaveStudyType(StudyType studyType, bool needStudyType, string errText)
        {
            this.studyType = studyType;
            this.needStudyType = needStudyType;
            this.errText = errText;
        }
        public override ErrorList Validate(ValidationContext context)
        {
            var errList = new ErrorList();
            var dtoStudOrder = (DtoStudentOrder) context.DtoBaseOrder;
            foreach (DtoOrderStudent student in dtoStudOrder.Students)
            {
                // The placement is looked up by EffectiveDate, not by OrderInfo.Date as some other
                // rules do.
                var studInClass = context.DaoContainer.StudentInClassDao.GetForStudent(student.Id, context.DtoBaseOrder.EffectiveDate);
                if (studInClass == null)
                {
                    errList.AddError(student.Id, errText);
                }
                else
                {
                    var hasStudyType = studInClass.StudyType == studyType;
                    // Example: needStudyType false and a student whose placement has studyType
                    // makes hasStudyType true, which differs from false, so that student is
                    // reported.
                    if (hasStudyType != needStudyType)
                    {
                        errList.AddError(student.Id, errText);
                    }
                }
            }
            return errList;
        }

        public bool Equals(StudentsHaveStudyType other)
        {
            if (other == null)
            {
                return false;
            }
            if (!base.Equals(other))
            {
                return false;
            }
            if (needStudyType != other.needStudyType)
            {
                return false;
            }
            if (!Equals(studyType, other.studyType))
            {
                return false;
            }
            if (!Equals(errText, other.errText))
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
            return Equals(obj as StudentsHaveStudyType);
        }

        public override int GetHashCode()
        {
            int hash = base.GetHashCode();
            // Each field is folded in by multiplying the running hash by 29 and adding that
            // field's hash, starting from the base hash.
            hash = 29 * hash + needStudyType.GetHashCode();
            hash = 29 * hash + studyType.GetHashCode();
            hash = 29 * hash + errText.GetHashCode();
            return hash;
        }
    }
}
