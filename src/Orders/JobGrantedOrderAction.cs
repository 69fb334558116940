using System;
using System.Collections.Generic;
using System.Linq;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using DB.Objects;
using DB.Objects.Orders.WorkerOrders;
using DB.Objects.Orders;
using Server.Services.Orders.Validation;
using Server.Services.Orders.Validation.Workers;

namespace Server.Services.Orders
{
    /// <summary>
    /// Действие распоряжения "О приеме работника на должность".
    /// Устанавливает СВОДКИ, СТАВКИ и распоряжения "О приеме работника на должность"
    /// для работника ЛЮБОГО ТИПА
    /// </summary>
    public class JobGrantedOrderAction : JobSuggestedOrderAction
    {
        public JobGrantedOrderAction() : base(OrderType.JobGranted) { }

        protected JobGrantedOrderAction(OrderType orderType) : base(orderType) { }


        public override DtoBaseOrder Do(DtoBaseOrder dto)
        {
            // Validation rules guarantee this cast succeeds: DtoType stops on error before any
            // other rule runs.
            var currentOrder = (DtoJobGrantedOrder)dto;
            var job = DictionaryDao.GetJob(currentOrder.Stavka.Job.Id);
            //установка ставки
            var worker = WorkerDao.Get(currentOrder.Workers[0].WorkerId);

            //Если ОУ рабочего не является ОУ, для которого формируется приказ, происходит перевод
            worker.Ou = OuDao.Get(currentOrder.OrderInfo.OuId);
            // The worker is reassigned to the order's school before the rate is created, so the
            // new rate belongs to the worker at that school.
            WorkerDao.Save(worker);

            var stavka = new Stavka
                             {
                                 Worker = worker,
                                 Period = new Period()
                             };
            // UpdateFromDto fills the rate's fields, including the period, from the DTO; the end
            // date is then overwritten so the rate stays open indefinitely.
            stavka.UpdateFromDto(currentOrder.Stavka, job);
            stavka.Period.EndDate = Period.Infinity;
            StavkaDao.Save(stavka);

            //создание и сохранение приказа
            JobGrantedOrder order = new JobGrantedOrder
                                        {
                                            //workerParams
                                            ContractDate = stavka.ContractDate,
                                            ContractNumber = stavka.ContractNumber,
                                            Department = stavka.Department,
                                            BeginDate = stavka.Period.BeginDate,
                                            EndDate = stavka.Period.EndDate,
                                            ExtraMoney = stavka.ExtraMoney,
                                            Job = job,
                                            JobCharacter = stavka.JobCharacter,
                                            JobType = stavka.JobType,
                                            Money = stavka.Money,
                                            OrderInfo = GetInfo(currentOrder),
                                            Rating = stavka.Rating,
                                            Reason = stavka.Reason,
                                            Stavka = stavka,
                                            StavkaPercent = stavka.StavkaPercent,
                                            TrialPeriod = stavka.TrialPeriod,
                                            WorkerQualification = stavka.Qualification
                                        };
            // The order is saved before the worker link is built, so the link can refer to a
            // persisted order.
            SaveOrder(order);
            var orderToWorker = CreateWorkerToOrder(order, worker.Id);
            WorkerToOrderDao.Save(orderToWorker);
            return dto;
        }

        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                return
                    new List<IValidationRule>
                        {
                            //проверка DTO
                            new DtoType(typeof(DtoJobGrantedOrder))
                                {
                                    // A wrong DTO type halts validation here, since later rules
                                    // and Do assume a DtoJobGrantedOrder.
                                    StopOnErrors = true
                                },

                            new HasOnlyOneWorker(),

                            new WorkersExist(),

                            new HasOpenStavka(false),

                            new DirectorJobCheck(OrderType)
                        };
            }
        }

        public override DtoBaseOrder CreateEmptyDtoClass()
        {
            return new DtoJobGrantedOrder();
        }

        public override void SaveEditedOrder(DtoBaseOrder dto)
        {
            // Editing an applied hiring order is not supported; callers reach an exception here.
            throw new NotImplementedException();
        }

        public override void Cancel(DtoOrderCancelOrder dtoOrderCancelOrder)
        {
            var orderToCancel = dtoOrderCancelOrder.CancelledOrderInfo;
            var order = OrderDao.Get<JobGrantedOrder>(orderToCancel.Id);
            var worker = order.Stavka.Worker;
            //получим время прекращения (им является дата увольнения)
            var date = order.Stavka.Period.EndDate.Value;
            var stavka = order.Stavka;
            //удаляем все открытые почасовые ставки
            //предполагается, что почасовые ставки выдаются только преподавателям
            System.Linq.Expressions.Expression<Func<Stavka, bool>> predicate = t => t.JobType == JobType.Peremennay;
            // Hourly rates open on the cancellation date are removed together with the cancelled
            // rate; the cancelled rate itself is left out here and deleted below, once the order no
            // longer refers to it.
            IEnumerable<Stavka> ratesToDelete =
                //вообще все открытые (на текущее время) ставки
                StavkaDao.GetAllOpenStavks(worker.Id, dtoOrderCancelOrder.OrderInfo.Date)
                         //только почасовые
                         .Where(predicate.Compile())
                         //кроме ставки самого приказа
                         .Where(t => t.Id != stavka.Id);

            StavkaDao.DeleteAll(ratesToDelete);
            // The order's reference to the rate is cleared and saved before the rate is deleted,
            // so the order does not point at a deleted row.
            order.Stavka = null;
            OrderDao.Save(order);
            StavkaDao.Delete(stavka);
            // A true result means the worker still holds another open rate at the cut-off date, so
            // lessons are kept.
            var hasOpenStavka = StavkaDao.HasOpenStavka(worker.Id, date);
            if (!hasOpenStavka)
            {
                //если это было последнее место работы, то удаляем работника из всех расписаний,
                //которые действительны, хотя бы один день после увольнения
                var lessonsForTeacher = LessonDao.GetForWorker(worker.Id, date);
                foreach (var lesson in lessonsForTeacher)
                {
                    // Lessons stay in the schedule but lose their teacher when the worker has no
                    // other open rate.
                    lesson.Teacher = null;
                    LessonDao.Save(lesson);
                }
            }
        }
    }
}
