/*
 * Checks that each student on a student order studies in a class that matches the required
 * graduation kind, using the student's class record as of the order date. In the default mode, the
 * class's GraduateType must equal the configured one. In extern mode, the decision rests on the
 * class type and whether the class-type dictionary marks it final; the class's own GraduateType is
 * not read. Validation stops at the first failing student and returns with that error. Equality
 * and hashing cover isExtern, graduateType and graduateTypeString on top of the base comparison.
 */
using System;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using Contracts.Validation;
using DB.Objects;
using DB.Utils;

namespace Server.Services.Orders.Validation
{
    public class StudentsGraduateType : BaseValidationRule
    {
        private readonly bool isExtern;
        private readonly GraduateType graduateType;
        /// <summary>
        /// This text is inserted into the error messages to name the graduation kind, and it also
        /// takes part in equality and the hash.
        /// </summary>
        private readonly string graduateTypeString;

        public StudentsGraduateType(GraduateType graduateType, string graduateTypeString)
            : this(graduateType, graduateTypeString, false)
        {
        }

        public StudentsGraduateType(GraduateType graduateType, string graduateTypeString, bool isExtern)
        {
            this.graduateType = graduateType;
            this.graduateTypeString = graduateTypeString;
            this.isExtern = isExtern;
        }

        #region Overrides of BaseValidationRule

        /// <summary>
        /// Проверяем, что ученики числятся в выпускном классе
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public override ErrorList Validate(ValidationContext context)
        {
            // The direct cast throws InvalidCastException if the context holds any order type
            // other than DtoStudentOrder.
            var studentOrder = (DtoStudentOrder) context.DtoBaseOrder;
            var result = new ErrorList();
            foreach (var student in studentOrder.Students)
            {
                // Проверяем, что ученик обучается в параллели, которая выпускается в
                var studentInClass = context.DaoContainer.StudentInClassDao.GetForStudent(student.Id,
                                                                              context.DtoBaseOrder.OrderInfo.Date);
                // Every branch of the switch below either continues to the next student or
                // returns. So the GraduateType comparison after it runs only when isExtern is
                // false.
                if (isExtern)
                {
                    // This maps each ClassType to its ClassTypeEx entry, whose IsFinal flag marks
                    // a graduating grade.
                    var enums = context.DaoContainer.DictionaryService.GetEnum<ClassType, ClassTypeEx>();
                    var errMes = string.Format("приказ может быть издан только на учеников, " +
                                                "обучающихся в выпускной параллели за {0}", graduateTypeString);
                    switch (graduateType)
                    {
                        // In this case the student must not be in a final grade. A non-final grade
                        // skips straight to the next student.
                        case GraduateType.Nothing:
                            if (enums[studentInClass.ClassType].IsFinal)
                            {
                                return result.AddError(student.Id, string.Format("приказ может быть издан только на учеников, " +
                                                "не обучающихся в выпускной параллели"));
                            }
                            continue;
                        case GraduateType.Ninth:
                            // This passes only for a final grade whose ClassType is at or below
                            // Ninth. The comparison uses ClassType's underlying numeric values.
                            if (enums[studentInClass.ClassType].IsFinal && enums[studentInClass.ClassType].IsFinal && studentInClass.ClassType <= ClassType.Ninth)
                            {
                                continue;
                            }
                            return result.AddError(student.Id, errMes);
                        case GraduateType.Eleventh:
                            // This passes only for a final grade whose ClassType is at or above
                            // Tenth, again by underlying enum value.
                            if (enums[studentInClass.ClassType].IsFinal && enums[studentInClass.ClassType].IsFinal && studentInClass.ClassType >= ClassType.Tenth)
                            {
                                continue;
                            }
                            return result.AddError(student.Id, errMes);
                        // Any other graduate type accepts the student in extern mode without a
                        // check.
                        default:
                            continue;
                    }
                }
                SchoolClass schoolClass = studentInClass.SchoolClass;
                // Returning here ends the loop, so each call reports at most one student error.
                if (schoolClass.GraduateType != graduateType)
                {
                    return result.AddError(student.Id, string.Format("приказ может быть издан только на учеников, " +
                                                "обучающихся в выпускном классе за {0}", graduateTypeString));
                }
            }
            return result;
        }

        public static bool operator !=(StudentsGraduateType studentsGraduateType1,
                                       StudentsGraduateType studentsGraduateType2)
        {
            // object.Equals settles the null cases before it calls the virtual Equals(object).
            return !Equals(studentsGraduateType1, studentsGraduateType2);
        }

        public static bool operator ==(StudentsGraduateType studentsGraduateType1,
                                       StudentsGraduateType studentsGraduateType2)
        {
            return Equals(studentsGraduateType1, studentsGraduateType2);
        }

        protected bool Equals(StudentsGraduateType studentsGraduateType)
        {
            if (studentsGraduateType == null)
            {
                return false;
            }
            if (!base.Equals(studentsGraduateType))
            {
                return false;
            }
            if (!Equals(isExtern, studentsGraduateType.isExtern))
            {
                return false;
            }
            if (!Equals(graduateType, studentsGraduateType.graduateType))
            {
                return false;
            }
            if (!Equals(graduateTypeString, studentsGraduateType.graduateTypeString))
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
            return Equals(obj as StudentsGraduateType);
        }

        public override int GetHashCode()
        {
            int result = base.GetHashCode();
            result = 29*result + isExtern.GetHashCode();
            result = 29*result + graduateType.GetHashCode();
            // A null graduateTypeString contributes 0 to the hash. This matches Equals, which
            // treats two null strings as equal.
            result = 29*result + (graduateTypeString != null ? graduateTypeString.GetHashCode() : 0);
            return result;
        }

        #endregion
    }
}
