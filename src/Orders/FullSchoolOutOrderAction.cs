/*
 * Graduation order for students completing full secondary school outside the extern system. It
 * keeps the `BaseOuOutOrderAction` flow and supplies the concrete entity. To the base rules it
 * adds three checks: a shared school class of full-school graduate type without externs, a prior
 * full-school exam admission order, and final marks. Cancelling is refused.
 */
using System.Collections.Generic;
using Contracts.DTO.Dictionaries;
using DB.Objects.Orders.StudentOrders;
using Server.Services.Orders.Validation;

namespace Server.Services.Orders
{
    // Приказ о выпуске из школы обучающихся за курс полной средней школы
    public class FullSchoolOutOrderAction : BaseOuOutOrderAction
    {
        public FullSchoolOutOrderAction()
            : base(OrderType.FullSchoolOutOrder) { }

        /// <summary>
        /// Lets a subclass keep these rules while using a different order type.
        /// </summary>
        protected FullSchoolOutOrderAction(OrderType order)
            : base(order) { }

        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                IList<IValidationRule> list = base.ValidationRules;
                list.Add(new SameSchoolClassNoExtern(GraduateType.FullSchool));
                list.Add(new StudentsHaveOrder(OrderType.GrantExamFullSchoolOrder,
                    "Приказ о допуске к экзаменам за курс полной средней школы"));
                // Requires final marks, whereas the matching admission action requires annual
                // marks.
                list.Add(new StudentsHaveMarks(StandardMarkType.Final, "итоговая"));
                return list;
            }
        }

        protected override BaseOuOutOrder CreateOrder()
        {
            return new FullSchoolOutOrder();
        }

        public override void Cancel(Contracts.DTO.Orders.DtoOrderCancelOrder dtoOrderCancelOrder)
        {
            // Always throws, so a saved graduation order of this type can't be reversed through
            // this action.
            throw new System.NotSupportedException("Приказ нельзя отменить");
        }
    }
}
