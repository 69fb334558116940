/*
 * Validation rule for vacation orders. It first checks each worker's vacation grid against the
 * order's vacation type, then asks WorkerDao whether the worker already has a vacation of that
 * type for the grid's dates. Orders of another type, or with no vacation list, pass.
 */
namespace Server.Services.Orders.Validation.Workers
{
    using Contracts.DTO;
    using Contracts.DTO.Orders;
    using Contracts.Validation;

    public class HasNoVacation : BaseValidationRule
    {
        public override ErrorList Validate(ValidationContext context)
        {
            var dto = context.DtoBaseOrder as DtoVacationOrder;
            var res = new ErrorList();
            if (dto == null || dto.VacationList == null)
            {
                return res;
            }
            foreach (DtoWorker worker in dto.Workers)
            {
                DtoVacationOrderGrid gr = dto.VacationList[worker];
                // Grid errors are added and the database check is skipped for that worker. Only
                // grids that pass their own check reach the .Value reads of their dates.
                if (gr.Validate(dto.VacationType).HasErrors)
                {
                    res.AddErrors(gr.Validate(dto.VacationType));
                    continue;
                }
                if (context.DaoContainer.WorkerDao.HasVacation(worker.Id,
                    gr.VacationBeginDate.Value, gr.VacationEndDate.Value, dto.VacationType))
                {
                    res.AddError(worker.WorkerId, "уже имеется отпуск на этот период");
                    if (StopOnErrors)
                        return res;
                }
            }
            return res;
        }
    }
}
