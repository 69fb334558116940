/*
 * Creates orders admitting students to final exams on the basis of a teachers' council decision.
 * Do reads a DtoCouncilDecision from the form and builds a BaseGrantExamOrder from the decision
 * date, number and order info. It saves the order, links each listed student to it, and returns a
 * DTO rebuilt through CreateEmptyDtoClass and FillDtoWithInfo. Validation appends the
 * StudentsAreInOu rule to the inherited rules.
 */
using System.Collections.Generic;
using Contracts.DTO;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using DB.Objects;
using DB.Objects.Orders;
using DB.Objects.Orders.StudentOrders;
using Server.Services.Orders.Validation;
using Server.Services.Orders.Validation.Students;
using DB.Dao;

namespace Server.Services.Orders
{
    /// <summary>
    ///     Базовый класс для создания приказов О допуске к итоговой аттестации
    /// </summary>
    public abstract class BaseGrantExamOrderAction : StudentOrderAction
    {
        protected BaseGrantExamOrderAction(OrderType orderType)
            : base(orderType)
        {
        }

        //Создает DTO для формы создания приказа
        public override DtoBaseOrder CreateEmptyDtoClass()
        {
            // DtoCouncilDecision is the type that FillDtoWithInfo and Do cast to, so subclasses
            // keep it as the DTO for this form.
            return new DtoCouncilDecision();
        }

        //Заполняем DTO приказа необходимыми для формы полями
        public override DtoBaseOrder FillDtoWithInfo
            (DtoBaseOrder dtoOrder, BaseOrder order)
        {
            // The base fills the common fields first. The casts below throw InvalidCastException
            // unless dtoOrder is a DtoCouncilDecision and order is a BaseGrantExamOrder.
            base.FillDtoWithInfo(dtoOrder, order);
            ((DtoCouncilDecision) dtoOrder).DecisionDate = ((BaseGrantExamOrder) order).Decision.Date;
            ((DtoCouncilDecision) dtoOrder).DecisionNumber = ((BaseGrantExamOrder) order).Decision.Number;
            return dtoOrder;
        }

        //Производит фактическое создание приказа. Вызывается при нажатии на сохранить на форме.
        //Возвращает заполнееное DTO приказа
        public override DtoBaseOrder Do(DtoBaseOrder dto)
        {
            DtoCouncilDecision instance = (DtoCouncilDecision) dto;

            // The entity is created as BaseGrantExamOrder itself, with a new decision built from
            // the form's date and number.
            BaseGrantExamOrder order = new BaseGrantExamOrder
                                       {
                                           Decision =
                                               new TeacherCouncilDecision
                                                   {
                                                       Date = instance.DecisionDate,
                                                       Number = instance.DecisionNumber
                                                   },
                                           OrderInfo = GetInfo(instance)
                                       };
            // The order is saved before any links are created, so each StudentToOrder built below
            // points at the stored order.
            SaveOrder(order);

            IList<StudentToOrder> stOrders = new List<StudentToOrder>();

            // One link is made per student id. An empty list gives a saved order with no linked
            // students.
            foreach (var st in instance.Students)
            {
                stOrders.Add(CreateStudentToOrder(order, st.Id));
            }

            // All links are saved together in a single call after the loop.
            SaveStudentInOrders(stOrders);

            // The result is a fresh DTO filled from the saved entity. FillDtoWithInfo does not set
            // the student list, so the input's list is copied over.
            DtoCouncilDecision result = (DtoCouncilDecision) FillDtoWithInfo(CreateEmptyDtoClass(), order);
            result.Students = instance.Students;
            return result;
        }

        public override void SaveEditedOrder(DtoBaseOrder dto)
        {
        }

        /// <summary>
        ///     Добавляем к правилам проверку, что все ученики в организации
        /// </summary>
        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                // The inherited rules come first, and the organization check is appended after
                // them.
                IList<IValidationRule> rules = base.ValidationRules;
                rules.Add(new StudentsAreInOu());
                return rules;
            }
        }
    }
}
