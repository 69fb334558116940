/*
 * Records a move of students into the next class. Students must pass the base checks plus six
 * more. FillDtoWithBaseInfo takes the old class type from the open class record of the first order
 * item. Do saves the order with the teacher council decision and the old and new class types, then
 * MoveStudents gives every student the same new class type.
 */
using System.Collections.Generic;
using DB.Objects;
using DB.Objects.Orders.StudentOrders;
using Contracts.DTO;
using Contracts.DTO.Components;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using Contracts.Utils;
using Server.Services.Orders.Validation;

namespace Server.Services.Orders
{
    public class MoveToNextClassOrderAction : MoveClassUpDownOrderAction
    {
        public MoveToNextClassOrderAction()
            : base(OrderType.MoveToNextClass)
        { }

        public override IList<IValidationRule> ValidationRules {
            get {
                var list = base.ValidationRules;
                // Adds six checks to the base list, covering conditional-move orders, current
                // class, same class, study type, graduate type and year marks.
                list.Add(new StudentsHaveOrder(OrderType.MoveToNextClassCond, "Приказ об условном переводе учащихся в следующий класс", false, true));
                list.Add(new StudentsAreInClass());
                list.Add(new StudentsAreInSameClass());
                list.Add(new StudentsStudyType(StudyType.Extern, false, "экстернат"));
                list.Add(new StudentsGraduateType(GraduateType.Unknown, string.Empty));
                list.Add(new StudentsHaveMarks(StandardMarkType.YearMark, "годовая"));
                return list;
            }
        }
        
        protected override DtoBaseOrder FillDtoWithBaseInfo(DtoBaseOrder dto, OrderType ordType, IEnumerable<IHasId> orderItems)
        {
            base.FillDtoWithBaseInfo(dto, ordType, orderItems);
            // Only the first item is read, then the loop breaks; the same-class rule makes one
            // item stand for all. With no items, OldClassType stays unset.
            foreach (IHasId orderItem in orderItems)
            {
                ((DtoMoveToNextClassOrder)dto).OldClassType = ClassTypes[StudentInClassDao.GetOpen(orderItem.Id).ClassType];
                break;
            }
            return dto;
        }

        public override DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, DB.Objects.Orders.BaseOrder order)
        {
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
            KAssert.IsNotNull(dtoOrder.NewClassType);

            var order = new MoveToNextClassOrder
            {
                Decision = new TeacherCouncilDecision(dtoOrder.DecisionNumber, dtoOrder.DecisionDate),
                OrderInfo = GetInfo(dto),
                NewClassType = dtoOrder.NewClassType.Key
            };

            // OldClassType is taken from the DTO, as FillDtoWithBaseInfo set it, not re-read from
            // the class records.
            order.OldClassType = dtoOrder.OldClassType.Key;
            SaveOrder(order);
            // The selector ignores its argument, so each student gets NewClassType.Key.
            MoveStudents(dtoOrder.Students, order, t => dtoOrder.NewClassType.Key);
            return dto;
        }
    }
}
