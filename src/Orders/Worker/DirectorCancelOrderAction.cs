using System.Collections.Generic;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using DB.Objects;
using DB.Objects.Orders.WorkerOrders;
using Server.Services.Orders.Validation;
using Server.Services.Orders.Validation.Workers;

namespace Server.Services.Orders.Worker {
	public class DirectorCancelOrderAction : JobCancelledOrderAction {
		public DirectorCancelOrderAction() : base(OrderType.WorkerDirectorCancelled) {}

		protected override DtoBaseOrder FillDtoWithBaseInfo(DtoBaseOrder dto, OrderType ordType, IEnumerable<IHasId> orderItems) {
			var sug = (DtoJobCancelledOrder)base.FillDtoWithBaseInfo(dto, ordType, orderItems);
			// Dictionary job id 1 is taken as the head's post; its position name finds the
			// worker's post open now.
			Job postOfBoss = DictionaryDao.GetJob(1L);
			// Overrides the post in the blank order with the head's post, so Do dismisses from
			// that post.
			Stavka bossStavka = StavkaDao.GetStavkaByJob(sug.Workers[0].WorkerId, postOfBoss.PositionName, ContextService.Now);
			sug.Stavka = ConverterService.ToDto(bossStavka);
			return sug;
		}

		public override IList<IValidationRule> ValidationRules {
			get
			{
				return new List<IValidationRule> {
					new DtoType(typeof (DtoJobCancelledOrder)){ StopOnErrors = true },
					new HasOnlyOneWorker(),
					new WorkersExist(),
					new HasOpenStavka(true),
					new DirectorJobCheck(OrderType)
				};
			}
		}

		public override DtoBaseOrder CreateEmptyDtoClass() {
			return new DtoJobCancelledOrder();
		}

		public override DtoBaseOrder Do(DtoBaseOrder dto) {
			// The general dismissal runs first; the school's director is cleared only after it has
			// succeeded.
			DtoBaseOrder sug = base.Do(dto);
			Ou ou = OuDao.Get(ContextService.OuId);
			ou.Passport.Director = null;
			OuDao.Save(ou);
			return sug;
		}

		/// <summary>
		/// The director is restored from the post's worker before the post is reopened by the base.
		/// </summary>
		public override void Cancel(DtoOrderCancelOrder dtoOrderCancelOrder) {
			DtoOrderInfo order = dtoOrderCancelOrder.CancelledOrderInfo;
			var canceledOrder = (JobCancelOrder)OrderDao.Get(order.Id);
			DB.Objects.Worker director = canceledOrder.Stavka.Worker;
			Ou ou = OuDao.Get(ContextService.OuId);
			ou.Passport.Director = director;
			OuDao.Save(ou);
			base.Cancel(dtoOrderCancelOrder);
		}
	}
}
