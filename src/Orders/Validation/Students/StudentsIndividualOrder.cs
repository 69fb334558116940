/*
 * Validation rule that passes a student order only when it lists exactly one student; zero or
 * several students give one order-level error.
 */
namespace Server.Services.Orders.Validation.Students
{
    using Contracts.DTO.Orders;
    using Contracts.Validation;

    public class StudentsIndividualOrder : BaseValidationRule
    {
        public override ErrorList Validate(ValidationContext context)
        {
            if (((DtoStudentOrder) context.DtoBaseOrder).Students.Count != 1)
            {
                return new ErrorList().AddError("Приказ издается индивидуально на каждого обучающегося");
            }
            return new ErrorList();
        }
    }
}
