/*
 * Builds the out-order action for the basic-school extern certificate. It ties the order type to
 * the base action and creates the concrete order object in CreateOrder. It appends extern-specific
 * checks to the inherited validation rules. It also records the class type that follows the
 * student's current one.
 */
using System.Collections.Generic;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using DB.Objects.Orders.StudentOrders;
using Server.Services.Orders.Validation;

namespace Server.Services.Orders
{
    public class SpravkaBasicSchoolExternOutOrderAction : BaseOuOutOrderAction
    {
        public SpravkaBasicSchoolExternOutOrderAction()
            : base(OrderType.SpravkaBasicSchoolExternOutOrder)
        {
        }

        protected override BaseOuOutOrder CreateOrder()
        {
            return new SpravkaBasicSchoolExternOutOrder();
        }

        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                // The extern checks are appended to the list the base property returns, so the
                // inherited rules come first in the list.
                var rules = base.ValidationRules;
                rules.Add(new StudentsStudyType(StudyType.Extern, true, "экстернат"));
                rules.Add(new StudentsGraduateType(GraduateType.SchoolBasicComplete, "курс общей школы", true));
                rules.Add(new StudentsHaveOrder(OrderType.DopuskBasicStdToExams, "Приказ о допуске к экзаменам обучающихся по системе экстернат за курс основной школы"));
                rules.Add(new StudentsHaveMarks(StandardMarkType.Itog, "итоговая"));
                // Needs at least one mark from the negative group among final marks, counting only
                // lessons of the extern type.
                rules.Add(new StudentsHaveAtleastNMarks(StandardMarkType.Itog, MarkValueGroups.NegativeMarks, 1, "негативной итоговой оценки")
                {
                    LessonType = LessonType.Extern
                });
                return rules;
            }
        }

        /// <summary>
        /// Overrides the base choice: the class type is advanced one step from the student's
        /// current class type.
        /// </summary>
        protected override ClassType GetClassType(DB.Objects.StudentInClass sic)
        {
            return sic.ClassType.GetNextClassType();
        }
    }
}
