using System;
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
    using Server.Services.Orders.ChangeStudyTypeAction;

    /// <summary>
    /// Класс для создания приказа О переводе учащегося на классную форму обучения
    /// </summary>
    public class ChangeToDefaultStudyTypeOrderAction : BaseChangeStudyTypeAction
    {
        public ChangeToDefaultStudyTypeOrderAction()
            : base(OrderType.ChangeToDefaultStudyType)
        {}

        //Заполняем DTO приказа необходимыми для формы полями
        public override DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, BaseOrder order)
        {
            DtoChangeToDefaultSTOrder instance = (DtoChangeToDefaultSTOrder) base.FillDtoWithInfo(dtoOrder, order);
            instance.ClassType = ((ChangeToDefaultStudyTypeOrder) order).ToClassType;
            return instance;
        }

        //Производит фактическое создание приказа. Вызывается при нажатии на сохранить на форме.
        //Возвращает заполнееное DTO приказа
        public override DtoBaseOrder Do(DtoBaseOrder dto)
        {
            DtoChangeToDefaultSTOrder dtoInstance = (DtoChangeToDefaultSTOrder)dto;

            ChangeToDefaultStudyTypeOrder order = new ChangeToDefaultStudyTypeOrder
            {
                OrderInfo = GetInfo(dto),
                StartDate = dtoInstance.Date,
            };

            // The chosen school class is used only when the student's current record has no class.
            StudentInClass sic = CloseOldAndCreateNewStudentInClass(dtoInstance.Students[0].Id,
                dtoInstance.Date, order, StudyType.Classic, SchoolClassDao.Get(dtoInstance.SchoolClass.Id));
            // The previous study type and class type are read from the closed record that
            // CloseOldAndCreateNewStudentInClass returns.
            order.PreviousStudyType = sic.StudyType;
            order.ToClassType = sic.ClassType;
            // The order is saved a second time so the fields set after the helper call are stored
            // too.
            OrderDao.Save(order);
            return dto;
        }

        /// <summary>
        /// Допустимый период для создания приказа: от 7 дней назад и заканчивая текущим часом
        /// (т.е. дата начала действия приказа не может быть больше текущей)
        /// </summary>
        private static Period GetValidPeriod(DateTime date)
        {
            // Example: an order date of the 10th at 12:00 gives a valid window from the 3rd at
            // 12:00 to the 10th at 13:00.
            return new Period(date.AddDays(-7), date.AddHours(1));
        }

        //Заполняет DTO данными необходимыми для создания нового приказа
        protected override DtoBaseOrder FillDtoWithBaseInfo(DtoBaseOrder orderDto, OrderType ordType, IEnumerable<IHasId> orderItems)
        {
            DtoChangeToDefaultSTOrder instance = (DtoChangeToDefaultSTOrder) base.FillDtoWithBaseInfo(orderDto, ordType, orderItems);
            instance.ValidPeriod = GetValidPeriod(instance.OrderInfo.Date);
            // With more than one item, the ClassType of the last item is the one kept.
            foreach (var entity in orderItems)
            {
                // The student must have a class record open on instance.Date, or this throws.
                instance.ClassType = StudentInClassDao.GetForStudent(entity.Id, instance.Date).ClassType;
            }
            return instance;
        } 

        /// <summary>
        /// К проверкам создаваемого приказа добавляем то, что ученик должен быть не из реализующей программы,
        /// должен быть выбранный период должен быть правильным
        /// </summary>
        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                IList<IValidationRule> rules = base.ValidationRules;
                // The false flag makes this rule reject students who already study in classic
                // form.
                rules.Add(new StudentsHaveStudyType(StudyType.Classic, false, "Учащийся уже обучается по классной форме обучения"));
                rules.Add(new PredicateCheck<DtoChangeToDefaultSTOrder>(checkDate, "Неверная дата начала"));
                return rules;
            }
        }

        /// <summary>
        /// Дата создания приказа должна входить в допустимый период
        /// </summary>
        private static bool checkDate(DtoChangeToDefaultSTOrder obj)
        {
            // The start date is checked against a window built from the order date, not from the
            // current time.
            Period valid = GetValidPeriod(obj.OrderInfo.Date);
            return valid.Contains(obj.Date);
        }

        public override void SaveEditedOrder(DtoBaseOrder ordDto)
        {
        }

        //Создает DTO для формы создания приказа
        public override DtoBaseOrder CreateEmptyDtoClass()
        {
            // The form starts with the current time as its start date.
            return new DtoChangeToDefaultSTOrder(DateTime.Now);
        }
    }
}
