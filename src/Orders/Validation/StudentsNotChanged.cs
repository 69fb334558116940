/*
 * Validation rule for editing a student order. It loads the stored order and checks that the
 * edited order lists exactly the same students, with none added, dropped or repeated. Each stored
 * student is marked in a dictionary as it is met in the edited list. Every stored student must
 * then be marked. Any difference gives one order-level error.
 */
namespace Server.Services.Orders.Validation
{
    using System.Collections.Generic;

    using Contracts.DTO;
    using Contracts.DTO.Orders;
    using Contracts.Validation;

    public class StudentsNotChanged : BaseValidationRule
    {
        public override ErrorList Validate(ValidationContext context)
        {
            var dto = (DtoStudentOrder) context.DtoBaseOrder;
            var order = context.DaoContainer.StudentOrderDao.Get(dto.Id);
            if (order == null)
            {
                return new ErrorList().AddError("Редактируемый приказ не существует");
            }
            var orderStudents = context.DaoContainer.StudentToOrderDao.GetStudents(order.Id);
            var dicOrdStudents = new Dictionary<long, bool>();
            foreach (var student in orderStudents)
            {
                // Dictionary.Add throws if the stored order yields the same student twice.
                dicOrdStudents.Add(student.Id, false);
            }
            foreach (DtoOrderStudent dtoStud in dto.Students)
            {
                // This catches a student not on the stored order, or one already marked true,
                // meaning it is listed twice in the edited order.
                if (!dicOrdStudents.ContainsKey(dtoStud.Id) || dicOrdStudents[dtoStud.Id])
                {
                    return new ErrorList().AddError("списки учеников не должны меняться при редактировании");
                }
                dicOrdStudents[dtoStud.Id] = true;
            }
            // This catches stored students missing from the edited list.
            foreach (var student in orderStudents)
            {
                if (!dicOrdStudents[student.Id])
                {
                    return new ErrorList().AddError("списки учеников не должны меняться при редактировании");
                }
            }

            return new ErrorList();
        }
    }
}
