/*
 * Checks that a student order lists at least one student and that each id resolves to a stored
 * student. It adds one error per missing id.
 */
namespace Server.Services.Orders.Validation
{
    using Contracts.DTO.Orders;
    using Contracts.Validation;

    /// <summary>
    /// Есть дании по ученикам
    /// </summary>
    public class HasStudents : BaseValidationRule
    {
        /// <summary>
        /// Валидация
        /// </summary>
        /// <param name="context">Контекст валидации</param>
        /// <returns>Список ошибок</returns>
        public override ErrorList Validate(ValidationContext context)
        {
            // The as cast yields null for other dto types, which is reported as an error rather
            // than thrown.
            var dto = context.DtoBaseOrder as DtoStudentOrder;

            if (dto == null)
            {
                return new ErrorList().AddError("Необходимо dto, приводимое к DtoStudentOrder");
            }

            // A null and an empty student list get the same error.
            if (dto.Students == null || dto.Students.Count == 0)
            {
                return new ErrorList().AddError("В приказе должны быть ученики");
            }

            var result = new ErrorList();
            foreach (var student in dto.Students)
            {
                if (context.DaoContainer.StudentDao.Get(student.Id) == null)
                {
                    result.AddError(student.Id, "ученик не существует");
                    // With StopOnErrors the first missing student ends the check; otherwise all
                    // missing ids are collected.
                    if (this.StopOnErrors)
                    {
                        return result;
                    }
                }
            }

            return result;
        }
    }
}
