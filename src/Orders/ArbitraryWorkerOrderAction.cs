/*
 * Handles an arbitrary order that lists workers. Creating it saves the order and one worker link
 * per listed worker, and the pre-filled text is an RTF table of registry number, name and job. The
 * job comes from any stavka open at the current time and is gathered into a private flat row type
 * so GenerateRtfTable can read it by property path. Editing updates the title, text and order
 * number but not the worker links.
 */
using System.Collections.Generic;
using System.Linq;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using DB.Objects;

namespace Server.Services.Orders
{
    public class ArbitraryWorkerOrderAction : ArbitraryOrderAction
    {
        public ArbitraryWorkerOrderAction():base(OrderType.ARBITRARY_WORKER_ORDER){}

        public override DtoBaseOrder CreateEmptyDtoClass()
        {
            return new DtoArbitraryWorkerOrder();
        }

        public override DtoBaseOrder Do(DtoBaseOrder dto)
        {
            DtoArbitraryWorkerOrder dtoOrder = (DtoArbitraryWorkerOrder) dto;
            DB.Objects.Orders.WorkerOrders.ArbitraryWorkerOrder order = new DB.Objects.Orders.WorkerOrders.ArbitraryWorkerOrder();

            SaveOrder(FillArbitraryOrder(order, dto));

            foreach (DtoWorker worker in dtoOrder.Workers)
            {
                WorkerToOrderDao.Save( CreateWorkerToOrder(order, worker.Id));
            }

            return dto;
        }

        protected override DtoBaseOrder FillDtoWithBaseInfo(DtoBaseOrder dto, OrderType ordType, IEnumerable<IHasId> orderItems)
        {
            base.FillDtoWithBaseInfo(dto, ordType, orderItems);
            // Materialised once because the same list feeds both the table rows and the Workers
            // DTO list.
            IList<Worker> workers = WorkerDao.GetAll(orderItems).ToList();
            // Makes one StavkaDao lookup per worker. The widths 20, 40 and 40 below give cell
            // edges 2080, 6240 and 10400.
            IList<object> tmpWorkers= new List<object>(workers.Select(t=> new ArbitraryWorkerOrderTempItem{RegNumber = t.RegistryNumber, Fio = t.Person.Fio, Stavka = StavkaDao.GetAnyOpenStavka(t.Id, ContextService.Now)}));
            
            ((IDtoArbitraryOrder)dto).RtfText = GenerateRtfTable(tmpWorkers, new [] {@"RegNumber", @"Fio.LongFio", @"JobName"}, new [] {"Табельный номер", "ФИО", "Должность"}, new [] { 20, 40, 40 });
            ((DtoWorkerOrder)dto).Workers = ConvertWorkersToDto(workers);      
            return dto; 
        }

        public override DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, DB.Objects.Orders.BaseOrder order)
        {
            base.FillDtoWithInfo(dtoOrder, order);
            ((DtoWorkerOrder) dtoOrder).Workers = ConvertWorkersToDto(WorkerToOrderDao.GetWorkers(order.Id));
            return dtoOrder;
        }

        public override void SaveEditedOrder(DtoBaseOrder ordDto)
        {
            IDtoArbitraryOrder dto = (IDtoArbitraryOrder)ordDto;

            DB.Objects.Orders.WorkerOrders.ArbitraryWorkerOrder order = GetSavedOrder<DB.Objects.Orders.WorkerOrders.ArbitraryWorkerOrder>(ordDto.Id);
            order.Name = dto.Title;
            order.Text = encoding.GetBytes(dto.RtfText);
            // Unlike the other arbitrary edits here, the number typed on the DTO is copied onto
            // the stored order.
            order.OrderInfo.Number = ordDto.OrderInfo.Number;

            OrderDao.Save(order);
        }

        private class ArbitraryWorkerOrderTempItem
        {
            public string RegNumber { get; set; }
            public Contracts.DTO.Components.Fio Fio { get; set; }
            public DB.Objects.Stavka Stavka { get; set; }
            public string JobName
            {
                get
                {
                    // A worker with no open stavka gets an empty job cell instead of failing on
                    // Stavka.Job.
                    if (Stavka == null)
                    {
                        return string.Empty;
                    }
                    return Stavka.Job.PositionName;
                }
            }
        }
    }
}
