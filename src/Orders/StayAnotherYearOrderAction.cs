/*
 * Handles the order that keeps students in their class for another year. Do turns a
 * DtoCouncilDecision into a StayAnotherYearOrder holding the teacher council decision, saves it
 * and moves the listed students. FillDtoWithInfo copies the decision back when the order is read.
 * CreateEmptyDtoClass returns the same dto type that both Do and FillDtoWithInfo cast to, so any
 * other dto type makes those casts throw.
 */
namespace Server.Services.Orders
{
    using System.Collections.Generic;

    using Contracts.DTO;
    using Contracts.DTO.Components;
    using Contracts.DTO.Dictionaries;
    using Contracts.DTO.Orders;

    using DB.Objects;
    using DB.Objects.Orders;
    using DB.Objects.Orders.StudentOrders;

    using Server.Services.Orders.Validation;

    /// <summary>
    /// Приказ об оставлении на повторный год обучения
    /// </summary>
    public class StayAnotherYearOrderAction : MoveClassUpDownOrderAction
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StayAnotherYearOrderAction"/> class.
        /// </summary>
        public StayAnotherYearOrderAction()
            : base(OrderType.StayAnotherYear)
        {
        }

        /// <summary>
        /// Gets the ValidationRules.
        /// </summary>
        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                // Extends the base rule list with checks specific to this order.
                IList<IValidationRule> validationRules = base.ValidationRules;
                // Checks the students against an existing trial move to next class order; the two
                // flags are passed to StudentsHaveOrder unchanged.
                validationRules.Add(new StudentsHaveOrder(OrderType.TrialMoveToNextClass, "Приказ об условном переводе учащихся в следующий класс", false, true));
                validationRules.Add(new StudentsAreInSameClass());
                // Passes StudyType.Extern with false, so external students are treated apart from
                // the others.
                validationRules.Add(new StudentsStudyType(StudyType.Extern, false, "экстернат"));
                validationRules.Add(new StudentsHaveMarks(StandardMarkType.FinalYearMark, "итоговая"));
                // Requires at least two final year marks from the negative group, on top of the
                // final mark check above.
                validationRules.Add(new StudentsHaveAtleastNMarks(StandardMarkType.FinalYearMark, MarkValueGroups.NegativeMarks, 2, "негативных итоговых оценок"));
                return validationRules;
            }
        }

        /// <summary>
        /// Создаёт пустой класс DTO для данного приказа
        /// </summary>
        /// <returns>dto</returns>
        public override DtoBaseOrder CreateEmptyDtoClass()
        {
            return new DtoCouncilDecision();
        }

        /// <summary>
        /// Заполнить приказ информацией из dto
        /// </summary>
        /// <param name="dtoOrder">
        /// The dto order.
        /// </param>
        /// <param name="order">Приказ</param>
        /// <returns>Заполненый dto</returns>
        public override DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, BaseOrder order)
        {
            // The base fills the common order fields first; only the council decision is added
            // here.
            base.FillDtoWithInfo(dtoOrder, order);

            DtoCouncilDecision result = (DtoCouncilDecision)dtoOrder;

            // Throws InvalidCastException if the order is not a StayAnotherYearOrder.
            StayAnotherYearOrder staOrder = (StayAnotherYearOrder)order;
            result.DecisionDate = staOrder.Decision.Date;
            result.DecisionNumber = staOrder.Decision.Number;
            return dtoOrder;
        }

        /// <summary>
        /// Создает приказ
        /// </summary>
        /// <param name="dto">Приказ</param>
        /// <returns>Результат</returns>
        public override DtoBaseOrder Do(DtoBaseOrder dto)
        {
            DtoCouncilDecision dtoOrder = (DtoCouncilDecision)dto;

            StayAnotherYearOrder order = new StayAnotherYearOrder
            {
                Decision = new TeacherCouncilDecision(dtoOrder.DecisionNumber, dtoOrder.DecisionDate), 
                OrderInfo = this.GetInfo(dto)
            };

            // The order is saved before MoveStudents receives it.
            SaveOrder(order);
            // The selector returns each item's own ClassType, so students keep their class type.
            // TrialMoveToNextClassOrderAction passes a fixed destination here instead.
            MoveStudents(dtoOrder.Students, order, t => t.ClassType);
            return dto;
        }
    }
}
