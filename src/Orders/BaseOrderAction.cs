using System;
using System.Collections.Generic;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using Contracts.Services;
using Contracts.Utils;
using DB.Dao.Interfaces;
using DB.Objects;
using DB.Objects.Orders;
using DB.Services.Interfaces;
using Server.Services.Orders.Validation;
using Server.Services.Orders.Worker;

namespace Server.Services.Orders {
	public abstract partial class BaseOrderAction : IOrderAction {
		private readonly OrderType orderType;

		public ISubjectDao SubjectDao { protected get; set; }
		public IDictionaryService DictionaryService { protected get; set; }
		public IConverterService ConverterService { protected get; set; }
		public IStavkaDao StavkaDao { protected get; set; }
		public IOuDao OuDao { protected get; set; }
		public IOrderDao OrderDao { protected get; set; }
		public IContextService ContextService { protected get; set; }
		public IStudyYearDao StudyYearDao { protected get; set; }
		public IDictionaryDao DictionaryDao { protected get; set; }
		public IWorkerDao WorkerDao { protected get; set; }
		public IWorkerToOrderDao WorkerToOrderDao { protected get; set; }
		public IStudentDao StudentDao { protected get; set; }
		public IStudentToOrderDao StudentToOrderDao { protected get; set; }
		public IStudentInClassDao StudentInClassDao { protected get; set; }
		public ISchoolClassDao SchoolClassDao { protected get; set; }

		protected OrderType OrderType {
			get { return orderType; }
		}

		/// <summary>
		/// Builds a blank order of this type, prefilled with type, current date, school, study year
		/// and next number; orderItems picks the people a subclass lists.
		/// </summary>
		public virtual DtoBaseOrder CreateEmptyOrder(IEnumerable<IHasId> orderItems) {
			return FillDtoWithBaseInfo(CreateEmptyDtoClass(), OrderType, orderItems);
		}

		//Получить информацию для отображения
		public virtual DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, BaseOrder order) {
			dtoOrder.Id = order.Id;
			dtoOrder.OrderInfo = ConverterService.ToDtoOrderInfo(order.OrderInfo);
			return dtoOrder;
		}

		public abstract DtoBaseOrder CreateEmptyDtoClass();

		public abstract DtoBaseOrder Do(DtoBaseOrder dto);

		public abstract void SaveEditedOrder(DtoBaseOrder dto);


		//По умолчанию редактируем только приказы нашего типа
		public virtual IList<IValidationRule> ValidationEditRules {
			// Editing is checked by the same rules as creation unless a subclass overrides this.
			get { return ValidationRules; }
		}

		//По умолчанию все приказы нашего типа проходят. Поэтому можно не переопределять этот метод.
		public virtual IList<IValidationRule> ValidationRules {
			// A fresh list on each read, so callers may change it without affecting others. The
			// school check stops further rules when it fails.
			get {
				return new List<IValidationRule> {
					new OuServerType(){StopOnErrors = true},
					new ValidateOrderType(OrderType)
				};
			}
		}

		protected virtual DtoBaseOrder FillDtoWithBaseInfo(DtoBaseOrder dto, OrderType ordType, IEnumerable<IHasId> orderItems) {
			// Throws if the order type dictionary lacks this type.
			OrderTypeEx exOrder = OrderTypes[ordType];
			if (dto.OrderInfo == null) {
				dto.OrderInfo = new DtoOrderInfo();
			}
			dto.OrderInfo.OrderType = exOrder;
			// The date is set first because the study year lookup and the number both depend on
			// it.
			dto.OrderInfo.Date = ContextService.Now;
			Ou ou = OuDao.Get(this.ContextService.OuId);
			dto.OrderInfo.OuId = ou.Id;
			dto.OrderInfo.OuName = ou.OuName;
			dto.OrderInfo.OuShortName = ou.OuShortName;
			StudyYear studyYear = StudyYearDao.GetByDate(dto.OrderInfo.Date);
			// Fails when no study year covers the current date, so a blank order cannot be built
			// outside a known year.
			KAssert.IsNotNull(studyYear, "Нет учебного года в базе, соответствующего текущей дате");
			dto.OrderInfo.StudyYear = studyYear.ToString();
			// Must run last: the number uses the prefix, date and school already set on the DTO.
			dto.OrderInfo.Number = CreateOrderNumber(dto);
			return dto;
		}

		public virtual string CreateOrderNumber(DtoBaseOrder dto) {
			// Uses this action's own type, not the ordType argument, so the prefix always matches
			// the class.
			OrderTypeEx exOrder = OrderTypes[orderType];
			return OrderDao.GetNextOrderNumber(exOrder.Prefix, dto.OrderInfo.Date, dto.OrderInfo.OuId);
		}

		private EnumDict<OrderType, OrderTypeEx> orderTypes;

		public EnumDict<OrderType, OrderTypeEx> OrderTypes {
			get {
				// Loaded once per instance on first use, so dictionary changes made later are not
				// seen by this instance.
				if (orderTypes == null) {
					orderTypes = new EnumDict<OrderType, OrderTypeEx>(DictionaryDao.GetAll<OrderTypeEx>());
				}
				return orderTypes;
			}
		}


		protected void SaveOrder(BaseOrder order) {
			OrderDao.Save(order);
		}

		protected OrderInfo GetInfo(DtoBaseOrder dto) {
			// The signer is optional; without one the order is saved with no boss.
			Stavka boss = dto.OrderInfo.Signer != null ? StavkaDao.Get(dto.OrderInfo.Signer.StavkaId) : null;
			return new OrderInfo() {
				Boss = boss,
				Number = dto.OrderInfo.Number,
				OrderDate = ContextService.Now,
				OrderType = dto.OrderInfo.OrderType.Key,
				Ou = this.OuDao.Get(ContextService.OuId),
				StudyYear = StudyYearDao.Get(ContextService.StudyYearId)
				};
		}

		protected BaseOrderAction(OrderType orderType) {
			this.orderType = orderType;
		}

		protected virtual StudentToOrder CreateStudentToOrder(StudentOrder order, long studentId) {
			return new StudentToOrder {
				Order = order, Student = StudentDao.Get(studentId)
			};
		}

		public virtual IList<DtoOrderStudent> ConvertStudentsToDto(IEnumerable<Student> list, DateTime orderDate) {
			return list.ConvertToList(s => ConverterService.ToDtoOrderStudent(s, orderDate));
		}

		protected virtual WorkerToOrder CreateWorkerToOrder(WorkerOrder order, long workerId) {
			return new WorkerToOrder {
				Order = order, Worker = WorkerDao.Get(workerId)
			};
		}

		public virtual IList<DtoWorker> ConvertWorkersToDto(IEnumerable<DB.Objects.Worker> list) {
			return list.ConvertToList(w => w.ToDtoWorker());
		}
	}
}
