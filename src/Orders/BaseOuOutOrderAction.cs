/*
 * Creates and edits student expulsion orders that rest on a teachers' council decision. Do takes
 * the concrete entity from the subclass's CreateOrder, attaches the decision through MakeDecision
 * and adds the order info. It then saves the order, passes it with the selected students to
 * ExcludeStudents, and returns a rebuilt DTO carrying the students that ExcludeStudents returned.
 * SaveEditedOrder reloads the stored order by id and changes only its decision date and number.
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

namespace Server.Services.Orders
{
    /// <summary>
    ///     Базовый класс для создания приказов об отчислении обучающихся
    /// </summary>
    public abstract class BaseOuOutOrderAction : StudentOrderAction
    {
        protected BaseOuOutOrderAction(OrderType orderType)
            : base(orderType)
        {
        }

        /// <summary>
        ///     Добавляем к правилам проверку, что все ученики в организации
        /// </summary>
        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                IList<IValidationRule> rules = base.ValidationRules;
                rules.Add(new StudentsAreInOu());
                return rules;
            }
        }

        //Создает DTO для формы создания приказа
        public override DtoBaseOrder CreateEmptyDtoClass()
        {
            return new DtoCouncilDecision();
        }

        //Заполняем DTO приказа необходимыми для формы полями
        public override DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, BaseOrder order)
        {
            // The casts require a DtoCouncilDecision and a BaseOuOutOrder or subtype; anything
            // else throws InvalidCastException.
            base.FillDtoWithInfo(dtoOrder, order);
            ((DtoCouncilDecision) dtoOrder).DecisionDate = ((BaseOuOutOrder) order).Decision.Date;
            ((DtoCouncilDecision) dtoOrder).DecisionNumber = ((BaseOuOutOrder) order).Decision.Number;
            return dtoOrder;
        }

        //Метод обновления ордера
        public override void SaveEditedOrder(DtoBaseOrder ord)
        {
            DtoCouncilDecision dto = (DtoCouncilDecision) ord;
            // The stored order is loaded by the DTO id. Its existing Decision object is changed in
            // place, and the other order fields stay untouched.
            BaseOuOutOrder order = GetSavedOrder<BaseOuOutOrder>(dto.Id);
            order.Decision.Date = dto.DecisionDate;
            order.Decision.Number = dto.DecisionNumber;
            // Editing saves through OrderDao directly, while Do goes through SaveOrder.
            OrderDao.Save(order);
        }

        //Производит фактическое создание приказа. Вызывается при нажатии на сохранить на форме.
        //Возвращает заполнееное DTO приказа
        public override DtoBaseOrder Do(DtoBaseOrder baseDto)
        {
            DtoCouncilDecision instance = (DtoCouncilDecision) baseDto;
            // The subclass chooses the entity type, for example BasicSchoolOutOrder for
            // BasicSchoolOutOrderAction.
            BaseOuOutOrder order = CreateOrder();
            MakeDecision(order, instance);
            order.OrderInfo = GetInfo(instance);
            // The order is saved before ExcludeStudents receives it.
            SaveOrder(order);

            // The list returned here, not the input list, is the one placed in the result DTO.
            IList<DtoOrderStudent> students = ExcludeStudents(order, instance.Students);

            DtoCouncilDecision result = (DtoCouncilDecision) FillDtoWithInfo(CreateEmptyDtoClass(), order);

            result.Students = students;
            return result;
        }

        /// <summary>
        /// This replaces any existing Decision with a new object built from the DTO's date and
        /// number.
        /// </summary>
        protected static void MakeDecision(BaseOuOutOrder order, DtoCouncilDecision dto)
        {
            order.Decision = new TeacherCouncilDecision
                                 {
                                     Date = dto.DecisionDate,
                                     Number = dto.DecisionNumber
                                 };
        }

        /// <summary>
        /// Each subclass returns a new, unsaved instance of its own order entity.
        /// </summary>
        protected abstract BaseOuOutOrder CreateOrder();
    }
}
