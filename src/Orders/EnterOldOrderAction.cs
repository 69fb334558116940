/*
 * Handles orders enrolling students who arrive from elsewhere, carrying a "where from" dictionary
 * item and an address. `Do` checks that the dictionary item exists before anything is saved, then
 * saves the order and copies its Id into the DTO. For each student it links them to the order,
 * records a stay in the unit of the current context, and opens a full-time class placement of the
 * temporary class type. `SaveEditedOrder` rewrites only the two origin fields after the same
 * dictionary check. Cancelling is refused with `NotSupportedException`.
 */
using System.Collections.Generic;
using Contracts.DTO;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using Contracts.Exceptions;
using Contracts.Utils;
using DB.Objects;
using DB.Objects.Orders;
using DB.Objects.Orders.StudentOrders;
using Server.Services.Orders.Validation;

namespace Server.Services.Orders
{
  public class EnterOldOrderAction : StudentOrderAction
  {
    public EnterOldOrderAction()
      : base(OrderType.EnterOldOrder)
    {
    }

    /// <summary>
    /// The base fills the common fields and the two origin fields are copied on top; passing a DTO
    /// or order of another type makes the casts throw `InvalidCastException`.
    /// </summary>
    public override DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, BaseOrder order)
    {
      base.FillDtoWithInfo(dtoOrder, order);
      ((DtoEnterOldOrder)dtoOrder).WhereFrom = ((EnterOldOrder)order).WhereFrom;
      ((DtoEnterOldOrder)dtoOrder).WhereFromAddress = ((EnterOldOrder)order).WhereFromAddress;
      return dtoOrder;
    }

    public override DtoBaseOrder Do(DtoBaseOrder dto)
    {
      var oldOrdDto = (DtoEnterOldOrder)dto;

      var order = new EnterOldOrder
      {
        WhereFrom = oldOrdDto.WhereFrom
      };

      // Runs before `SaveOrder`, so an unknown item throws `IxmenexException` and no order or
      // student record is written.
      CheckWhereFromExists(order.WhereFrom);

      order.WhereFromAddress = oldOrdDto.WhereFromAddress;
      order.OrderInfo = GetInfo(oldOrdDto);
      SaveOrder(order);

      // The saved order's Id is written back so the returned DTO identifies the stored order.
      dto.Id = order.Id;

      foreach (var dtoStudent in oldOrdDto.Students)
      {
        var student = StudentDao.Get(dtoStudent.Id);

        StudentToOrder stToOrder = CreateStudentToOrder( order, dtoStudent.Id );

        // A student without a temporary class type fails here, before the student, link and stay
        // are saved, so the `.Value` read below always has a value.
        KAssert.IsNotNull(student.TempClassType, "Ошибка БД : Для учеников, не причисленных к ОУ, отсутствует TempClassType");

        // The unit is loaded from `ContextService.OuId`, not taken from the order info as in
        // `EnterNewOrderAction`.
        var stuIou = new StudentInOu(student) {
          OrderIn = order,
          Ou = OuDao.Get(ContextService.OuId),
          Period = new Period(order.OrderInfo.OrderDate),
          PersonalNumber = student.TmpPersonalNumber,
        };
        student.OuId = stuIou.Ou.Id;

        StudentDao.Save(student);
        StudentToOrderDao.Save(stToOrder);
        StudentInOuDao.Save(stuIou);

        OpenStudentInClass(order, student, student.TempClassType.Value, StudyType.Fulltime);

      }

      return dto;
    }

    private void CheckWhereFromExists(WhereFromType whereFrom)
    {
      if (!DictionaryDao.DictionaryItemExist(whereFrom))
        throw new IxmenexException("Задан неизвестный словарный тип 'Откуда прибыл ученик'");
    }

    public override DtoBaseOrder CreateEmptyDtoClass()
    {
      return new DtoEnterOldOrder();
    }

    public override void SaveEditedOrder(DtoBaseOrder ordDto)
    {
      var dtoOrder = (DtoEnterOldOrder)ordDto;
      // Loads the already stored order by the DTO's Id; only the origin fields are changed and the
      // order info stays as saved.
      var order = GetSavedOrder<EnterOldOrder>(dtoOrder.Id);
      CheckWhereFromExists(dtoOrder.WhereFrom);

      order.WhereFromAddress = dtoOrder.WhereFromAddress;
      order.WhereFrom = dtoOrder.WhereFrom;

      OrderDao.Save( order );
    }

    public override IList<IValidationRule> ValidationRules
    {
      get
      {
        IList<IValidationRule> list = base.ValidationRules;
        // `CanEnterNew` is given `false` here, while the new-entry action uses its parameterless
        // form.
        list.Add(new CanEnterNew(false));
        list.Add(new StudentsAreInOu(false));
        list.Add(new StudentDidntLeaveOu());
        return list;
      }
    }

    public override void Cancel(DtoOrderCancelOrder dtoOrderCancelOrder)
    {
      throw new System.NotSupportedException("Приказ нельзя отменить");
    }
  }
}
