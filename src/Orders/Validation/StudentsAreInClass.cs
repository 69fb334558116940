/*
 * Checks every student on a student order against their class record as of the order date, and
 * adds one error for each student who fails. With needClass true, which the parameterless
 * constructor uses, a student fails when they have no class. With needClass false, a student fails
 * when they already have a class, and the error names that class. Equality and hashing combine the
 * base comparison with needClass.
 */
using System;
using Contracts.DTO;
using Contracts.DTO.Orders;
using Contracts.Validation;
using DB.DAOs.Dictionaries;
using DB.Objects;
using Server.Services.Orders;

namespace Server.Services.Orders.Validation
{
    public class StudentsAreInClass : BaseValidationRule
    {
        private readonly bool needClass;

        public StudentsAreInClass()
            : this(true)
        {
        }

        public StudentsAreInClass(bool needClass)
        {
            this.needClass = needClass;
        }

        #region Overrides of BaseValidationRule

        public override ErrorList Validate(ValidationContext context)
        {
            // The direct cast throws InvalidCastException if the context holds any order type
            // other than DtoStudentOrder.
            DtoStudentOrder studentOrder = (DtoStudentOrder) context.DtoBaseOrder;
            ErrorList result = new ErrorList();
            foreach (DtoOrderStudent student in studentOrder.Students)
            {
                // The lookup is dated by the order date, so class membership is judged as of that
                // date. A student with no class record on that date counts as not in a class.
                StudentInClass myStudentInClass = context.DaoContainer.StudentInClassDao.GetForStudent(student.Id,
                                                                                                       context.
                                                                                                           DtoBaseOrder.
                                                                                                           OrderInfo.Date);
                if (needClass)
                {
                    // A record whose SchoolClass is null counts the same as having no record at
                    // all, so either case reports the student.
                    if (myStudentInClass == null || myStudentInClass.SchoolClass == null)
                    {
                        result.AddError(student.Id, "ученик не зачислен в класс");
                    }
                }
                else
                {
                    // The class text is read here only after both null checks pass, so the message
                    // always has a class to name.
                    if (myStudentInClass != null && myStudentInClass.SchoolClass != null)
                    {
                        result.AddError(student.Id,
                                        string.Format("ученик уже числится в '{0}' классе", myStudentInClass.SchoolClass.Text));
                    }
                }
            }
            return result;
        }

        public static bool operator !=(StudentsAreInClass studentsAreInClass1, StudentsAreInClass studentsAreInClass2)
        {
            // Equals with two arguments is the static object.Equals. It returns true for two nulls
            // and false when only one is null; otherwise it calls the virtual Equals(object)
            // below.
            return !Equals(studentsAreInClass1, studentsAreInClass2);
        }

        public static bool operator ==(StudentsAreInClass studentsAreInClass1, StudentsAreInClass studentsAreInClass2)
        {
            return Equals(studentsAreInClass1, studentsAreInClass2);
        }

        protected bool Equals(StudentsAreInClass studentsAreInClass)
        {
            // This == null goes through the overloaded operator. For a non-null instance compared
            // with null, it reaches object.Equals and returns false without calling back into this
            // method.
            if (studentsAreInClass == null)
            {
                return false;
            }
            if (!base.Equals(studentsAreInClass))
            {
                return false;
            }
            return Equals(needClass, studentsAreInClass.needClass);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            return Equals(obj as StudentsAreInClass);
        }

        public override int GetHashCode()
        {
            // bool.GetHashCode gives 1 for true and 0 for false. So needClass true adds 29 to the
            // base hash, and false adds nothing.
            return base.GetHashCode() + 29*needClass.GetHashCode();
        }

        #endregion
    }
}
