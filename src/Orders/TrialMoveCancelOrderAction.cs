namespace Server.Services.Orders
{
    using System.Collections.Generic;
    using System.Linq;

    using Contracts.DTO;
    using Contracts.DTO.Components;
    using Contracts.DTO.Dictionaries;
    using Contracts.DTO.Orders;

    using DB.Objects;
    using DB.Objects.Orders;
    using DB.Objects.Orders.StudentOrders;

    using Contracts.Utils;

    using Server.Services.Orders.Validation;

    /// <summary>
    /// Приказ об отмене приказа о переводе учеников в следующий класс
    /// </summary>
    public class TrialMoveCancelOrderAction : MoveClassUpDownOrderAction
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TrialMoveCancelOrderAction"/> class.
        /// </summary>
        public TrialMoveCancelOrderAction()
            : base(OrderType.TrialMoveCancel)
        {
        }

        /// <summary>
        /// Gets the ValidationRules.
        /// </summary>
        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                IList<IValidationRule> validationRules = base.ValidationRules;
                // The order is for exactly one student, which is why the fill methods below read
                // only the first student.
                validationRules.Add(new HasStudent());
                // The conditional promotion being cancelled must come from the previous study
                // year.
                validationRules.Add(new StudentsHaveOrderInPrevYear(OrderType.TrialMoveToNextClass, "Приказ об условном переводе учащихся в следующий класс"));
                validationRules.Add(new StudentsStudyType(StudyType.Extern, false, "экстернат"));
                return validationRules;
            }
        }

        /// <summary>
        /// Создаёт пустой класс DTO для данного приказа
        /// </summary>
        /// <returns>dto</returns>
        public override DtoBaseOrder CreateEmptyDtoClass()
        {
            return new DtoTrialMoveCancelOrder();
        }

        /// <summary>
        /// Создает приказ
        /// </summary>
        /// <param name="dto">Приказ</param>
        /// <returns>Результат</returns>
        public override DtoBaseOrder Do(DtoBaseOrder dto)
        {
            DtoTrialMoveCancelOrder dtoOrder = (DtoTrialMoveCancelOrder)dto;
            TrialMoveCancelOrder order = new TrialMoveCancelOrder
            {
                Decision = new TeacherCouncilDecision(dtoOrder.DecisionNumber, dtoOrder.DecisionDate), 
                OrderInfo = GetInfo(dto), 
                CurrentClassType = dtoOrder.CurrentClassType.Key, 
                Subject = this.SubjectDao.Get(dtoOrder.Subject.Id)
            };
            SaveOrder(order);
            // Students go back to the source class type of the conditional promotion, which
            // FillDtoWithBaseInfo fills from that order.
            MoveStudents(dtoOrder.Students, order, t => dtoOrder.SourceClassType);
            return dto;
        }

        /// <summary>
        /// The get trial order.
        /// </summary>
        /// <param name="student">
        /// The student.
        /// </param>
        /// <returns>
        /// The <see cref="TrialMoveToNextClassOrder"/>.
        /// </returns>
        private TrialMoveToNextClassOrder GetTrialOrder(IHasId student)
        {
            // "Previous year" means the study year that contains the current date minus one year;
            // orders that were cancelled are not counted.
            var orders = OrderDao.GetForStudentInStudyYear(student.Id, this.ContextService.Now.AddYears(-1))
                .Where(t => t.OrderType == OrderType.TrialMoveToNextClass && t.CancelledBy == null)
                .ToList();
            // Exactly one active conditional promotion must exist; none or more than one stops the
            // process here.
            KAssert.IsTrue(orders.Count == 1, "У ученика в предыдущем учебном году либо нет приказа об условном переводе либо их несколько");
            return TrialMoveToNextClassOrderDao.Get(orders[0].Id);
        }

        /// <summary>
        /// Заполнитие dto информацией из предыдущих приказов
        /// </summary>
        /// <param name="dto">
        /// The dto.
        /// </param>
        /// <param name="ordType">Тип приказа</param>
        /// <param name="orderItems">Ученики</param>
        /// <returns>Dto c информацией из предыдущих приказов</returns>
        protected override DtoBaseOrder FillDtoWithBaseInfo(DtoBaseOrder dto, OrderType ordType, IEnumerable<IHasId> orderItems)
        {
            base.FillDtoWithBaseInfo(dto, ordType, orderItems);

            // Only the first student is read, because the rules allow just one student; the loop
            // simply takes the first item.
            foreach (var student in orderItems)
            {
                // Throws through the assertion in GetTrialOrder if the student has no single
                // active promotion order.
                TrialMoveToNextClassOrder order = GetTrialOrder(student);
                ((DtoTrialMoveCancelOrder)dto).CurrentClassType = ClassTypes[StudentInClassDao.GetOpen(student.Id).ClassType];
                ((DtoTrialMoveCancelOrder)dto).Subject = order.Subject.ToDtoSubject();
                ((DtoTrialMoveCancelOrder)dto).SourceClassType = order.SourceClass.ClassType;
                // Leaves after the first student; with no students the dto keeps only the base
                // information.
                break;
            }

            return dto;
        }

        /// <summary>
        /// Заполнить приказ информацией из dto
        /// </summary>
        /// <param name="dtoOrder">
        /// The dto order.
        /// </param>
        /// <param name="order">Приказ</param>
        /// <returns>
        /// Заполненый dto
        /// </returns>
        public override DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, BaseOrder order)
        {
            base.FillDtoWithInfo(dtoOrder, order);

            ((DtoTrialMoveCancelOrder)dtoOrder).CurrentClassType = this.ClassTypes[((TrialMoveCancelOrder)order).CurrentClassType];
            ((DtoTrialMoveCancelOrder)dtoOrder).Subject = ((TrialMoveCancelOrder)order).Subject.ToDtoSubject();
            ((DtoCouncilDecision)(DtoTrialMoveCancelOrder)dtoOrder).DecisionDate = ((TrialMoveCancelOrder)order).Decision.Date;
            ((DtoCouncilDecision)(DtoTrialMoveCancelOrder)dtoOrder).DecisionNumber = ((TrialMoveCancelOrder)order).Decision.Number;
            return dtoOrder;
        }
    }
}
