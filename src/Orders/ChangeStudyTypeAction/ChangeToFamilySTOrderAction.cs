using System.Collections.Generic;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using DB.Objects;
using DB.Objects.Orders;
using DB.Objects.Orders.StudentOrders;
using DB.Dao;
using Server.Services.Orders.Validation;
using Server.Services.Orders.Validation.Students;

namespace Server.Services.Orders.ChangeStudyTypeAction
{
    using Contracts.DTO;

    using DB.Dao;

    /// <summary>
    /// Класс для создания приказа О переводе учащегося на семейную форму обучения
    /// </summary>
    public class ChangeToFamilySTOrderAction : BaseChangeStudyTypeAction
    {
        public ChangeToFamilySTOrderAction()
            : base(OrderType.ChangeToFamilyStudyType)
        {}
        public override DtoBaseOrder CreateEmptyDtoClass()
        {
            return new DtoChangeToFamilySTOrder();
        }

        //Заполняем DTO приказа необходимыми для формы полями
        public override DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, BaseOrder order)
        {
            DtoChangeToFamilySTOrder instance = (DtoChangeToFamilySTOrder)base.FillDtoWithInfo(dtoOrder, order);
            instance.Person = ((ChangeToFamilyStudyTypeOrder)order).ResponsibleFio;
            return instance;
        }

        //Производит фактическое создание приказа. Вызывается при нажатии на сохранить на форме.
        //Возвращает заполнееное DTO приказа
        public override DtoBaseOrder Do(DtoBaseOrder dto)
        {
            DtoChangeToFamilySTOrder dtoInstance = (DtoChangeToFamilySTOrder)dto;

            ChangeToFamilyStudyTypeOrder orderInDb = new ChangeToFamilyStudyTypeOrder
                                             {
                                                 OrderInfo = GetInfo(dto)
                                             };
            // sc is null, so the new record keeps the old school class, or is left without one if
            // the old record had none.
            StudentInClass sic = CloseOldAndCreateNewStudentInClass(dtoInstance.Students[0].Id,
                dto.OrderInfo.Date, orderInDb, StudyType.Family, null);
            orderInDb.ResponsibleFio = dtoInstance.Person;
            // ToClass is taken from the old record, which the new family record also keeps.
            orderInDb.ToClass = sic.SchoolClass;
            OrderDao.Save(orderInDb);
            return FillDtoWithInfo(dto, orderInDb);
        }

        /// <summary>
        /// К проверкам создаваемого приказа добавляем то, что ученик должен быть
        /// из реализующей программы и не быть установлен на семейной форме обучения
        /// </summary>
        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                IList<IValidationRule> rules = base.ValidationRules;
                // Students must be in classic study and be assigned to a class, so the kept class
                // is not null.
                rules.Add(new StudentsHaveStudyType(StudyType.Classic, true, "Учащийся должен обучаться по классной форме обучения"));
                rules.Add(new StudentsAreInClass());
                return rules;
            }
        }

        public override void SaveEditedOrder(DtoBaseOrder dto)
        {}
    }
}
