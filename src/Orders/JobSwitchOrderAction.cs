/*
 * Carries out and reverses a worker's job-switch order. Do closes the worker's current stavka at
 * the new start date, saves a new stavka built from the DTO, then saves a JobSwitchOrder and links
 * the worker to it. The order keeps the new values and an Old* copy of the previous stavka's
 * values. Cancel detaches and deletes the new stavka and reopens the old one. FillDtoWithInfo
 * rebuilds the DTO from the saved order, taking the old-stavka fields from that Old* copy rather
 * than from the stavka row.
 */
using DB.Objects;
using DB.Objects.Orders.WorkerOrders;
using Contracts.DTO.Orders;
using Contracts.DTO.Dictionaries;
using Server.Services.Orders.Validation;
using Server.Services.Orders.Validation.Workers;
using System.Collections.Generic;

namespace Server.Services.Orders
{
    public class JobSwitchOrderAction : JobSuggestedOrderAction
    {
        public JobSwitchOrderAction()
            : base(OrderType.JobSwitch)
        { }

        public override DtoBaseOrder CreateEmptyDtoClass()
        {
            return new DtoJobSwitchOrder() { SwitchReason = string.Empty };
        }

        public override void Cancel(DtoOrderCancelOrder dtoOrderCancelOrder)
        {
            var cancelledOrder = dtoOrderCancelOrder.CancelledOrderInfo;
            // The cast throws InvalidCastException if the cancelled id belongs to an order of
            // another type.
            var ord = (JobSwitchOrder)OrderDao.Get(cancelledOrder.Id);

            // The order's reference to the new stavka is cleared and saved before the stavka is
            // deleted, so the stored order no longer points at the removed row.
            var newStavka = ord.Stavka;
            ord.Stavka = null;
            OrderDao.Save(ord);

            StavkaDao.Delete(newStavka);

            // The worker is reached through the in-memory stavka object, which is still usable
            // after the delete.
            WorkerDao.Save(newStavka.Worker);

            // Reopening always sets Infinity, whatever end date the old stavka had before Do
            // overwrote it.
            ord.OldStavka.Period.EndDate = Contracts.DTO.Components.Period.Infinity;
            StavkaDao.Save(ord.OldStavka);
        }

