/*
 * Validation rule that looks up each worker on a worker order by WorkerId and reports each one not
 * found. With StopOnErrors set, it returns after the first missing worker.
 */
namespace Server.Services.Orders.Validation
{
    using Contracts.DTO;
    using Contracts.DTO.Orders;
    using Contracts.Validation;

    public class WorkersExist : BaseValidationRule
    {
        public override ErrorList Validate(ValidationContext context)
        {
            ErrorList errList = new ErrorList();
            // Unlike the as-casts in the bonus and vacation rules, this cast throws for an order
            // that is not a DtoWorkerOrder.
            var dto = (DtoWorkerOrder) context.DtoBaseOrder;
            var workers = dto.Workers;
            foreach (DtoWorker dtoWorker in workers)
            {
                if (context.DaoContainer.WorkerDao.Get(dtoWorker.WorkerId) == null)
                {
                    errList.AddError(dtoWorker.WorkerId, "такой сотрудник не существует");
                    if (StopOnErrors)
                        return errList;
                }
            }
            return errList;
        }
    }
}
