/*
 * Issues a certificate for basic education through the shared out-of-OU order handling. It
 * supplies the concrete order object and adds rules: one class with no externs for basic
 * graduation, a total out mark, and at least one negative total mark. It also records the class
 * type one step after the student's current one.
 */
using System.Collections.Generic;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using DB.Objects;
using DB.Objects.Orders.StudentOrders;
using Server.Services.Orders.Validation;

namespace Server.Services.Orders
{
    /// <summary>
    /// Обработка приказа о выдачи справки для получения базового образования 
    /// </summary>
    public class SpravkaBasicSchoolOutOrderAction : BaseOuOutOrderAction
    {

        public SpravkaBasicSchoolOutOrderAction()
            : base(OrderType.SpravkaBasicSchoolOut)
        {
        }

        protected override BaseOuOutOrder CreateOrder()
        {
            return new SpravkaBasicSchoolOutOrder();
        }

        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                var rules = base.ValidationRules;
                rules.Add(new SameSchoolClassNoExtern(GraduateType.Basic));
                rules.Add(new StudentsHaveMarks(StandardMarkType.TotalMarkOut, "итоговая"));
                rules.Add(new StudentsHaveAtleastNMarks(StandardMarkType.TotalMarkOut, MarkValueGroups.NegativeMarks, 1, "негативной итоговой оценки"));
                return rules;
            }
        }

        /// <summary>
        /// The recorded class type is the next one after the student's current class, found by
        /// GetNextClassType, not the class the student is in.
        /// </summary>
        protected override ClassType GetClassType(StudentInClass sic)
        {
            return sic.ClassType.GetNextClassType();
        }

    }
}
