/*
 * Handles the conditional move of students to the next class. Do needs a destination class type;
 * it builds a TrialMoveToNextClassOrder from the dto with the council decision, deadline,
 * destination, source class and subject, saves it and moves the students to that destination.
 * FillDtoWithBaseInfo prefills a new dto from the first student's current subjects and open class.
 * FillDtoWithInfo restores every stored field into the dto when an existing order is read.
 */
namespace Server.Services.Orders
{
    using System.Collections.Generic;

    using Contracts.DTO;
    using Contracts.DTO.Components;
    using Contracts.DTO.Dictionaries;
    using Contracts.DTO.Orders;

    using DB.Dao.Interfaces;
    using DB.Objects;
    using DB.Objects.Orders;
    using DB.Objects.Orders.StudentOrders;

    using Contracts.Utils;

    using Server.Services.Orders.Validation;

    /// <summary>
    /// Приказ о переводе в следующий класс на основании итоговых оценок
    /// </summary>
    public class TrialMoveToNextClassOrderAction : MoveClassUpDownOrderAction
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TrialMoveToNextClassOrderAction"/> class.
        /// </summary>
        public TrialMoveToNextClassOrderAction()
            : base(OrderType.TrialMoveToNextClass)
        {
        }

        /// <summary>
        /// Создаёт пустой класс DTO для данного приказа
        /// </summary>
        /// <returns>dto</returns>
        public override DtoBaseOrder CreateEmptyDtoClass()
        {
            return new DtoTrialMoveToNextClassOrder();
        }

        /// <summary>
        /// Gets the ValidationRules.
        /// </summary>
        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                IList<IValidationRule> validationRules = base.ValidationRules;
                // Checks the students against earlier orders of this same type; the two flags are
                // passed to StudentsHaveOrder unchanged.
                validationRules.Add(new StudentsHaveOrder(OrderType.TrialMoveToNextClass, "Приказ об условном переводе учащихся в следующий класс", false, true));
                // HasStudent rejects a null list or any count other than one, so the first student
                // read below is the only one.
                validationRules.Add(new HasStudent());
                validationRules.Add(new StudentsAreInSameClass());
                // An empty message is passed, so any error text comes from StudentsGraduateType
                // itself.
                validationRules.Add(new StudentsGraduateType(GraduateType.Graduate, string.Empty));
                validationRules.Add(new StudentsStudyType(StudyType.Extern, false, "экстернат"));
                // Requires at least one year mark per student.
                validationRules.Add(new StudentsHaveAtleastNMarks(StandardMarkType.YearMark, 1, "годовой оценки"));
                return validationRules;
            }
        }

        /// <summary>
        /// Создает приказ
        /// </summary>
        /// <param name="dto">Приказ</param>
        /// <returns>Результат</returns>
        public override DtoBaseOrder Do(DtoBaseOrder dto)
        {
            DtoTrialMoveToNextClassOrder dtoOrder = (DtoTrialMoveToNextClassOrder)dto;
            // Fails before DestinantionClassType.Key is read below, rather than with a null
            // reference inside the initializer.
            KAssert.IsNotNull(dtoOrder.DestinantionClassType);
            TrialMoveToNextClassOrder order = new TrialMoveToNextClassOrder
                                                  {
                                                      Decision = new TeacherCouncilDecision(dtoOrder.DecisionNumber, dtoOrder.DecisionDate),
                                                      OrderInfo = this.GetInfo(dto),
                                                      DeadLine = dtoOrder.DeadLine,
                                                      DestinantionClassType = dtoOrder.DestinantionClassType.Key,
                                                      SourceClass = this.SchoolClassDao.Get(dtoOrder.SourceClass.SchoolClassId),
                                                      Subject = this.SubjectDao.Get(dtoOrder.Subject.Id)
                                                  };
            SaveOrder(order);
            // Every student gets the same destination key; the selector ignores its argument.
            MoveStudents(dtoOrder.Students, order, t => dtoOrder.DestinantionClassType.Key);
            return dto;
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
            // Base fields are filled first, then the order-specific ones from the student.
            base.FillDtoWithBaseInfo(dto, ordType, orderItems);
            // Only the first student is used: with an empty list the subjects and source class
            // stay unset. With more students, the rest are ignored.
            foreach (var student in orderItems)
            {
                ((DtoTrialMoveToNextClassOrder)dto).StudentSubjects = this.SubjectDao.GetForStudent(student.Id, this.ContextService.Now);
                ((DtoTrialMoveToNextClassOrder)dto).SourceClass = StudentInClassDao.GetOpen(student.Id).SchoolClass.ToDtoSchoolClass();
                // Stops after the first student; HasStudent allows only one.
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
            // Calls the base first, then casts each side. A dto or order of another type throws
            // InvalidCastException.
            base.FillDtoWithInfo(dtoOrder, order);

            ((DtoTrialMoveToNextClassOrder)dtoOrder).DeadLine = ((TrialMoveToNextClassOrder)order).DeadLine;
            ((DtoCouncilDecision)(DtoTrialMoveToNextClassOrder)dtoOrder).DecisionDate = ((TrialMoveToNextClassOrder)order).Decision.Date;
            ((DtoCouncilDecision)(DtoTrialMoveToNextClassOrder)dtoOrder).DecisionNumber = ((TrialMoveToNextClassOrder)order).Decision.Number;
            ((DtoTrialMoveToNextClassOrder)dtoOrder).DestinantionClassType = this.ClassTypes[((TrialMoveToNextClassOrder)order).DestinantionClassType];
            ((DtoTrialMoveToNextClassOrder)dtoOrder).SourceClass = ((TrialMoveToNextClassOrder)order).SourceClass.ToDtoSchoolClass();
            ((DtoTrialMoveToNextClassOrder)dtoOrder).Subject = ((TrialMoveToNextClassOrder)order).Subject.ToDtoSubject();

            // Returns the same instance it was given, now filled in.
            return dtoOrder;
        }
    }
}
