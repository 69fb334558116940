/*
 * Exam admission order for full secondary school students outside the extern system. It adds three
 * rules to the base set: a shared full-school class without externs, annual marks, and a rule on
 * its own order type. Cancelling is a no-op.
 */
using Contracts.DTO.Dictionaries;
using System.Collections.Generic;
using Contracts.DTO.Orders;
using DB.Objects.Orders;
using DB.Objects.Orders.StudentOrders;
using Server.Services.Orders.Validation;

namespace Server.Services.Orders
{
  public class GrantExamFullSchoolOrderAction : BaseGrantExamOrderAction
  {
    public GrantExamFullSchoolOrderAction()
      : base(OrderType.GrantExamFullSchoolOrder)
    {
    }

    public override IList<IValidationRule> ValidationRules
    {
      get
      {
        IList<IValidationRule> list = base.ValidationRules;
        list.Add(new SameSchoolClassNoExtern(GraduateType.FullSchool));
        list.Add(new StudentsHaveMarks(StandardMarkType.AnnualOnly, "годовая"));
        // This order type is the one `FullSchoolOutOrderAction` later requires students to hold.
        list.Add(new StudentsHaveOrder(OrderType.GrantExamFullSchoolOrder, "Приказ о допуске к экзаменам за курс полной средней школы", false, true));
        return list;
      }
    }

    /// <summary>
    /// Empty override: cancel leaves all records untouched.
    /// </summary>
    public override void Cancel(DtoOrderCancelOrder dtoOrderCancelOrder)
    {
    }
  }
}
