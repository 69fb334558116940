/*
 * Moves extern students to the next class under a teacher council decision. `Do` requires a new
 * class type and stores the decision number and date plus the old and new class type keys. It then
 * saves the order and moves every listed student into that single new class type.
 * `FillDtoWithBaseInfo` takes the old class type from the first student's open placement.
 * `FillDtoWithInfo` reads decision and class types from either this order type or a
 * `MoveToNextClassOrder`. Editing is not supported.
 */
using System.Collections.Generic;
using Contracts.DTO;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using Contracts.Exceptions;
using Contracts.Utils;
using DB.Dao.Interfaces;
using DB.Objects;
using DB.Objects.Orders;
using DB.Objects.Orders.StudentOrders;
using Server.Services.Orders.Validation;

namespace Server.Services.Orders
{
  public class MoveToNextExternClassOrderAction : MoveClassUpDownOrderAction
  {
    public MoveToNextExternClassOrderAction()
      : base(OrderType.MoveToNextExternClassOrder)
    {
    }

    public override IList<IValidationRule> ValidationRules
    {
      get
      {
        IList<IValidationRule> list = base.ValidationRules;
        // Checked along with the base rule on `MoveToNextClassOrder`, so both prior orders are
        // involved.
        list.Add(new StudentsHaveOrder(OrderType.LackOrder, "Приказ об условном переводе учащихся в следующий класс",false, true));
        list.Add(new HasStudent());
        list.Add(new StudentsStudyType(StudyType.Extern, true, "экстернат"));
        // `GraduateType.No` is passed with an empty description text.
        list.Add(new StudentsGraduateType(GraduateType.No, string.Empty, true));
        return list;
      }
    }

    protected override DtoBaseOrder FillDtoWithBaseInfo(DtoBaseOrder dto, OrderType ordType, IEnumerable<IHasId> orderItems)
    {
      base.FillDtoWithBaseInfo(dto, ordType, orderItems);

      // The loop breaks after the first item, so only the first student's open placement sets
      // `OldClassType`; with no items it is left as set by the base.
      foreach (var dtoStudent in orderItems)
      {
        var cl = StudentInClassDao.GetOpen(dtoStudent.Id);
        ((DtoMoveToNextClassOrder)dto).OldClassType = ClassTypes[cl.ClassType];
        break;
      }

      return dto;
    }

    public override DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, BaseOrder order)
    {
      // Orders of this type are read as `MoveToNextExternClassOrder`; any other order is cast to
      // `MoveToNextClassOrder`, which throws `InvalidCastException` if it is neither.
      if (order != null && order.OrderInfo.OrderType == OrderType.MoveToNextExternClassOrder)
      {
        var decOrder = (MoveToNextExternClassOrder)order;
        base.FillDtoWithInfo(dtoOrder, decOrder);
        ((DtoMoveToNextClassOrder)dtoOrder).DecisionDate = decOrder.Decision.Date;
        ((DtoMoveToNextClassOrder)dtoOrder).DecisionNumber = decOrder.Decision.Number;
        ((DtoMoveToNextClassOrder)dtoOrder).OldClassType = ClassTypes[decOrder.OldClassType];
        ((DtoMoveToNextClassOrder)dtoOrder).NewClassType = ClassTypes[decOrder.NewClassType];
        return dtoOrder;
      }

      base.FillDtoWithInfo(dtoOrder, order);
      ((DtoMoveToNextClassOrder)dtoOrder).DecisionDate = ((MoveToNextClassOrder)order).Decision.Date;
      ((DtoMoveToNextClassOrder)dtoOrder).DecisionNumber = ((MoveToNextClassOrder)order).Decision.Number;
      ((DtoMoveToNextClassOrder)dtoOrder).OldClassType = ClassTypes[((MoveToNextClassOrder)order).OldClassType];
      ((DtoMoveToNextClassOrder)dtoOrder).NewClassType = ClassTypes[((MoveToNextClassOrder)order).NewClassType];
      return dtoOrder;
    }

    public override DtoBaseOrder CreateEmptyDtoClass()
    {
      return new DtoMoveToNextClassOrder();
    }

    public override DtoBaseOrder Do(DtoBaseOrder dto)
    {
      var dtoOrder = (DtoMoveToNextClassOrder)dto;
      // The new class type must be present before the order is built; the old one is read without
      // this check.
      KAssert.IsNotNull(dtoOrder.NewClassType);
      var order = new MoveToNextExternClassOrder
      {
        Decision = new TeacherCouncilDecision(dtoOrder.DecisionNumber, dtoOrder.DecisionDate),
        OrderInfo = GetInfo(dto),
        NewClassType = dtoOrder.NewClassType.Key,
        OldClassType = dtoOrder.OldClassType.Key
      };

      SaveOrder(order);

      // The lambda ignores the closed placement, so all students land in the same class type. For
      // example, students in two different classes both move to the DTO's `NewClassType`.
      MoveStudents(dtoOrder.Students, order, t => dtoOrder.NewClassType.Key);

      return dto;
    }

    public override void SaveEditedOrder(DtoBaseOrder dto)
    {
      throw new System.NotSupportedException();
    }
  }
}
