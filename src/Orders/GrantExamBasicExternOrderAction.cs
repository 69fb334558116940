/*
 * Exam admission order for extern students of basic school. All handling except validation and
 * cancelling comes from `BaseGrantExamOrderAction`. Validation adds the extern study type, the
 * basic graduate type, and a rule on this same order type. `Cancel` is empty, so cancelling
 * changes no data here.
 */
using Contracts.DTO.Dictionaries;
using System.Collections.Generic;
using Contracts.DTO.Orders;
using DB.Objects.Orders;
using DB.Objects.Orders.StudentOrders;
using Server.Services.Orders.Validation;

namespace Server.Services.Orders
{
  // Приказ о "допуске к экзаменам обучающихся по системе экстернат за курс основной школы"
  public class GrantExamBasicExternOrderAction : BaseGrantExamOrderAction
  {
    public GrantExamBasicExternOrderAction()
      : base(OrderType.GrantExamBasicExternOrder)
    {
    }

    public override IList<IValidationRule> ValidationRules
    {
      get
      {
        IList<IValidationRule> list = base.ValidationRules;
        list.Add(new StudentsStudyType(StudyType.Extern, true, "экстернат"));
        list.Add(new StudentsGraduateType(GraduateType.Basic, "курс общей школы", true));
        // Checks against this action's own order type with flags `false, true`, the same pair the
        // other admission actions pass.
        list.Add(new StudentsHaveOrder(OrderType.GrantExamBasicExternOrder, "Приказ о допуске к экзаменам обучающихся по системе экстернат за курс основной школы", false, true));
        return list;
      }
    }

    /// <summary>
    /// Intentionally empty: no student records are undone on cancel.
    /// </summary>
    public override void Cancel(DtoOrderCancelOrder dtoOrderCancelOrder)
    {
    }
  }
}
