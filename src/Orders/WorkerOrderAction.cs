using System.Collections.Generic;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using DB.Dao.Interfaces;
using DB.Objects.Orders;

namespace Server.Services.Orders {
	public abstract class WorkerOrderAction : BaseOrderAction {
		public IWorkerBonusDao WorkerBonusDao { protected get; set; }
		public IVacationDao VacationDao { protected get; set; }
		public ILessonDao LessonDao { protected get; set; }
		public IAttestationDao AttestationDao { protected get; set; }

		protected WorkerOrderAction(OrderType orderType) : base(orderType) {}

		/// <summary>
		/// Adds the selected workers to the header; orderItems are worker ids here.
		/// </summary>
		protected override DtoBaseOrder FillDtoWithBaseInfo(DtoBaseOrder dto, OrderType ordType, IEnumerable<IHasId> orderItems) {
			DtoWorkerOrder dtoOrder = (DtoWorkerOrder) base.FillDtoWithBaseInfo(dto, ordType, orderItems);
			dtoOrder.Workers = ConvertWorkersToDto(WorkerDao.GetAll(orderItems));
			return dtoOrder;
		}

		public override DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, BaseOrder order) {
			// Workers are reloaded from the worker-order links, not taken from the order itself.
			base.FillDtoWithInfo(dtoOrder, order);
			((DtoWorkerOrder)dtoOrder).Workers = ConvertWorkersToDto(WorkerToOrderDao.GetWorkers(order.Id));
			return dtoOrder;
		}

		protected virtual void SaveWorkerInOrders(IList<WorkerToOrder> workerToOrders) {
			WorkerToOrderDao.SaveAll(workerToOrders);
		}
	}
}
