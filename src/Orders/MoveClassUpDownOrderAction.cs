/*
 * Abstract base for orders that move students from one class type to another. `MoveStudents`
 * closes each student's class placement at the order date, marks this order as the closer, and
 * opens a new placement. The new placement's class type is computed from the old placement and its
 * study type is kept. `Cancel` reverses this: it deletes placements opened by the order, then
 * reopens those it closed by clearing the closing order and setting the end date to
 * `Period.Infinity`. The class type dictionary is loaded once per instance on first use.
 */
using System.Collections.Generic;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using DB.Dao.Interfaces;
using DB.Objects;
using DB.Objects.Orders;
using Server.Services.Orders.Validation;

namespace Server.Services.Orders
{
  public abstract class MoveClassUpDownOrderAction : StudentOrderAction
  {
    /// <summary>
    /// Cache behind `ClassTypes`; it stays null until that property is first read.
    /// </summary>
    protected EnumDict<ClassType, ClassTypeEx> classTypes;

    protected MoveClassUpDownOrderAction(OrderType orderType)
      : base(orderType)
    {
    }

    public override IList<IValidationRule> ValidationRules
    {
      get
      {
        IList<IValidationRule> list = base.ValidationRules;
        // Called without arguments here, unlike the `false` form used by the enrollment actions.
        list.Add(new StudentsAreInOu());
        list.Add(new StudentsHaveOrder(Contracts.DTO.Dictionaries.OrderType.MoveToNextClassOrder,
          "Приказ о переводе учащихся в следующий класс",false, true));
        return list;
      }
    }

    /// <summary>
    /// `calcClassType` maps the placement being closed to the class type of the new one.
    /// </summary>
    protected void MoveStudents(IList<DtoOrderStudent> students, StudentOrder order, System.Func<StudentInClass, ClassType> calcClassType)
    {
      foreach (var dtoStudent in students)
      {
        StudentToOrderDao.Save(CreateStudentToOrder(order, dtoStudent.Id));

        // The placement is looked up by student and order date and then ended at that same date,
        // so the old and new placements meet at the order date.
        var sic = StudentInClassDao.GetForStudent(dtoStudent.Id,
              order.OrderInfo.OrderDate.Value);
        sic.OrderOut = order;
        sic.Period.EndDate = order.OrderInfo.OrderDate;
        StudentInClassDao.Save(sic);

        // The new placement keeps the old placement's study type, not a fixed full-time type.
        OpenStudentInClass(order, StudentDao.Get(dtoStudent.Id), calcClassType(sic), sic.StudyType);
      }
    }

    public override void Cancel(DtoOrderCancelOrder dtoOrderCancelOrder)
    {
      var order = (StudentOrder)OrderDao.Get(dtoOrderCancelOrder.CancelledOrderInfo.Id);

      // Placements opened by the order are deleted first; those it closed are reopened afterwards.
      var studOpen = StudentInClassDao.GetOpenedBy(order.Id);
      foreach (var stud in studOpen)
      {
        StudentInClassDao.Delete(stud);
      }

      var studClose = StudentInClassDao.GetClosedBy(order.Id);
      foreach (var stud in studClose)
      {
        stud.OrderOut = null;
        // Reopening sets the end to `Period.Infinity`, leaving the placement open with no end.
        stud.Period.EndDate = Contracts.DTO.Components.Period.Infinity;
        StudentInClassDao.Save(stud);
      }
    }

    protected EnumDict<ClassType, ClassTypeEx> ClassTypes
    {
      get
      {
        // Filled on first access, then reused for every later lookup on this instance.
        if (classTypes == null)
        {
          classTypes = DictionaryService.GetEnum<ClassType, ClassTypeEx>();
        }

        return classTypes;
      }
    }
  }
}
