/*
 * Moves students into a chosen school class. Do closes each student's current class record with
 * this order, opens a new one in the target class with the same study type, and then saves all
 * student links in one batch. Cancel undoes this: it deletes the record the order opened, after
 * taking it out of the class's groups, and reopens the record the order closed. Pre-fill copies
 * the class type of the first listed student, and the validation rules add class-assignment checks
 * to the student-order ones.
 */
using System.Collections.Generic;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using Contracts.Exceptions;
using DB.Dao.Interfaces;
using DB.Objects;
using DB.Objects.Orders;
using DB.Objects.Orders.StudentOrders;
using Server.Services.Orders.Validation;
using HasStudents = Server.Services.Orders.Validation.HasStudents;

namespace Server.Services.Orders
{
    public class AssignClassOrderAction : StudentOrderAction
    {
        public AssignClassOrderAction() : base(OrderType.SCHOOL_CLASS_ASSIGN)
        {
        }

        public override DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, BaseOrder order)
        {
            base.FillDtoWithInfo(dtoOrder, order);
            ((DtoAssignClassOrder) dtoOrder).SchoolClass = ((AssignClassOrder) order).AssignedClass. ToDtoSchoolClass();
            return dtoOrder;
        }

        protected override DtoBaseOrder FillDtoWithBaseInfo(DtoBaseOrder dto,OrderType ordType, IEnumerable<IHasId> orderItems)
        {
            DtoAssignClassOrder dtoOrder =  (DtoAssignClassOrder)base.FillDtoWithBaseInfo(dto,ordType, orderItems);

            // Only the first item is read because the loop breaks after one pass. With no items,
            // ClassType keeps whatever the base fill left.
            foreach (IHasId item in orderItems)
            {
                StudentInClass sic = StudentInClassDao.GetForStudent(item.Id, ContextService.Now);
                dtoOrder.ClassType = sic.ClassType;
                break;
            }
            return dtoOrder;
        }

        public override DtoBaseOrder Do(DtoBaseOrder dto)
        {
            DtoAssignClassOrder dtoOrder = ((DtoAssignClassOrder) dto);
            if (dtoOrder.SchoolClass == null)
            {
                throw new IxmenexException("SchoolClass не может быть null");
            }
            SchoolClass schoolClass = SchoolClassDao.Get(dtoOrder.SchoolClass.SchoolClassId);

            AssignClassOrder order = new AssignClassOrder() {AssignedClass = schoolClass, OrderInfo = GetInfo(dto)};
            SaveOrder(order);

            IList<StudentToOrder> studentsToOrder = new List<StudentToOrder>();

            foreach (DtoOrderStudent dtoStudent in dtoOrder.Students)
            {
                // The record found at the order date must still be open. A record already closed
                // by another order ends the loop with an IxmenexException.
                StudentInClass sic = StudentInClassDao.GetForStudent(dtoStudent.Id, dto.OrderInfo.Date);
                if (sic.OrderOut != null)
                {
                    throw new IxmenexException("OrderOut должен быть null");
                }
                // The old record ends and the new one starts on the same order date, so the two
                // periods meet without a gap.
                sic.OrderOut = order;
                sic.Period.EndDate = order.OrderInfo.OrderDate;
                OpenStudentInClass(order, StudentDao.Get(dtoStudent.Id), schoolClass, sic.StudyType);
                StudentInClassDao.Save(sic);
                studentsToOrder.Add(CreateStudentToOrder(order, dtoStudent.Id));
            }

            // Links are collected during the loop and saved together through the overridable
            // SaveStudentInOrders.
            SaveStudentInOrders(studentsToOrder);

            return dtoOrder;
        }

        public override DtoBaseOrder CreateEmptyDtoClass()
        {
            return new DtoAssignClassOrder();
        }

        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                // base here is StudentOrderAction's creation list, so these checks are appended
                // after the DTO type, student and no-later-order checks.
                IList<IValidationRule> rules = base.ValidationRules;
                rules.Add(new StudentsAreInOu{ StopOnErrors = true});
                rules.Add(new StudentsStudyType(StudyType.Extern, false, "экстернат"));
                rules.Add(new StudentsAreInClass(false));
                rules.Add(new StudentsInSameParallel());
                rules.Add(new CanAssignClass());
                return rules;
            }
        }

        public override void Cancel(DtoOrderCancelOrder dtoOrderCancelOrder)
        {
            AssignClassOrder order = (AssignClassOrder) OrderDao.Get(dtoOrderCancelOrder.CancelledOrderInfo.Id);
            IList<Student> students = StudentToOrderDao.GetStudents(order.Id);

            foreach (Student student in students)
            {
                // sicIn is the record this order opened and sicOut the one it closed. Both are
                // found by order id rather than by date.
                StudentInClass sicIn = StudentInClassDao.GetForStudentAndOrderIn(student.Id, order.Id);
                StudentInClass sicOut = StudentInClassDao.GetForStudentAndOrderOut(student.Id, order.Id);

                IList<StudentGroup> groups = StudentGroupDao.GetForClass(order.AssignedClass.Id);

                foreach (StudentGroup group in groups)
                {
                    // The opened record is removed from each group of the assigned class before it
                    // is deleted, so no saved group still lists it.
                    if (group.StudentInClasses.Contains(sicIn))
                    {
                        group.StudentInClasses.Remove(sicIn);
                        StudentGroupDao.Save(group);
                    }
                }

                StudentInClassDao.Delete(sicIn);

                // Clearing OrderOut and reopening the period restore the record the order had
                // closed.
                sicOut.OrderOut = null;
                sicOut.Period.MakeOpen();
                StudentInClassDao.Save(sicOut);
            }
        }
    }
}
