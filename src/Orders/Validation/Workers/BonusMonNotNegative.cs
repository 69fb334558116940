/*
 * Validation rule that reports each worker on a bonus order whose bonus sum is negative. Orders of
 * another type, or with no bonus list, pass with no errors. With StopOnErrors set, it returns
 * after the first negative sum.
 */
namespace Server.Services.Orders.Validation.Workers
{
    using Contracts.DTO;
    using Contracts.DTO.Orders;
    using Contracts.Validation;

    public class BonusMonNotNegative : BaseValidationRule
    {
        public override ErrorList Validate(ValidationContext context)
        {
            var dto = context.DtoBaseOrder as DtoWorkerBonusOrder;
            if (dto == null || dto.BonusSumList == null)
            {
                return new ErrorList();
            }
            var res = new ErrorList();
            foreach (DtoWorker worker in dto.Workers)
            {
                if (dto.BonusSumList[worker].Sum < 0)
                {
                    res.AddError(worker.WorkerId, "сумма должна быть неотрицательной");
                    if (StopOnErrors)
                    {
                        return res;
                    }
                }
            }
            return res;
        }
    }
}
