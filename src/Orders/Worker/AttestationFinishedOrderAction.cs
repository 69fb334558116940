/*
 * Order action for the attestation-finished worker order type: it fills the DTO for display,
 * applies the order and undoes it. Do saves the order and links each worker. It also records an
 * Attestation holding the new rating and the open rate's old rating and qualification, then writes
 * the new values to the rate and the worker. Cancel reads the stored old values back and deletes
 * the Attestation, so it relies on Do having saved one per worker. Both DTO-filling paths rebuild
 * the per-worker grid from the current worker and open rate.
 */
namespace Server.Services.Orders.Worker
{
    using System.Collections.Generic;

    using Contracts.DTO;
    using Contracts.DTO.Dictionaries;
    using Contracts.DTO.Orders;
    using Contracts.Services;

    using DB.Objects;
    using DB.Objects.Orders;
    using DB.Objects.Orders.WorkerOrders;

    using Server.Services.Orders.Validation;

    using AttestationReason = Contracts.DTO.Components.AttestationReason;
    using ReasonDocument = Contracts.DTO.Components.ReasonDocument;

    public class AttestationFinishedOrderAction : WorkerOrderAction
    {
        public AttestationFinishedOrderAction() : base(OrderType.AttestationFinished)
        {
        }

        public override DtoBaseOrder CreateEmptyDtoClass()
        {
            return new DtoAttestationOrder();
        }

        /// <summary>
        /// The base fields are filled first, then the grid is rebuilt with rating and job name
        /// taken from the rate open on the order's date.
        /// </summary>
        protected override DtoBaseOrder FillDtoWithBaseInfo(DtoBaseOrder dtoOrder, OrderType ordType, IEnumerable<IHasId> orderItems)
        {
            var dto = (DtoAttestationOrder)base.FillDtoWithBaseInfo(dtoOrder, ordType, orderItems);
            ConvertWorkers(dto);
            return dto;
        }
        
        public override DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, BaseOrder order)
        {
            // ConvertWorkers first seeds each rating from the current rate. The loop then replaces
            // it with the rating saved on that worker's Attestation, or null when there is none.
            var dto = (DtoAttestationOrder) base.FillDtoWithInfo(dtoOrder, order);
            var workerOrd = (AttestationFinishedOrder)order;
            dto.AttestationDate = workerOrd.AttestationDate;
            dto.QualificationType = workerOrd.QualificationType;
            dto.UstavNumber = workerOrd.Paragraph;
            ConvertWorkers(dto);
            // Grid keys are new DtoWorker objects from ToDtoWorker, so this indexer relies on
            // DtoWorker equality to match the entries of dto.Workers.
            foreach (DtoWorker worker in dto.Workers)
            {
                // The Attestation is found by order id and worker id, the same pair Cancel uses.
                Attestation att = AttestationDao.Get(order.Id, worker.Id);
                if (att == null)
                {
                    dto.DtoAttestationOrderGrids[worker].WorkerRating = null;
                }
                else
                {
                    dto.DtoAttestationOrderGrids[worker].WorkerRating = att.Rating;
                }
            }
           
            return dto;
        }

        /// <summary>
        /// Replaces any existing grid with a new dictionary holding one entry per worker on the
        /// DTO. Each entry is keyed by the DtoWorker built from the stored worker.
        /// </summary>
        private void ConvertWorkers(DtoAttestationOrder dto)
        {
            
            dto.DtoAttestationOrderGrids = new Dictionary<DtoWorker, DtoAttestationOrderGrid>();
            foreach (var dtoWorker in dto.Workers)
            {
                var worker = WorkerDao.Get(dtoWorker.Id);
                DtoWorker dtoWrk = worker.ToDtoWorker();
                // Each worker is expected to have an open rate on the order's date, since its
                // rating and job are read straight from it.
                var stavka = StavkaDao.GetAnyOpenStavka(dtoWorker.Id, dto.OrderInfo.Date);
                var grid = new DtoAttestationOrderGrid(dtoWrk);
                grid.WorkerRating = stavka.Rating;
                grid.JobName = stavka.Job.PositionName;
                dto.DtoAttestationOrderGrids.Add(dtoWrk, grid);
            }
        }

