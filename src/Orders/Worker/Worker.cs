/*
 * Handles three kinds of order about single workers (vacation, bonus and business trip), each as a
 * WorkerOrderAction subclass that builds its client DTO, saves a new order, applies edits, cancels
 * and supplies validation rules. Reading goes through the base FillDtoWithBaseInfo or
 * FillDtoWithInfo, and the overrides then cast the result to their concrete DTO and add per-worker
 * grid data. Do saves and flushes the order before creating the rows that refer to it: the worker
 * links, Vacation records and WorkerBonus records. The per-worker dictionaries use the results of
 * ToDtoWorker as keys, while Do and SaveEditedOrder index them with the items of Workers, so those
 * lookups depend on how DtoWorker compares for equality.
 */
using System.Collections.Generic;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Engine;
using Contracts.DTO.Orders;
using Contracts.DTO;
using DB.Dao;
using DB.Dao.Interfaces;
using DB.Objects;
using DB.Objects.Orders;
using DB.Objects.Orders.WorkerOrders;
using Server.Services.Orders.Validation;
using VacationOrder = DB.Objects.Orders.WorkerOrders.VacationOrder;

namespace Server.Services.Orders.Worker
{
    /// <summary>
    /// Отпуск
    /// </summary>
    public class VacationOrderAction : WorkerOrderAction
    {
        /// <summary>
        /// Passing OrderType.Vacation to the base ties this action to vacation orders.
        /// </summary>
        public VacationOrderAction() : base(OrderType.Vacation){}

        /// <summary>
        /// Lets the base fill the common fields, then rebuilds VacationList from the workers now on
        /// the DTO, so a new order starts with one default row per worker. The cast expects the DTO
        /// to come from CreateEmptyDtoClass.
        /// </summary>
        protected override DtoBaseOrder FillDtoWithBaseInfo(DtoBaseOrder dtoOrder, OrderType ordType, IEnumerable<IHasId> orderItems)
        {
            var rez = (DtoVacationOrder) base.FillDtoWithBaseInfo(dtoOrder, ordType, orderItems);
            ConvertWorkers(rez);
            return rez;
               
        }

        /// <summary>
        /// First builds default rows through ConvertWorkers, then overwrites them with each
        /// worker's stored Vacation, looked up by order id and worker id.
        /// </summary>
        public override DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, BaseOrder order)
        {
            var dtoOrd = (DtoVacationOrder) base.FillDtoWithInfo(dtoOrder, order);

            ConvertWorkers(dtoOrd);   
            foreach (var dtoWorker in dtoOrd.Workers)
            {
                var vacation = VacationDao.Get(order.Id, dtoWorker.Id);
                dtoOrd.VacationList[dtoWorker].MainDays = vacation.BaseVacationDays;
                dtoOrd.VacationList[dtoWorker].VacationBeginDate = vacation.VacationPeriod.BeginDate;
                // The working period is optional when reading; if it is null, the row keeps the
                // order-date defaults set in ConvertWorkers.
                if(vacation.WorkingPeriod!=null)
                {
                    dtoOrd.VacationList[dtoWorker].WorkBeginDate = vacation.WorkingPeriod.BeginDate;
                    dtoOrd.VacationList[dtoWorker].WorkEndDate = vacation.WorkingPeriod.EndDate;
                }
                // VacationType is a single field on the order DTO but is assigned once per worker,
                // so with several workers the value from the last worker in the list is the one
                // kept.
                dtoOrd.VacationType = vacation.ExtraVacationType;
            }
            return dtoOrd;
        }
       

        /// <summary>
        /// Supplies the concrete DTO type that every cast in this class expects.
        /// </summary>
        public override DtoBaseOrder CreateEmptyDtoClass()
        {

            return new DtoVacationOrder();
        }

        /// <summary>
        /// Finds the cancelled order's workers through their link rows and deletes each worker's
        /// Vacation record. The order and the links themselves are not touched here.
        /// </summary>
        public override void Cancel(DtoOrderCancelOrder dtoOrderCancelOrder)
        {
            var order = dtoOrderCancelOrder.CancelledOrderInfo;
            var workers = WorkerToOrderDao.GetWorkers(order.Id);
            foreach (var worker in workers){
                VacationDao.Delete(VacationDao.Get(order.Id, worker.Id));    
            }
        }

