using System.Collections.Generic;
using Contracts.DTO.Dictionaries;
using DB.Objects;
using DB.Objects.Orders.StudentOrders;
using Server.Services.Orders.Validation;
using Server.Services.Orders.Validation.Students;

namespace Server.Services.Orders
{
    /// <summary>
    ///     Базовый класс для создания приказов об отчислении учащихся по основой школе.
    ///     Все учащиеся увольняются из школьных классов и их родной школы.
    /// </summary>
    public class BasicSchoolOutOrderAction : BaseOuOutOrderAction
    {
        public BasicSchoolOutOrderAction()
            : base(OrderType.BasicSchoolOut)
        {
        }

        protected BasicSchoolOutOrderAction(OrderType order)
            : base(order)
        {
        }

        /// <summary>
        ///     Добавляем к правилам проверку, что учащиеся из одного класса и не в экстернате, имеют приказ о допуске к экзаменам и итоговые оценки
        /// </summary>
        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                // Students must come from one school class, not be in external study, hold an exam
                // admission order, and have total attestation marks.
                IList<IValidationRule> rules = base.ValidationRules;
                rules.Add(new SameSchoolClassNoExtern(GraduateType.OverviewSchool));
                rules.Add(new StudentsHaveOrder(OrderType.GrantExamTotalAttestationOrder,
                                                "Приказ о допуске учащихся к экзаменам за курс основной школы"));
                rules.Add(new StudentsHaveMarks(StandardMarkType.TotalAttestation, "итоговая"));
                return rules;
            }
        }

        protected override BaseOuOutOrder CreateOrder()
        {
            return new BasicSchoolOutOrder();
        }

        /// <summary>
        /// The next class type is returned, the same as in the external study variant.
        /// </summary>
        protected override ClassType GetClassType(StudentInClass sic)
        {
            return sic.ClassType.GetNextClassType();
        }
    }
}