        /// <summary>
        /// Undoes Do for each worker: restores the old qualification and rating on an open rate
        /// found by the cancelled order's date, and the worker's qualification to the rate's old
        /// one, then deletes the certification record.
        /// </summary>
        public override void Cancel(DtoOrderCancelOrder dtoOrderCancelOrder)
        {

            // The rate is found with the cancelled order's date, the same date Do used when it
            // changed the rate.
            DtoOrderInfo ordInfo = dtoOrderCancelOrder.CancelledOrderInfo;
            var workers = WorkerToOrderDao.GetWorkers(ordInfo.Id);
            foreach (Worker worker in workers)
            {
                Attestation att = AttestationDao.Get(ordInfo.Id, worker.Id);

                Stavka stavka = StavkaDao.GetAnyOpenStavka(worker.Id, ordInfo.Date);
                // These are the values Do copied from the rate before overwriting it.
                stavka.Qualification = att.OldQualification;
                stavka.Rating = att.OldRating;
                StavkaDao.Save(stavka);
                // Do set the worker's qualification to the same value as the rate's.
                worker.Qualification = att.OldQualification;
                WorkerDao.Save(worker);
                // Deleted only after its old values have been copied back.
                AttestationDao.Delete(att);
            }
        }

        public override DtoBaseOrder Do(DtoBaseOrder dtoOrder)
        {
            var dto = (DtoAttestationOrder)dtoOrder;
            var ord = new AttestationFinishedOrder();
            ord.OrderInfo = GetInfo(dtoOrder);

            ord.AttestationDate = dto.AttestationDate;
            ord.Paragraph = dto.UstavNumber;
            // The reason number and date are stored both as the order's protocol and, further
            // down, as each Attestation's reason.
            ord.Protocol = new ReasonDocument();
            ord.Protocol.Number = dto.ReasonNumber;
            ord.Protocol.Date = dto.ReasonDate;
            ord.QualificationType = dto.QualificationType;
            // Flushed so the order is written before the worker links and Attestations that refer
            // to it.
            OrderDao.Save(ord);
            OrderDao.Flush();
            foreach (DtoWorker worker in dto.Workers)
            {
                WorkerToOrder workerToOrder = CreateWorkerToOrder(ord, worker.Id);
                WorkerToOrderDao.Save(workerToOrder);
                var att = new Attestation();
                att.AttestationDate = ord.AttestationDate;
                // No decision text is stored. The reason document type and ordering body are set
                // from fixed text through explicit conversions.
                att.AttestationDecision = string.Empty;
                att.Reason = new AttestationReason(dto.ReasonNumber,
                    dto.ReasonDate, (AttestationReasonDocumentType)"Приказ");
                att.OrderOrgan = (PrikazOrganType) "Образовательное учреждение";
                att.Rating = dto.DtoAttestationOrderGrids[worker].WorkerRating;
                att.CreatedByOrder = ord;
                // The rate's current rating and qualification are copied into the Attestation
                // before being overwritten below; Cancel restores from these.
                var stavka = StavkaDao.GetAnyOpenStavka(worker.Id, dto.OrderInfo.Date);
                att.OldRating = stavka.Rating;
                att.OldQualification = stavka.Qualification;
                AttestationDao.Save(att);
                // Worker qualification is changed to the same value as the rate's; Cancel restores
                // it from the rate's old qualification.
                workerToOrder.Worker.Qualification = ord.QualificationType;
                workerToOrder.Worker.Attestations.Add(att);
                WorkerDao.Save(workerToOrder.Worker);
                // The rating comes from the DTO grid and the qualification from the DTO, matching
                // what the worker just received.
                stavka.Rating = dto.DtoAttestationOrderGrids[worker].WorkerRating;
                stavka.Qualification = dto.QualificationType;
                StavkaDao.Save(stavka);

            }
            return dto;
        }

        /// <summary>
        /// No stored data changes when an edited order is saved.
        /// </summary>
        public override void SaveEditedOrder(DtoBaseOrder dto)
        {
            // ничего не надо
        }

        /// <summary>
        /// A new list is built on each get. If DtoType reports errors, its StopOnErrors flag makes
        /// ValidationContext.Execute stop before WorkersExist casts the order to DtoWorkerOrder.
        /// </summary>
        public override System.Collections.Generic.IList<IValidationRule> ValidationRules
        {
            get
            {
                return new System.Collections.Generic.List<IValidationRule>()
                           {
                               new DtoType(typeof(DtoAttestationOrder)) { StopOnErrors = true },
                               new WorkersExist(),
                               new HasOpenStavka(),
                           };
            }
        }
    }
}
