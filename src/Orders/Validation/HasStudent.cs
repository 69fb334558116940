namespace Server.Services.Orders.Validation
{
    using Contracts.DTO.Orders;
    using Contracts.Validation;

    /// <summary>
    /// Приказ только для одного ученика
    /// </summary>
    public class HasStudent : BaseValidationRule
    {
        /// <summary>
        /// Валидация
        /// </summary>
        /// <param name="context">Контекст валидации</param>
        /// <returns>Список ошибок</returns>
        public override ErrorList Validate(ValidationContext context)
        {
            // A null list and any count other than exactly 1 give the same error.
            if (((DtoStudentOrder)context.DtoBaseOrder).Students == null || ((DtoStudentOrder)context.DtoBaseOrder).Students.Count != 1)
            {
                return new ErrorList().AddError("В приказе может быть только один ученик");
            }

            return new ErrorList();
        }
    }
}
