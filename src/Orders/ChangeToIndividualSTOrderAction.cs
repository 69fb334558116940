/*
 * Creates an order moving one student to individual study. Do builds a
 * ChangeToIndividualStudyOrder and runs CloseOldAndCreateNewStudentInClass with the order date and
 * the Individual type. It then stores the responsible person, the class from the returned old
 * placement and the WhoGaveConclusion value from the DTO's Organ, and saves the order again.
 * FillDtoWithInfo maps ResponsibleFio and WhoGaveConclusion back to Person and Organ. Validation
 * adds classic-study and StudentsAreInClass checks to the inherited ones.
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

    public class ChangeToIndividualSTOrderAction : BaseChangeStudyTypeAction
    {
        public ChangeToIndividualSTOrderAction()
            : base(OrderType.ChangeToIndividualStudyType)
        {
        }

        public override DtoBaseOrder CreateEmptyDtoClass()
        {
            return new DtoChangeToIndividualSTOrder();
        }

        public override DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, BaseOrder order)
        {
            // Both casts require the individual-study DTO and entity types, or
            // InvalidCastException is thrown.
            DtoChangeToIndividualSTOrder dto = (DtoChangeToIndividualSTOrder)base.FillDtoWithInfo(dtoOrder, order);
            ChangeToIndividualStudyOrder individualOrder = (ChangeToIndividualStudyOrder)order;
            dto.Person = individualOrder.ResponsibleFio;
            dto.Organ = individualOrder.WhoGaveConclusion;
            return dto;
        }

        //Производит фактическое создание приказа. Вызывается при нажатии на сохранить на форме.
        //Возвращает заполнееное DTO приказа
        public override DtoBaseOrder Do(DtoBaseOrder dto)
        {
            DtoChangeToIndividualSTOrder dtoInstance = (DtoChangeToIndividualSTOrder) dto;
            // OrderInfo is set first, because the helper saves the order before the other fields
            // are filled.
            ChangeToIndividualStudyOrder orderInDb = new ChangeToIndividualStudyOrder
                                                             {
                                                                 OrderInfo = GetInfo(dto)
                                                             };
            // Only Students[0] is moved. Passing null as the class means the new placement keeps
            // the old class when one exists; because Individual is not Extern, that class carries
            // over.
            StudentInClass sic = CloseOldAndCreateNewStudentInClass(dtoInstance.Students[0].Id,
                                                                    dto.OrderInfo.Date,
                                                                    orderInDb,
                                                                    StudyType.Individual, null);
            orderInDb.ResponsibleFio = dtoInstance.Person;
            // sic is the closed placement, so ToClass is the student's class from before the
            // transfer.
            orderInDb.ToClass = sic.SchoolClass;
            orderInDb.WhoGaveConclusion = dtoInstance.Organ;
            // This second save stores the person, class and conclusion fields set after the
            // helper's first save.
            OrderDao.Save(orderInDb);
            return dto;
        }

        /// <summary>
        ///     К проверкам создаваемого приказа добавляем то, что ученик должен быть
        ///     из реализующей программы и обучаться по классной форме обучения
        /// </summary>
        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                IList<IValidationRule> rules = base.ValidationRules;
                rules.Add(new StudentsHaveStudyType(StudyType.Classic, true,
                    "Учащийся должен обучаться по классной форме обучения"));
                // The StudentsAreInClass rule is added alongside the classic-study requirement,
                // after the inherited rules.
                rules.Add(new StudentsAreInClass());
                return rules;
            }
        }

        public override void SaveEditedOrder(DtoBaseOrder dto)
        {
        }
    }
}
