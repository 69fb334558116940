/*
 * Admission order for basic-school students outside the extern system. The flow comes from
 * `BaseGrantExamOrderAction`. Validation adds a shared class of basic graduate type without
 * externs, annual marks, and a rule on this same order type. `Cancel` is overridden as empty.
 */
using Contracts.DTO.Dictionaries;
using System.Collections.Generic;
using Contracts.DTO.Orders;
using DB.Objects.Orders;
using DB.Objects.Orders.StudentOrders;
using Server.Services.Orders.Validation;

namespace Server.Services.Orders
{
  // Приказ о "допуске к промежуточной аттестации в форме экзаменов курса основной школы"
  public class GrantExamBasicSchoolOrderAction : BaseGrantExamOrderAction
  {
    public GrantExamBasicSchoolOrderAction()
      : base(OrderType.GrantExamBasicSchoolOrder)
    {
    }

    public override IList<IValidationRule> ValidationRules
    {
      get
      {
        IList<IValidationRule> list = base.ValidationRules;
        list.Add(new SameSchoolClassNoExtern(GraduateType.Basic));
        // Annual marks are required here, while the full-school graduation order later requires
        // final marks.
        list.Add(new StudentsHaveMarks(StandardMarkType.AnnualOnly, "годовая"));
        // Refers to this action's own order type with the same flag pair as the other admission
        // actions.
        list.Add(new StudentsHaveOrder(OrderType.GrantExamBasicSchoolOrder, "Приказ о допуске к экзаменам за курс основной школы", false, true));
        return list;
      }
    }

    public override void Cancel(DtoOrderCancelOrder dtoOrderCancelOrder)
    {
    }
  }
}
