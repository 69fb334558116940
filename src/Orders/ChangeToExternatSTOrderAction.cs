/*
 * Creates an order moving one student to extern study. Do builds a ChangeToExternStudyTypeOrder
 * and passes it to CloseOldAndCreateNewStudentInClass with the order date as the effective date
 * and Extern as the new type. It then copies the responsible person from the form, plus the class
 * type and former class from the returned old placement, and saves the order again.
 * FillDtoWithBaseInfo pre-fills the form's class type from the student's latest placement, and
 * FillDtoWithInfo reads the class type and person back from a stored order.
 */
using System.Collections.Generic;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using DB.Objects;
using DB.Objects.Orders;
using DB.Objects.Orders.StudentOrders;
using Server.Services.Orders.Validation;
using Server.Services.Orders.Validation.Students;

namespace Server.Services.Orders
{
    using Contracts.DTO;

    using DB.Dao;

    using Server.Services.Orders.ChangeStudyTypeAction;

    /// <summary>
    ///     Логика создания приказа О переводе в форму экстерната
    /// </summary>
    public class ChangeToExternatSTOrderAction : BaseChangeStudyTypeAction
    {
        public ChangeToExternatSTOrderAction()
            : base(OrderType.ChangeToExternStudyType)
        {
        }

        //Заполняем DTO приказа необходимыми для формы полями
        public override DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, BaseOrder order)
        {
            // The base fills the common fields. The casts need a DtoChangeToExternatSTOrder and a
            // ChangeToExternStudyTypeOrder, or InvalidCastException is thrown.
            DtoChangeToExternatSTOrder instance = (DtoChangeToExternatSTOrder) base.FillDtoWithInfo(dtoOrder, order);
            instance.ClassType = ((ChangeToExternStudyTypeOrder) order).ToClassType;
            instance.Person = ((ChangeToExternStudyTypeOrder) order).ResponsibleFio;
            return instance;
        }


        public override DtoBaseOrder CreateEmptyDtoClass()
        {
            // This is the DTO type that every cast in this class expects.
            return new DtoChangeToExternatSTOrder();
        }

        //Производит фактическое создание приказа. Вызывается при нажатии на сохранить на форме.
        //Возвращает заполнееное DTO приказа
        public override DtoBaseOrder Do(DtoBaseOrder dto)
        {
            DtoChangeToExternatSTOrder dtoInstance = (DtoChangeToExternatSTOrder) dto;

            // OrderInfo is set before the helper call, because the helper saves the order
            // immediately.
            ChangeToExternStudyTypeOrder orderInDb = new ChangeToExternStudyTypeOrder
                                                         {
                                                             OrderInfo = GetInfo(dto)
                                                         };
            // Only the first selected student is moved, effective on the order date. The class
            // argument is null because an Extern placement gets no class.
            StudentInClass sic = CloseOldAndCreateNewStudentInClass(dtoInstance.Students[0].Id,
                                                                    dto.OrderInfo.Date,
                                                                    orderInDb,
                                                                    StudyType.Extern,
                                                                    null);

            orderInDb.ResponsibleFio = dtoInstance.Person;
            // sic is the closed placement, so ToClassType and FromClass hold the student's values
            // from before the transfer.
            orderInDb.ToClassType = sic.ClassType;
            orderInDb.FromClass = sic.SchoolClass;
            // A second save stores the fields set after the helper's first save.
            OrderDao.Save(orderInDb);
            // The incoming DTO is returned as is, not rebuilt through FillDtoWithInfo.
            return dto;
        }

        //Заполняет DTO данными необходимыми для создания нового приказа
        protected override DtoBaseOrder FillDtoWithBaseInfo
            (DtoBaseOrder orderDto, OrderType ordType, IEnumerable<IHasId> orderItems)
        {
            DtoChangeToExternatSTOrder instance = (DtoChangeToExternatSTOrder) base.FillDtoWithBaseInfo(orderDto,
                                                                                                        ordType,
                                                                                                        orderItems);
            // ClassType is overwritten on each pass, so with several items the last student's
            // class type wins. With no items, the value set by the base stays.
            foreach (var entity in orderItems)
            {
                instance.ClassType = StudentInClassDao.GetStudentForLastDate(entity.Id).ClassType;
            }
            return instance;
        }

        /// <summary>
        ///     К проверкам создаваемого приказа добавляем то, что ученик должен обучаться по классной форме обучения
        /// </summary>
        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                IList<IValidationRule> rules = base.ValidationRules;
                // The classic-study requirement is appended after the inherited rules.
                rules.Add(new StudentsHaveStudyType(StudyType.Classic, true,
                    "Учащийся должен обучаться по классной форме обучения"));
                return rules;
            }
        }
    }
}
