using System.Collections.Generic;
using System.Linq;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using Contracts.DTO.WorkerCard;
using DB.Objects;
using DB.Objects.Orders;
using DB.Objects.Orders.WorkerOrders;
using Server.Services.Orders.Validation;
using Server.Services.Orders.Validation.Workers;

namespace Server.Services.Orders.Worker {
	public class JobCancelledOrderAction: WorkerOrderAction {
		public JobCancelledOrderAction() : 
			base(OrderType.WorkerJobCancelled) {}

		protected JobCancelledOrderAction(OrderType orderType) : base(orderType) {}

		public override DtoBaseOrder CreateEmptyDtoClass() {
			return new DtoJobCancelledOrder();
		}

		public override void SaveEditedOrder(DtoBaseOrder dto) {
			//Пока не редактируется
		}

		/// <summary>
		/// Exactly one existing worker with an open post is required, which Do relies on when it
		/// reads Workers[0].
		/// </summary>
		public override IList<IValidationRule> ValidationRules {
			get {
				return new List<IValidationRule> {
					new DtoType(typeof (DtoJobCancelledOrder)){ StopOnErrors = true },
					new HasOnlyOneWorker(),
					new WorkersExist(),
					new HasOpenStavka(true),
					new DirectorJobCheck(OrderType)
				};
			}
		}
		//Получить информацию для отображения
		public override DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, BaseOrder order) {
			DtoJobCancelledOrder dtoJobCancelledOrder = (DtoJobCancelledOrder)base.FillDtoWithInfo(dtoOrder, order);
			JobCancelOrder finalOrder = (JobCancelOrder)order;
			dtoJobCancelledOrder.CancelledDate = finalOrder.FireDate;
			dtoJobCancelledOrder.CancelledReason = finalOrder.WhyFired;
			dtoJobCancelledOrder.OrganDate = finalOrder.AgreementDate;
			dtoJobCancelledOrder.Reason = finalOrder.Reason;
			dtoJobCancelledOrder.OrganNumber = finalOrder.AgreementNumber;
			dtoJobCancelledOrder.Stavka = ConverterService.ToDto(finalOrder.Stavka);
			return dtoJobCancelledOrder;
		}

		/// <summary>
		/// Ends the chosen post, then every other open extra post, saves the order, drops class
		/// supervision and links the worker. CancelledDate must be set, since .Value is read.
		/// </summary>
		public override DtoBaseOrder Do(DtoBaseOrder dto) {
			DtoJobCancelledOrder dtoSuggested = (DtoJobCancelledOrder)dto;
			long workerId = dtoSuggested.Workers[0].WorkerId;
			Stavka stavka = StavkaDao.Get(dtoSuggested.Stavka.Id);
			stavka.Period.EndDate = dtoSuggested.CancelledDate;
			StavkaDao.Save(stavka);
			//заканчиваем все совместительства сотрудника
			var listStavka = StavkaDao.GetAllOpenStavks(workerId, dtoSuggested.CancelledDate.Value).Where(t => t.JobType == JobType.ExtraJob);
			foreach (Stavka extraStavka in listStavka) {
				extraStavka.Period.EndDate = dtoSuggested.CancelledDate;
				StavkaDao.Save(extraStavka);
			}

			// Post details are copied into the order so it still shows them if the post changes
			// later.
			JobCancelOrder order = new JobCancelOrder {
				AgreementDate = dtoSuggested.OrganDate,
				AgreementNumber = dtoSuggested.OrganNumber,
				ContractDate = stavka.ContractDate,
				ContractNumber = stavka.ContractNumber,
				Department = stavka.Department,
				FireDate = dtoSuggested.CancelledDate,
				Job = stavka.Job,
				JobCharacter = stavka.JobCharacter,
				JobType = stavka.JobType,
				OrderInfo = GetInfo(dtoSuggested),
				Rating = stavka.Rating,
				Reason = dtoSuggested.Reason,
				Stavka = stavka,
				StavkaPercent = stavka.StavkaPercent,
				WhyFired = dtoSuggested.CancelledReason,
				WorkerQualification = stavka.Qualification
			};

			SaveOrder(order);
			// Запишем информацию, что у класса больше нет классного руководителя
			var schoolclasses = SchoolClassDao.GetClassesByClassMaster(workerId, ContextService.StudyPlanId);
			// Classes lose their supervisor only within the current study plan; the system type
			// marks that a new one is set only by a new appointment.
			foreach(var sc in schoolclasses) {
				sc.ClassMaster = null;
				sc.ClassMasterType = ClassMasterType.Система; // Если бросить преподавание, то классный руководитель изменится только при новом назначении
				SchoolClassDao.Save(sc);
			}
			//Работник-приказ
			WorkerToOrder workerToOrder = CreateWorkerToOrder(order, workerId);
			WorkerToOrderDao.Save(workerToOrder);
			return dtoSuggested;
		}

		//Отменить приказ
		public override void Cancel(DtoOrderCancelOrder dtoOrderCancelOrder) {
			var canceledOrder = (JobCancelOrder)OrderDao.Get(dtoOrderCancelOrder.CancelledOrderInfo.Id);
			var stavka = canceledOrder.Stavka;
			canceledOrder.Stavka.Period.EndDate = Contracts.DTO.Components.Period.Infinity;//ставка того же работника
			OrderDao.Save(canceledOrder);
			StavkaDao.Save(stavka);
			//открываем совместительства, которые приказ закончил той же датой
			var extraStavkas = StavkaDao.GetAllOpenStavks(stavka.Worker.Id, canceledOrder.FireDate.Value)
				.Where(t => t.JobType == JobType.ExtraJob && t.Period.EndDate == canceledOrder.FireDate);
			foreach (Stavka extraStavka in extraStavkas) {
				extraStavka.Period.EndDate = Contracts.DTO.Components.Period.Infinity;
				StavkaDao.Save(extraStavka);
			}
		}
	}
}
