/*
 * Creates an enrollment order for newly admitted students. `Do` saves the order first. For each
 * listed student it then builds a link to the order, records a stay in the order's educational
 * unit starting at the order date with the student's temporary personal number, and opens a
 * full-time class placement of the student's temporary class type. The links are collected and
 * saved together after the loop. `Cancel` removes, for each linked student, the class placement
 * this order opened and the unit stay found at the order date; editing a saved order throws
 * `NotSupportedException`.
 */
using System.Collections.Generic;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using DB.Objects;
using DB.Objects.Orders;
using DB.Objects.Orders.StudentOrders;
using Server.Services.Orders.Validation;

namespace Server.Services.Orders
{
  public class EnterNewOrderAction : StudentOrderAction
  {
    public EnterNewOrderAction()
      : base(OrderType.EnterNewOrder)
    {
    }

    public override DtoBaseOrder CreateEmptyDtoClass()
    {
      return new DtoStudentOrder();
    }

    public override DtoBaseOrder Do(DtoBaseOrder dto)
    {
      var studOrder = (DtoStudentOrder)dto;
      var order = new EnterNewOrder
      {
        OrderInfo = GetInfo(dto)
      };

      // The order is stored before the loop builds the per-student records that reference it.
      SaveOrder(order);

      var stToOrder = new List<StudentToOrder>();
      foreach (var ds in studOrder.Students)
      {
        stToOrder.Add(CreateStudentToOrder(order, ds.Id));

        var st = StudentDao.Get(ds.Id);
        var stIou = new StudentInOu
        {
          OrderIn = order,
          Ou = order.OrderInfo.Ou,
          Period = new Contracts.DTO.Components.Period(order.OrderInfo.OrderDate),
          PersonalNumber = st.TmpPersonalNumber,
          Student = st
        };

        // The student's unit id comes from the new stay, which is the unit named in the order
        // info.
        st.OuId = stIou.Ou.Id;

        StudentDao.Save(st);
        StudentInOuDao.Save(stIou);

        // If the student has no temporary class type, `.Value` on the empty nullable throws
        // `InvalidOperationException`.
        OpenStudentInClass(order, st, st.TempClassType.Value, StudyType.Fulltime);
      }

      // Links are saved in one call after every student has been processed, unlike
      // `EnterOldOrderAction`, which saves each link inside its loop.
      SaveStudentInOrders(stToOrder);

      return dto;
    }

    public override IList<IValidationRule> ValidationRules
    {
      get
      {
        IList<IValidationRule> list = base.ValidationRules;
        list.Add(new CanEnterNew());
        list.Add(new StudentsAreInOu(false));
        list.Add(new StudentDidntLeaveOu());
        return list;
      }
    }

    public override void SaveEditedOrder(DtoBaseOrder dto)
    {
      throw new System.NotSupportedException();
    }

    public override void Cancel(DtoOrderCancelOrder dtoOrderCancelOrder)
    {
      var order = (EnterNewOrder)OrderDao.Get(dtoOrderCancelOrder.CancelledOrderInfo.Id);

      var studs = StudentToOrderDao.GetStudents(order.Id);

      foreach (var student in studs)
      {
        var stuInClass = StudentInClassDao.GetForStudentAndOrderIn(student.Id, order.Id);
        StudentInClassDao.Delete(stuInClass);

        // The stay is looked up by student and the order date, the same date `Do` used to start
        // its period.
        var stuInOu = StudentInOuDao.Get(student.Id, order.OrderInfo.OrderDate.Value);
        StudentInOuDao.Delete(stuInOu);
      }
    }
  }
}
