/*
 * Builds the full-secondary-school counterpart of the basic-school extern certificate action. It
 * uses the same rule pattern, but with the full-school graduate type and the full-school
 * exam-admission order. It does not override GetClassType, so the class type comes from the base
 * action.
 */
using System.Collections.Generic;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using DB.Objects.Orders.StudentOrders;
using Server.Services.Orders.Validation;

namespace Server.Services.Orders
{
    public class SpravkaFullSchoolExternOutOrderAction : BaseOuOutOrderAction
    {
        public SpravkaFullSchoolExternOutOrderAction()
            : base(OrderType.SpravkaFullSchoolExternOutOrder)
        {
        }

        protected override BaseOuOutOrder CreateOrder()
        {
            return new SpravkaFullSchoolExternOutOrder();
        }

        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                // The five extern checks are added after the rules inherited from the base list.
                var rules = base.ValidationRules;
                rules.Add(new StudentsStudyType(StudyType.Extern, true, "экстернат"));
                rules.Add(new StudentsGraduateType(GraduateType.SchoolFullComplete, "курс полной средней школы", true));
                rules.Add(new StudentsHaveOrder(OrderType.DopuskFullStdToExams, "Приказ о допуске к экзаменам обучающихся по системе экстернат за курс полной средней школы"));
                rules.Add(new StudentsHaveMarks(StandardMarkType.Itog, "итоговая"));
                // At least one negative final mark must exist, and only extern-type lessons count.
                rules.Add(new StudentsHaveAtleastNMarks(StandardMarkType.Itog, MarkValueGroups.NegativeMarks, 1, "негативной итоговой оценки")
                {
                    LessonType = LessonType.Extern
                });
                return rules;
            }
        }
    }
}