        public override DtoBaseOrder Do(DtoBaseOrder dtoOrder)
        {
            var ord = (DtoVacationOrder) dtoOrder;

            var order = new VacationOrder(){
                OrderInfo = GetInfo(dtoOrder)
            };

            // The order is saved and flushed before the loop so it is written ahead of the link
            // and Vacation rows that reference it.
            OrderDao.Save(order);
            OrderDao.Flush();

            foreach (var dtoWorker in ord.Workers)
            {
                var ownerOrder = CreateWorkerToOrder(order, dtoWorker.Id);

                WorkerToOrderDao.Save(ownerOrder);

                // The dictionary indexer throws KeyNotFoundException if a worker in Workers has no
                // matching row in VacationList.
                var grid = ord.VacationList[dtoWorker];

                // Unlike reading, saving always creates a working period, built from the grid's
                // work dates.
                var vacation = new Vacation()
                                   {
                                       Worker = ownerOrder.Worker,
                                       BaseVacationDays = grid.MainDays,
                                       ExtraVacationType = ord.VacationType,
                                       VacationOrder = order,
                                       VacationPeriod =
                                           new Period(grid.VacationBeginDate, grid.VacationEndDate),
                                       WorkingPeriod = new Period(grid.WorkBeginDate, grid.WorkEndDate)
                                   };
                VacationDao.Save(vacation);
            }

            return ord;
        }
        public override void SaveEditedOrder(DtoBaseOrder dto)
        {
        }


