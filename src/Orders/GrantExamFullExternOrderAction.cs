/*
 * Exam admission order for extern students of full secondary school, built on
 * `BaseGrantExamOrderAction`. Validation adds the extern study type, the full-school graduate
 * type, and a rule on its own order type. `Cancel` does nothing.
 */
using Contracts.DTO.Dictionaries;
using System.Collections.Generic;
using Contracts.DTO.Orders;
using DB.Objects.Orders;
using DB.Objects.Orders.StudentOrders;
using Server.Services.Orders.Validation;

namespace Server.Services.Orders
{
  public class GrantExamFullExternOrderAction : BaseGrantExamOrderAction
  {
    public GrantExamFullExternOrderAction()
      : base(OrderType.GrantExamFullExternOrder)
    {
    }

    public override IList<IValidationRule> ValidationRules
    {
      get
      {
        IList<IValidationRule> list = base.ValidationRules;
        list.Add(new StudentsStudyType(StudyType.Extern, true, "экстернат"));
        list.Add(new StudentsGraduateType(GraduateType.FullSchool, "курс полной средней школы", true));
        // Uses this same order type, which `FullSchoolExternOutOrderAction` later requires
        // students to hold.
        list.Add(new StudentsHaveOrder(OrderType.GrantExamFullExternOrder, "Приказ о допуске к экзаменам обучающихся по системе экстернат за курс полной средней школы", false, true));
        return list;
      }
    }

    /// <summary>
    /// Empty override, so cancelling alters no student data here.
    /// </summary>
    public override void Cancel(DtoOrderCancelOrder dtoOrderCancelOrder)
    {
    }
  }
}
