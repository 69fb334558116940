/*
 * Creates, edits and displays orders that take students out of the OU; such orders cannot be
 * cancelled. Do checks that reason and place are set and turns the pair into a stored
 * ReasonToPlaceType. It then saves the order, excludes the students and returns a new DTO built
 * from the saved order and the incoming students. FillDtoWithInfo and FillDtoWithBaseInfo both
 * finish with FillStudentInfo, which gives each student a class label for the order date.
 */
using DB.Objects;
using DB.Objects.Orders.StudentOrders;
using Contracts.DTO;
using Contracts.DTO.Orders;
using Contracts.DTO.Dictionaries;
using Contracts.Utils;
using Contracts.Exceptions;
using Server.Services.Orders.Validation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Server.Services.Orders
{
    public class LeaveOuOrderAction : StudentOrderAction
    {
        public LeaveOuOrderAction()
            : base(OrderType.LeaveOU)
        { }

        public override DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, DB.Objects.Orders.BaseOrder order)
        {
            base.FillDtoWithInfo(dtoOrder, order);
            var info = (DtoLeaveOuOrder)dtoOrder;
            info.Address = ((LeaveOuOrder)order).LeavingAddress;
            info.Reason = ((LeaveOuOrder)order).Reason;
            // Both dictionaries map the stored enum values back to the extended dictionary entries
            // the DTO exposes.
            var place = DictionaryService.GetEnum<LeavingPlaceType, LeavingPlaceTypeEx>();
            var reason = DictionaryService.GetEnum<LeavingReasonType, LeavingReasonTypeEx>();
            info.LeavingPlace = place[((LeaveOuOrder)order).ReasonToPlace.LeavingPlaceType];
            info.LeavingReason = reason[((LeaveOuOrder)order).ReasonToPlace.LeavingReasonType];

            // This must follow the base call, because FillStudentInfo reads info.Students and
            // info.OrderInfo.Date, which the base fills.
            FillStudentInfo(info, info.Students.Cast<IHasId>());
            return dtoOrder;
        }

        public override DtoBaseOrder Do(DtoBaseOrder baseDto)
        {
            var dtoOrder = (DtoLeaveOuOrder)baseDto;
            // Both are asserted before their Key is read to build ReasonToPlace.
            KAssert.IsNotNull(dtoOrder.LeavingReason);
            KAssert.IsNotNull(dtoOrder.LeavingPlace);
            var order = new LeaveOuOrder
            {
                LeavingAddress = dtoOrder.Address,
                Reason = dtoOrder.Reason,
                ReasonToPlace = GetReasonToPlace(dtoOrder.LeavingReason.Key, dtoOrder.LeavingPlace.Key),
                OrderInfo = GetInfo(dtoOrder)
            };

            KAssert.IsNotNull(order.OrderInfo.OrderDate);
            // The order is saved before ExcludeStudents, so the exclusion works with the stored
            // order.
            SaveOrder(order);

            ExcludeStudents(order, dtoOrder.Students);

            var place = DictionaryService.GetEnum<LeavingPlaceType, LeavingPlaceTypeEx>();
            var reason = DictionaryService.GetEnum<LeavingReasonType, LeavingReasonTypeEx>();

            // The result is a fresh DTO carrying the saved order's Id. Its place and reason are
            // read back from the stored ReasonToPlace.
            var resultDto = new DtoLeaveOuOrder
            {
                Id = order.Id,
                Reason = order.Reason,
                Address = order.LeavingAddress,
                LeavingPlace = place[order.ReasonToPlace.LeavingPlaceType],
                LeavingReason = reason[order.ReasonToPlace.LeavingReasonType],
                OrderInfo = ConverterService.ToDtoOrderInfo(order.OrderInfo)
            };

            // Students and their class labels are copied from the incoming dto, not reloaded.
            foreach (var orderItem in dtoOrder.Students)
            {
                resultDto.Students.Add(orderItem);
                resultDto.SetStudentClass(orderItem, dtoOrder.StudentClass[orderItem]);
            }

            return resultDto;
        }

        /// <summary>
        /// Only reason/place pairs present in ReasonToPlaceTypeDao are allowed; any other pair
        /// throws a IxmenexException with a user-facing message.
        /// </summary>
        private ReasonToPlaceType GetReasonToPlace(LeavingReasonType reason, LeavingPlaceType place)
        {
            var reasonToPlace = ReasonToPlaceTypeDao.Get(reason, place);
            if(reasonToPlace == null)
                throw new IxmenexException("Недопустимая комбинация причины и места выбытия");
            return reasonToPlace;
        }

        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                // The base rule list is extended with one check that every student is in the OU.
                var list = base.ValidationRules;
                list.Add(new StudentsAreInOu());
                return list;
            }
        }

        public override DtoBaseOrder CreateEmptyDtoClass()
        {
            return new DtoLeaveOuOrder();
        }

        protected override DtoBaseOrder FillDtoWithBaseInfo(DtoBaseOrder dto, OrderType ordType, IEnumerable<IHasId> orderItems)
        {
            var info = (DtoLeaveOuOrder)base.FillDtoWithBaseInfo(dto, ordType, orderItems);
            FillStudentInfo(info, orderItems);
            return info;
        }

        private void FillStudentInfo(DtoLeaveOuOrder info, IEnumerable<IHasId> orderItems)
        {
            // Class records for all items are loaded once at the order date. Each student takes
            // the first record whose student id matches.
            var studentsInfo = StudentInClassDao.GetForStudents(orderItems, info.OrderInfo.Date);
            foreach (var student in info.Students)
            {
                var studentInClass = studentsInfo.FirstOrDefault(sic => sic.Student.Id == student.Id);
                if (studentInClass != null)
                {
                    // The label comes from the assigned school class when there is one, otherwise
                    // from the record's class type.
                    var studentClass = studentInClass.SchoolClass != null
                        ? studentInClass.SchoolClass.Text
                        : studentInClass.ClassType.GetClassText();
                    info.SetStudentClass(student, studentClass);
                }
                else
                {
                    // A student with no class record on that date gets this fixed text instead of
                    // a class.
                    info.SetStudentClass(student, "ошибка");
                }
            }
        }

        public override void SaveEditedOrder(DtoBaseOrder ord)
        {
            var info = (DtoLeaveOuOrder)ord;
            var order = GetSavedOrder<LeaveOuOrder>(info.Id);
            order.LeavingAddress = info.Address;
            order.Reason = info.Reason;
            // An invalid reason/place pair throws here, before Save, so nothing is written. Only
            // address, reason and reason/place change.
            order.ReasonToPlace = GetReasonToPlace(info.LeavingReason.Key, info.LeavingPlace.Key);
            OrderDao.Save(order);
        }

        public override void Cancel(DtoOrderCancelOrder dtoOrderCancelOrder)
        {
            throw new NotSupportedException("Приказ нельзя отменить");
        }
    }
}
