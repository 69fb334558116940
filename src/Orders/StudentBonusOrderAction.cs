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
    /// Обработчик приказа о поощрении
    /// </summary>
    public class StudentBonusOrderAction : StudentOrderAction
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StudentBonusOrderAction"/> class.
        /// </summary>
        public StudentBonusOrderAction()
            : base(OrderType.StudentBonusOrder)
        {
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
            base.FillDtoWithInfo(dtoOrder, order);

            var studentBonusOrder = (StudentBonusOrder)order;
            ((DtoStudentBonusOrder)dtoOrder).BonusType = studentBonusOrder.BonusType;
            ((DtoStudentBonusOrder)dtoOrder).Reason = studentBonusOrder.Reason;
            ((DtoStudentBonusOrder)dtoOrder).Motivation = studentBonusOrder.Motivation;

            return dtoOrder;
        }

        /// <summary>
        /// Gets the ValidationEditRules.
        /// </summary>
        public override IList<IValidationRule> ValidationEditRules
        {
            get
            {
                // The base edit rules keep the order type and the listed students unchanged; the
                // students must also still be in the school.
                IList<IValidationRule> validationRules = base.ValidationEditRules;
                validationRules.Add(new StudentsAreInOu());
                return validationRules;
            }
        }

        /// <summary>
        /// Создаёт пустой класс DTO для данного приказа
        /// </summary>
        /// <returns>dto</returns>
        public override DtoBaseOrder CreateEmptyDtoClass()
        {
            return new DtoStudentBonusOrder();
        }

        /// <summary>
        /// Создает приказ
        /// </summary>
        /// <param name="dto">Приказ</param>
        /// <returns>Результат</returns>
        public override DtoBaseOrder Do(DtoBaseOrder dto)
        {
            var dtoOrder = (DtoStudentBonusOrder)dto;
            StudentBonusOrder order = new StudentBonusOrder();
            order.OrderInfo = GetInfo(dto);
            order.BonusType = dtoOrder.BonusType;
            order.Motivation = dtoOrder.Motivation;
            order.Reason = dtoOrder.Reason;
            SaveOrder(order);

            // Each student gets a link to the order and an award; the award date, name and reason
            // are copied from the order.
            foreach (var dtoStudent in dtoOrder.Students)
            {
                // A student id with no record gives a null student, and student.Awards then
                // throws.
                var student = StudentDao.Get(dtoStudent.Id);
                StudentToOrderDao.Save(new StudentToOrder { Student = student, Order = order });

                var award = new Award
                    {
                        AwardDate = order.OrderInfo.OrderDate, 
                        Name = order.BonusType, 
                        GivenBy = order.OrderInfo.Ou.OuShortName, 
                        Reason = order.Reason, 
                        CreatedByOrder = order
                    };
                student.Awards.Add(award);
                StudentDao.Save(student);
            }

            return dto;
        }

        /// <summary>
        /// Отменяет приказ
        /// </summary>
        /// <param name="dtoOrderCancelOrder">отменённый приказ</param>
        public override void Cancel(DtoOrderCancelOrder dtoOrderCancelOrder)
        {
            // Cancelling removes only awards created by the cancelled order; the StudentToOrder
            // links stay in place.
            this.AwardDao.DeleteCreatedByOrder(dtoOrderCancelOrder.CancelledOrderInfo.Id);
        }
    }
}
