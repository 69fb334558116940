/*
 * Extends the job-granted order: after the base action has saved the rate, the order and the
 * worker link, the hired worker is made director in the passport of the Ou given by
 * ContextService.OuId, and cancelling undoes the base steps before clearing that director.
 */
using System.Collections.Generic;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using Server.Services.Orders.Validation;

namespace Server.Services.Orders.Worker
{
    /// <summary>
    /// Этот класс расширяет <see cref="JobGrantedOrderAction"/>
    /// Устанавливает СВОДКИ, СТАВКИ и распоряжения "О принятии работника на должность"
    /// и назначает принятого работника директором ОУ
    /// </summary>
    public class DirectorGrantedOrderAction : JobGrantedOrderAction
    {
        public DirectorGrantedOrderAction()
            : base(OrderType.DirectorGranted)
        {
        }
        //Proxy method
        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                return base.ValidationRules;
            }
        }

        public override DtoBaseOrder Do(DtoBaseOrder dto)
        {
            // The base action must run first so the hired worker's records exist; its result is
            // returned unchanged.
            var baseOrder = base.Do(dto);
            var ou = OuDao.Get(ContextService.OuId);
            var workerId = ((DtoJobGrantedOrder)dto).Workers[0].Id;

            ou.Passport.Director = WorkerDao.Get(workerId);
            OuDao.Save(ou);
            return baseOrder;
        }

        public override void Cancel(DtoOrderCancelOrder dtoOrderCancelOrder)
        {
            base.Cancel(dtoOrderCancelOrder);

            var ou = OuDao.Get(ContextService.OuId);
            // Cleared without checking who holds the post.
            ou.Passport.Director = null;
            OuDao.Save(ou);
        }
    }
}
