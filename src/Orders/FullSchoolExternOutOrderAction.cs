/*
 * Graduation order for extern students completing full secondary school. It reuses
 * `BaseOuOutOrderAction` and supplies only the concrete order entity and extra validation on top
 * of the base rules. Students must study as externs, have the full-school graduate type, and
 * already hold the full-school extern exam admission order.
 */
using System.Collections.Generic;
using Contracts.DTO.Dictionaries;
using DB.Objects.Orders.StudentOrders;
using Server.Services.Orders.Validation;

namespace Server.Services.Orders
{
    // Приказ о выпуске из школы обучающихся по системе экстернат за курс полной средней школы
    public class FullSchoolExternOutOrderAction : BaseOuOutOrderAction
    {
        public FullSchoolExternOutOrderAction()
            : base(OrderType.FullSchoolExternOutOrder) { }

        /// <summary>
        /// Lets a subclass reuse these validation rules and this entity under another order type.
        /// </summary>
        protected FullSchoolExternOutOrderAction(OrderType order)
            : base(order) { }

        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                IList<IValidationRule> list = base.ValidationRules;
                list.Add(new StudentsStudyType(StudyType.Extern, true, "экстернат"));
                list.Add(new StudentsGraduateType(GraduateType.FullSchool, "курс полной средней школы", true));
                // Requires the admission order created by `GrantExamFullExternOrderAction`.
                list.Add(new StudentsHaveOrder(OrderType.GrantExamFullExternOrder,
                    "Приказ о допуске к экзаменам обучающихся по системе экстернат за курс полной средней школы"));
                return list;
            }
        }

        /// <summary>
        /// Override supplying the concrete entity for the base out-order handling.
        /// </summary>
        protected override BaseOuOutOrder CreateOrder()
        {
            return new FullSchoolExternOutOrder();
        }
    }
}
