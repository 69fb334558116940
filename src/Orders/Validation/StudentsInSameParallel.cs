/*
 * Validation rule that requires all students on a student order to share one class type on the
 * order's date, read from each student's class placement. The first student's class type becomes
 * the reference. The first mismatch ends the loop with a single order-level error.
 */
namespace Server.Services.Orders.Validation
{
    using Contracts.DTO.Dictionaries;
    using Contracts.DTO.Orders;
    using Contracts.Validation;
    using DB.Objects;

    public class StudentsInSameParallel : BaseValidationRule
    {
        public override ErrorList Validate(ValidationContext context)
        {
            var dto = (DtoStudentOrder) context.DtoBaseOrder;
            ErrorList errList = new ErrorList();
            ClassType? classType = null;
            foreach (DtoOrderStudent stud in dto.Students)
            {
                StudentInClass sc = context.DaoContainer.StudentInClassDao.GetForStudent(stud.Id,
                                                                                         context.DtoBaseOrder.OrderInfo.
                                                                                             Date);
                if (!classType.HasValue)
                    classType = sc.ClassType;
                // A placement whose class type is null leaves classType empty, so the HasValue
                // test reports that student as well.
                if (classType != sc.ClassType || !(classType.HasValue))
                {
                    return errList.AddError("ученики должны быть из одной параллели");
                }
            }
            return errList;
        }
    }
}