        /// <summary>
        /// A fresh list is returned on each get. The DTO type check comes first and has
        /// StopOnErrors set, and the worker, open-stavka and existing-vacation checks follow it.
        /// </summary>
        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                return new List<IValidationRule>
                           {
                               new DtoType(typeof (DtoVacationOrder)) {StopOnErrors = true},
                               new WorkersExist(),
                               new HasOpenStavka(),
                               new Validation.Workers.HasNoVacation()
                           };
            }
        }

        /// <summary>
        /// конвертация работников в словарь 
        /// позиция работник - дополнительные преференции. Нужно для грида на клиенттской стороне
        /// </summary>
        private void ConvertWorkers(DtoVacationOrder dto)
        {
            // Replaces any existing dictionary, so rows are rebuilt from scratch on every call.
            dto.VacationList = new Dictionary<DtoWorker, DtoVacationOrderGrid>();

            foreach (var dtoWorker in dto.Workers)
            {
                var worker = WorkerDao.Get(dtoWorker.Id);

                var stavka = StavkaDao.GetAnyOpenStavka(dtoWorker.Id, dto.OrderInfo.Date);
                
                var dtoWork = worker.ToDtoWorker();
                var dtoGrid = new DtoVacationOrderGrid(dtoWork);

                // All three dates default to the order date. For an order dated D, every row
                // starts with vacation begin, work begin and work end all equal to D until the
                // client edits them.
                dtoGrid.VacationBeginDate = dto.OrderInfo.Date;
                dtoGrid.WorkBeginDate = dto.OrderInfo.Date;
                dtoGrid.WorkEndDate = dto.OrderInfo.Date;
                dtoGrid.JobName = stavka.Job.PositionName;
                dtoGrid.Department = stavka.Department;

                dto.VacationList.Add(dtoWork, dtoGrid);
            }
        }
    }
    /// <summary>
    /// Премия работника
    /// </summary>
    public class WorkerBonusOrderAction : WorkerOrderAction
    {
        /// <summary>
        /// Passing OrderType.WorkerBonus to the base ties this action to bonus orders.
        /// </summary>
        public WorkerBonusOrderAction() : base(OrderType.WorkerBonus)
        {
        }

        public override DtoBaseOrder CreateEmptyDtoClass()
        {
            return new DtoWorkerBonusOrder();
        }

        /// <summary>
        /// Copies the order-level bonus type, motivation and reason, then builds the per-worker
        /// sums. The stored bonus type is cast to the WorkerBonusType enum.
        /// </summary>
        public override DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, BaseOrder order)
        {
            var dtoOrd = (DtoWorkerBonusOrder) base.FillDtoWithInfo(dtoOrder, order);
            var ord = (WorkerBonusOrder) order;
            dtoOrd.BonusType = (WorkerBonusType) ord.BonusType;
            dtoOrd.Motiv = ord.Motivation;
            dtoOrd.Reason = ord.Reason;

            ConvertWorkers(dtoOrd);

            return dtoOrd;
        }

        /// <summary>
        /// конвертация работников в словарь 
        /// позиция работник - дополнительные преференции. Нужно для грида на клиенттской стороне
        /// </summary>
        private void ConvertWorkers(DtoWorkerBonusOrder dto)
        {
            // Rebuilt on each call, keyed by the converted worker, with department, job and sum
            // for the client grid.
            dto.BonusSumList = new Dictionary<DtoWorker, DtoWorkerBonusSum>();

            foreach (var dtoWorker in dto.Workers)
            {
                var stavka = StavkaDao.GetAnyOpenStavka(dtoWorker.Id, dto.OrderInfo.Date);

                // A worker with no open stavka at the order date gets empty job and department
                // strings instead of a failure.
                string jobName = stavka != null ? stavka.Job.ToString() : string.Empty;
                string depName = stavka != null ? stavka.Department : string.Empty;

                var worker = WorkerDao.Get(dtoWorker.Id);
                var dtoWork = worker.ToDtoWorker();
                double bonus = 0;
                
                // Looks for a bonus that this order created. With no match the sum stays 0. If
                // several match, the last one's money is kept.
                foreach (WorkerBonus workerBonus in worker.Bonuses)
                {
                    if(workerBonus.Order !=null && workerBonus.Order .Id==dto.Id)
                        bonus = workerBonus.Money;
                    
                }

                dto.BonusSumList.Add(dtoWork, new DtoWorkerBonusSum(dtoWork, depName, jobName, bonus));
            }
        }

        protected override DtoBaseOrder FillDtoWithBaseInfo(DtoBaseOrder dtoOrder, OrderType ordType,
                                                            IEnumerable<IHasId> orderItems)

        {
            // Base fills the common fields, then the sum rows are built for the workers on the
            // DTO.
            var rez = (DtoWorkerBonusOrder) base.FillDtoWithBaseInfo(dtoOrder, ordType, orderItems);
            ConvertWorkers(rez);
            return rez;
        }

        /// <summary>
        /// Deletes every bonus created by the cancelled order. The order record and worker links
        /// are left as they are.
        /// </summary>
        public override void Cancel(DtoOrderCancelOrder dtoOrderCancelOrder)
        {
            var order = dtoOrderCancelOrder.CancelledOrderInfo;
            var workerBonuses = WorkerBonusDao.GetCreatedByOrder(order.Id);
            foreach (var wb in workerBonuses)
            {
                WorkerBonusDao.Delete(wb);
            }
        }

        public override DtoBaseOrder Do(DtoBaseOrder dtoOrder)
        {
            var ord = (DtoWorkerBonusOrder) dtoOrder;

            // Bonus type, motivation and reason are stored on the order and copied again onto each
            // worker's bonus below.
            var order = new WorkerBonusOrder{
                OrderInfo = GetInfo(dtoOrder),
                BonusType = ord.BonusType,
                Motivation = ord.Motiv,
                Reason = ord.Reason
            };

            OrderDao.Save(order);
            // Flushed so the order is written before the links and bonuses that reference it.
            OrderDao.Flush();

            foreach (var dtoWorker in ord.Workers)
            {
                var ownerOrder = CreateWorkerToOrder(order, dtoWorker.Id);
                WorkerToOrderDao.Save(ownerOrder);

                // Money comes from BonusSumList, and the indexer throws if the worker has no
                // entry.
                var bonus = new WorkerBonus
                                {
                                    BonusType = ord.BonusType,
                                    Motivation = ord.Motiv,
                                    Reason = ord.Reason,
                                    Order = order,
                                    Money = ord.BonusSumList[dtoWorker].Sum
                                };

                // The bonus is added to the worker's collection and also saved on its own through
                // WorkerBonusDao.
                ownerOrder.Worker.Bonuses.Add(bonus);

                WorkerDao.Save(ownerOrder.Worker);
                WorkerBonusDao.Save(bonus);

            }
            return ord;
        }

        /// <summary>
        /// Updates the order fields, then pushes the same values and each edited sum onto the
        /// worker's existing bonus. This requires a bonus row for every listed worker, as created
        /// by Do.
        /// </summary>
        public override void SaveEditedOrder(DtoBaseOrder dtoOrder)
        {
            var order = (WorkerBonusOrder) OrderDao.Get(dtoOrder.Id);
            var dto = (DtoWorkerBonusOrder) dtoOrder;
            order.Motivation = dto.Motiv;
            order.Reason = dto.Reason;
            order.BonusType = dto.BonusType;
            OrderDao.Save(order);

            foreach (var dtoWorker in dto.Workers)
            {
                var bonus = WorkerBonusDao.Get(dto.Id, dtoWorker.Id);
                bonus.Motivation = order.Motivation;
                bonus.Reason = order.Reason;
                bonus.BonusType = order.BonusType;
                bonus.Money = dto.BonusSumList[dtoWorker].Sum;

                WorkerBonusDao.Save(bonus);
            }

        }

        /// <summary>
        /// The type check stops on errors first. The final rule checks that bonus amounts are not
        /// negative.
        /// </summary>
        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                return new List<IValidationRule>
                {
                    new DtoType(typeof(DtoWorkerBonusOrder)){StopOnErrors = true},
                    new WorkersExist(),
                    new HasOpenStavka(),
                    new Validation.Workers.BonusMonNotNegative()

                };
            }
        }


    }

    /// <summary>
    /// Командировка
    /// </summary>
    public class WorkerBusinessTripOrderAction : WorkerOrderAction
    {
        public override void Cancel(DtoOrderCancelOrder dtoOrderCancelOrder)
        {
            
        }

        /// <summary>
        /// Passing OrderType.BusinessTrip to the base ties this action to trip orders.
        /// </summary>
        public WorkerBusinessTripOrderAction() : base(OrderType.BusinessTrip){}

        /// <summary>
        /// Only the first worker is read for the job name, matching the HasOnlyOneWorker rule. The
        /// job comes from that worker's open stavka at the order date.
        /// </summary>
        public override DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, BaseOrder ord)
        {
            var dtoOrd = (DtoWorkerBusinessTripOrder) base.FillDtoWithInfo(dtoOrder, ord);
            dtoOrd.JobName = StavkaDao.GetAnyOpenStavka(dtoOrd.Workers[0].Id, dtoOrd.OrderInfo.Date).Job.PositionName;

            var order = (BusinessTripOrder) ord;
            dtoOrd.Length = order.Duration;
            dtoOrd.Destination = order.Destination;
            dtoOrd.Purpose = order.Purpose;
            // The reason document is flattened to its string form here, and FillData later matches
            // that string against the reason-type dictionary.
            dtoOrd.Reason = order.Reason.ToString();
            dtoOrd.ReasonDate = order.Reason.Date;
            dtoOrd.ReasonNumber = order.Reason.Number;      
            dtoOrd.StartDate = order.TripPeriod.BeginDate;
            dtoOrd.EndDate = order.TripPeriod.EndDate;
            dtoOrd.WhoPays = order.WhoPays;
            
            return dtoOrd;
        }

        /// <summary>
        /// New trip orders also get the first worker's position name from the open stavka.
        /// </summary>
        protected override DtoBaseOrder FillDtoWithBaseInfo(DtoBaseOrder dtoOrder, OrderType ordType,
                                                            IEnumerable<IHasId> orderItems)
        {
            var dtoOrd =
                (DtoWorkerBusinessTripOrder) base.FillDtoWithBaseInfo(dtoOrder, ordType, orderItems);
            dtoOrd.JobName = StavkaDao.GetAnyOpenStavka(dtoOrd.Workers[0].Id, dtoOrd.OrderInfo.Date).Job.PositionName;
            return dtoOrd; 
        }


        public override DtoBaseOrder CreateEmptyDtoClass()
        {
            return new DtoWorkerBusinessTripOrder();
        }

        /// <summary>
        /// Fills the order, saves and flushes it, then links only Workers[0], since this order type
        /// allows a single worker.
        /// </summary>
        public override DtoBaseOrder Do(DtoBaseOrder dtoOrder)
        {
            var ord = (DtoWorkerBusinessTripOrder) dtoOrder;
            var order = new BusinessTripOrder{OrderInfo = GetInfo(dtoOrder)};


            FillData(order, ord);

            OrderDao.Save(order);
            OrderDao.Flush();
            WorkerToOrderDao.Save(CreateWorkerToOrder(order, ord.Workers[0].Id));
            return ord;
        }


        /// <summary>
        /// Shared by Do and SaveEditedOrder. It replaces the reason document with a new one each
        /// time instead of editing the existing one.
        /// </summary>
        private void FillData(BusinessTripOrder order, DtoWorkerBusinessTripOrder dto)
        {
            order.Destination = dto.Destination;
            order.Duration = dto.Length;
            order.Purpose = dto.Purpose;
            order.WhoPays = dto.WhoPays;
            order.Reason = new ReasonDocument {Date = dto.ReasonDate, Number = dto.ReasonNumber};
            // If the reason text is found among the ReasonDocumentType entries, it is stored as
            // the document type; otherwise it is kept as free text in Other.
            if (DictionaryDao.GetAll<ReasonDocumentType>().Contains(dto.Reason))
            {
                order.Reason.Type = dto.Reason;
            }
            else
            {
                order.Reason.Other = dto.Reason;
            }

            order.TripPeriod = new Period(dto.StartDate, dto.EndDate);
        }

        /// <summary>
        /// Reloads the order and overwrites its trip fields through FillData. The worker link is
        /// left unchanged.
        /// </summary>
        public override void SaveEditedOrder(DtoBaseOrder dto)
        {
            var order = (BusinessTripOrder) OrderDao.Get(dto.Id);
            FillData(order, (DtoWorkerBusinessTripOrder) dto);
            OrderDao.Save(order);
        }

        /// <summary>
        /// The type check comes first with StopOnErrors, then the checks that workers exist, that
        /// there is exactly one of them, and that each has an open stavka.
        /// </summary>
        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                return new List<IValidationRule>
                           {
                               new DtoType(typeof (DtoWorkerBusinessTripOrder)) {StopOnErrors = true},
                               new WorkersExist(),
                               new HasOnlyOneWorker(),
                               new HasOpenStavka()
                           };
            }
        }
    }
}
