using System.Collections.Generic;
using Contracts.DTO.Dictionaries;
using DB.Objects;
using DB.Objects.Orders.StudentOrders;
using Server.Services.Orders.Validation;
using Server.Services.Orders.Validation.Students;

namespace Server.Services.Orders
{
    /// <summary>
    ///     Базовый класс для создания приказов об отчислении учащихся во форме экстерната по основной школе.
    ///     Все учащиеся увольняются из школьных классов и их родной школы.
    /// </summary>
    public class BasicSchoolExternOutOrderAction : BaseOuOutOrderAction
    {
        public BasicSchoolExternOutOrderAction()
            : base(OrderType.BasicSchoolExternOut)
        {
        }

        protected BasicSchoolExternOutOrderAction(OrderType order)
            : base(order)
        {
        }

        /// <summary>
        ///     Добавляем к правилам проверку, что учащиеся обучаются в экстернате, окончили 9 класс и имеют приказ о допуске к экзаменам
        /// </summary>
        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                // Students must be in external study, have graduate type OverviewSchool, and
                // already hold an exam admission order for external students.
                IList<IValidationRule> rules = base.ValidationRules;
                rules.Add(new StudentsStudyType(StudyType.Extern, true, "экстернат"));
                rules.Add(new StudentsGraduateType(GraduateType.OverviewSchool, "курс общей школы", true));
                rules.Add(new StudentsHaveOrder(OrderType.GrantExamOverviewExternOrder,
                    "Приказ о допуске к экзаменам обучающихся по системе экстернат за курс основной школы"));
                return rules;
            }
        }

        protected override BaseOuOutOrder CreateOrder()
        {
            return new BasicSchoolExternOutOrder();
        }

        /// <summary>
        /// The next class type is used because expelled graduates are recorded as having completed
        /// their current class.
        /// </summary>
        protected override ClassType GetClassType(StudentInClass sic)
        {
            return sic.ClassType.GetNextClassType();
        }
    }
}