        public override DtoBaseOrder Do(DtoBaseOrder dto)
        {
            var ord = (DtoJobSwitchOrder)dto;


            // The old stavka ends exactly where the new one starts: an old period running to
            // Infinity, with a new start date D, now ends at D.
            var oldStavka = StavkaDao.Get(ord.OldStavka.Id);
            oldStavka.Period.EndDate = ord.Stavka.WorkingStartDate;
            StavkaDao.Save(oldStavka);


            var job = DictionaryDao.GetJob(ord.Stavka.Job.Id);
            // Only Workers[0] is used; the rule list includes HasOnlyOneWorker and WorkersExist.
            var worker = WorkerDao.Get(ord.Workers[0].WorkerId);
            WorkerDao.Save(worker);
            // A missing end date becomes Period.Infinity and is written back into the DTO, so the
            // new stavka and the returned dto both carry it.
            ord.Stavka.WorkingEndDate = ord.Stavka.WorkingEndDate ?? Contracts.DTO.Components.Period.Infinity;

            // Money and ExtraMoney are stored as ints via ToInt, and JobType is stored by its Key
            // rather than the dictionary object.
            var newStavka = new Stavka()
            {
                Worker = worker,
                Period = new Contracts.DTO.Components.Period(ord.Stavka.WorkingStartDate, ord.Stavka.WorkingEndDate),
                ContractDate = ord.Stavka.ContractDate,
                ContractNumber = ord.Stavka.ContractNumber,
                ExtraMoney = ord.Stavka.ExtraMoney.ToInt(),
                Job = job,
                Money = ord.Stavka.Money.ToInt(),
                Qualification = ord.Stavka.Qualification,
                Rating = ord.Stavka.Rating,
                Department = ord.Stavka.Department,
                JobCharacter = ord.Stavka.JobCharacter,
                JobType = ord.Stavka.JobType.Key,
                StavkaPercent = ord.Stavka.StavkaPercent,
                TrialPeriod = ord.Stavka.TrialPeriod,
            };
            // The new stavka is saved before the order that references it is built and saved.
            StavkaDao.Save(newStavka);

            // The order stores the new and old stavka values as separate columns (Old* for the
            // previous stavka), so later reads do not depend on the stavka rows, which Cancel
            // changes.
            var baseOrder = new JobSwitchOrder
            {
                SwitchReason = ord.SwitchReason,
                SwitchType = (string)ord.SwitchType,
                OldStavka = oldStavka,
                Stavka = newStavka,

                ContractDate = newStavka.ContractDate,
                ContractNumber = newStavka.ContractNumber,
                Department = newStavka.Department,
                BeginDate = newStavka.Period.BeginDate,
                EndDate = newStavka.Period.EndDate,
                ExtraMoney = newStavka.ExtraMoney,
                Job = job,
                JobCharacter = newStavka.JobCharacter,
                JobType = newStavka.JobType,
                Money = newStavka.Money,
                OrderInfo = GetInfo(ord),
                Rating = newStavka.Rating,
                Reason = newStavka.Reason,
                StavkaPercent = newStavka.StavkaPercent,
                TrialPeriod = newStavka.TrialPeriod,
                WorkerQualification = newStavka.Qualification,


                OldContractDate = oldStavka.ContractDate,
                OldContractNumber = oldStavka.ContractNumber,
                OldDepartment = oldStavka.Department,
                OldExtraMoney = oldStavka.ExtraMoney,
                OldJob = oldStavka.Job,
                OldJobCharacter = oldStavka.JobCharacter,
                OldJobType = oldStavka.JobType,
                OldMoney = oldStavka.Money,
                OldRating = oldStavka.Rating,
                OldReason = oldStavka.Reason,
                OldStavkaPercent = oldStavka.StavkaPercent,
                OldTrialPeriod = oldStavka.TrialPeriod,
                OldWorkerQualification = oldStavka.Qualification
            };

            SaveOrder(baseOrder);

            // The worker link is created only after SaveOrder, from the saved order and the
            // worker's id.
            var workerToOrder = CreateWorkerToOrder(baseOrder, worker.Id);
            WorkerToOrderDao.Save(workerToOrder);

            // The incoming dto is returned, changed only by the WorkingEndDate default set above.
            return dto;
        }

        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                // A new list is built on every read. The type check comes first and is marked
                // StopOnErrors.
                return new List<IValidationRule>
                       {
                           new Server.Services.Orders.Validation.DtoType(typeof(DtoJobSwitchOrder)) { StopOnErrors = true},
                           new HasOnlyOneWorker(),
                           new WorkersExist(),
                           new HasOpenStavka(true),
                           new DirectorJobCheck(OrderType)
                       };
            }
        }

        public override DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, DB.Objects.Orders.BaseOrder order)
        {
            // Base fields are filled first; the job-switch fields and OldStavka are then rebuilt
            // from the order's Old* columns, with ints wrapped back into Money and the stored job
            // type key looked up in JobTypes.
            base.FillDtoWithInfo(dtoOrder, order);
            ((DtoJobSwitchOrder)dtoOrder).SwitchReason = ((JobSwitchOrder)order).SwitchReason;
            ((DtoJobSwitchOrder)dtoOrder).SwitchType = (Contracts.DTO.Dictionaries.JobCharacter)((JobSwitchOrder)order).SwitchType;
            ((DtoJobSwitchOrder)dtoOrder).OldStavka = new Contracts.DTO.WorkerCard.DtoStavka
            {
                ContractDate = ((JobSwitchOrder)order).OldContractDate,
                ContractNumber = ((JobSwitchOrder)order).OldContractNumber,
                Department = ((JobSwitchOrder)order).OldDepartment,
                ExtraMoney = new Contracts.DTO.WorkerCard.Money(((JobSwitchOrder)order).OldExtraMoney),
                Job = ConverterService.ToDto(((JobSwitchOrder)order).OldJob),
                JobCharacter = ((JobSwitchOrder)order).OldJobCharacter,
                JobType = JobTypes[((JobSwitchOrder)order).OldJobType],
                Money = new Contracts.DTO.WorkerCard.Money(((JobSwitchOrder)order).OldMoney),
                Qualification = ((JobSwitchOrder)order).OldWorkerQualification,
                Rating = ((JobSwitchOrder)order).OldRating,
                StavkaPercent = ((JobSwitchOrder)order).OldStavkaPercent,
                TrialPeriod = ((JobSwitchOrder)order).OldTrialPeriod
            };
            return dtoOrder;
        }
    }
}
