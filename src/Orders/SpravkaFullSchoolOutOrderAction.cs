/*
 * Issues a certificate for full education through the shared out-of-OU order handling. It supplies
 * the concrete order object and adds rules: one class with no externs for full graduation, a total
 * out mark, and at least one negative total mark.
 */
using System.Collections.Generic;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using DB.Dao.Interfaces;
using DB.Dao.Interfaces.DBConfig;
using DB.Objects;
using DB.Objects.Orders.StudentOrders;
using Server.Services.Orders.Validation;

namespace Server.Services.Orders
{
    /// <summary>
    /// Обработка приказа о выдачи справки для получения полного образования 
    /// </summary>
    public class SpravkaFullSchoolOutOrderAction : BaseOuOutOrderAction
    {

        public SpravkaFullSchoolOutOrderAction()
            : base(OrderType.SpravkaFullSchoolOut)
        {
        }

        protected override BaseOuOutOrder CreateOrder()
        {
            return new SpravkaFullSchoolOutOrder();
        }

        /// <summary>
        /// There is no GetClassType override here, so the base action's choice of class type
        /// applies, unlike the basic-education certificate.
        /// </summary>
        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                var rules = base.ValidationRules;
                rules.Add(new SameSchoolClassNoExtern(GraduateType.Full));
                rules.Add(new StudentsHaveMarks(StandardMarkType.TotalMarkOut, "итоговая"));
                rules.Add(new StudentsHaveAtleastNMarks(StandardMarkType.TotalMarkOut, MarkValueGroups.NegativeMarks, 1, "негативной итоговой оценки"));
                return rules;
            }
        }
    }
}
