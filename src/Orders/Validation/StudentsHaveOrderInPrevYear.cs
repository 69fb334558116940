/*
 * Validation rule that requires each student on a student order to have a non-cancelled order of
 * the configured type, checked against the date one year before the order's date. Each student
 * lacking one gets an error. The error text is built once in the constructor from the given
 * caption.
 */
namespace Server.Services.Orders.Validation
{
    using Contracts.DTO;
    using Contracts.DTO.Dictionaries;
    using Contracts.DTO.Orders;
    using Contracts.Validation;

    public class StudentsHaveOrderInPrevYear : BaseValidationRule
    {
        private readonly OrderType ordType;
        private readonly string orderText;   
        public StudentsHaveOrderInPrevYear(OrderType ordType, string orderCaption)
        {
            this.ordType = ordType;
            orderText = string.Format("В предыдущем году отсутствует приказ '{0}'",orderCaption);            
        }

        public override ErrorList Validate(ValidationContext context)
        {
            var errList = new ErrorList();
            var dto = (DtoStudentOrder) context.DtoBaseOrder;
            foreach (DtoOrderStudent stud in dto.Students)
            {
                // The reference date is OrderInfo.Date, not EffectiveDate.
                var hasOrder = context.DaoContainer.StudentToOrderDao.HasNotCancelledOrder(
                    stud.Id, dto.OrderInfo.Date.AddYears(-1), ordType, true);
                if (!hasOrder)
                {
                    errList.AddError(stud.Id,
                        orderText);
                }
            }
            return errList;
        }
    }
}
