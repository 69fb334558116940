using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using Contracts.DTO.WorkerCard;
using Contracts.Utils;
using DB.Objects.Orders;
using DB.Objects.Orders.WorkerOrders;
using System.Collections.Generic;

namespace Server.Services.Orders {
	public abstract class JobSuggestedOrderAction: WorkerOrderAction {
		protected EnumDict<JobType, JobTypeEx> jobTypes;

		protected JobSuggestedOrderAction(OrderType orderType) : base(orderType) {
		}

		/// <summary>
		/// Loaded once per instance on first use.
		/// </summary>
		protected EnumDict<JobType, JobTypeEx> JobTypes {
			get {
				if (jobTypes == null) {
					jobTypes = DictionaryService.GetEnum<JobType, JobTypeEx>();
				}
				return jobTypes;
			}
		}

		protected override DtoBaseOrder FillDtoWithBaseInfo(DtoBaseOrder dto, OrderType ordType, IEnumerable<IHasId> orderItems) {
			DtoJobSuggestedOrder dtoOrder = (DtoJobSuggestedOrder) base.FillDtoWithBaseInfo(dto, ordType, orderItems);
			// A new post starts on the order date and has no end date until one is entered.
			dtoOrder.Stavka = new DtoStavka() {
				WorkingStartDate = dto.OrderInfo.Date,
				WorkingEndDate = null
			};
			return dtoOrder;
		}

		public override DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, BaseOrder order) {
			base.FillDtoWithInfo(dtoOrder, order);
			((DtoJobSuggestedOrder)dtoOrder).Stavka = new DtoStavka() {
				ContractDate = ((JobSuggestedOrder) order).ContractDate,
				ContractNumber = ((JobSuggestedOrder) order).ContractNumber,
				Department = ((JobSuggestedOrder) order).Department,
				ExtraMoney = new Money(((JobSuggestedOrder) order).ExtraMoney),
				Job = ConverterService.ToDto(((JobSuggestedOrder) order).Job),
				JobCharacter = ((JobSuggestedOrder) order).JobCharacter,
				JobType = JobTypes[((JobSuggestedOrder) order).JobType],
				Money = new Money(((JobSuggestedOrder) order).Money),
				Qualification = ((JobSuggestedOrder) order).WorkerQualification,
				Rating = ((JobSuggestedOrder) order).Rating,
				StavkaPercent = ((JobSuggestedOrder) order).StavkaPercent,
				TrialPeriod = ((JobSuggestedOrder) order).TrialPeriod,
				WorkingStartDate = ((JobSuggestedOrder) order).BeginDate,
				WorkingEndDate = ((JobSuggestedOrder) order).EndDate
			};
			return dtoOrder;
		}
	}
}
