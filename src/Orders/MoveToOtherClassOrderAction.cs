using System.Collections.Generic;
using Contracts.DTO;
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
    /// <summary>
    /// Order action that moves students from one class to another: closes each student's current
    /// class record and opens a new one in the target class, and undoes both on cancel.
    /// </summary>
    public class MoveToOtherClassOrderAction : StudentOrderAction
    {
        public MoveToOtherClassOrderAction()
            : base(OrderType.MoveToOtherClass)
        {
        }

        public override DtoBaseOrder CreateEmptyDtoClass()
        {
            return new DtoMoveToOtherClassOrder();
        }

        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                var rules = base.ValidationRules;
                rules.Add(new OuCanPublishMoveToOtherClassOrder());
                rules.Add(new StudentsAreInOu());
                rules.Add(new StudentsAreInSameClass());
                // StopOnErrors set here, so that when this rule reports errors for students of the
                // excluded study type, the rules after it are not checked.
                rules.Add(new StudentsStudyType(StudyType.Extern, inclusive: false, fioClassName: "экстернат") { StopOnErrors = true });
                rules.Add(new OldAndNewSchoolClassDiffer());

                return rules;
            }
        }

        public override DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, BaseOrder order)
        {
            var move = (MoveToOtherClassOrder)order;

            // The base fills the shared order fields; the cast assumes the base returned the same
            // DtoMoveToOtherClassOrder that was passed in.
            var dtoMove = (DtoMoveToOtherClassOrder)base.FillDtoWithInfo(dtoOrder, order);
            dtoMove.NewSchoolClass = move.NewClass.ToDtoSchoolClass();
            dtoMove.OldSchoolClass = move.LastClass.ToDtoSchoolClass();
            dtoMove.Reason = move.Reason;

            return dtoMove;
        }

        protected override DtoBaseOrder FillDtoWithBaseInfo(DtoBaseOrder dto, OrderType ordType, IEnumerable<IHasId> orderItems)
        {
            var dtoMove = (DtoMoveToOtherClassOrder)base.FillDtoWithBaseInfo(dto, ordType, orderItems);

            //  Выбираем StudentInClass, что бы получить параметры (класс, период), из которого выбыл ученик
            //  При создании ордера надо выбрать классы для выбывших из них учеников
            foreach (var item in orderItems)
            {
                // Only the first order item is read, because StudentsAreInSameClass is expected to
                // ensure all students share one class. An empty item list leaves OldSchoolClass
                // unset.
                var studentInClass = StudentInClassDao.GetForStudent(item.Id, ContextService.Now);
                // With no class, OldSchoolClass stays unset and Do will fail its assertion.
                if (studentInClass.SchoolClass == null)
                    break;

                dtoMove.OldSchoolClass = studentInClass.SchoolClass.ToDtoSchoolClass();
                break;
            }

            return dtoMove;
        }

        public override DtoBaseOrder Do(DtoBaseOrder dto)
        {

            // 1. Создание приказа о переводе ученика в другой класс.
            //  1.1.    При создании ордера надо выбрать классы для выбывших из них учеников.
            //  1.2.    При создании ордера надо выбрать классы, в которые прибывают ученики.

            //  2. При создании приказа для каждого выбранного ученика закрывается запись с состоянием в классе
            //  3. Создается новая запись с состоянием в классе, с периодом, начинающимся с даты приказа и классом, взятым из приказа

            //  1. Создание приказа о переводе ученика в другой класс.
            var dtoMove = (DtoMoveToOtherClassOrder)dto;
            // Both classes must be present before any record is written; the order stores both so
            // that display and cancellation can refer to them.
            KAssert.IsNotNull(dtoMove.NewSchoolClass);
            KAssert.IsNotNull(dtoMove.OldSchoolClass);

            var newSchoolClass = SchoolClassDao.Get(dtoMove.NewSchoolClass.SchoolClassId);
            var oldSchoolClass = SchoolClassDao.Get(dtoMove.OldSchoolClass.SchoolClassId);

            var moveOrder = new MoveToOtherClassOrder { LastClass = oldSchoolClass, NewClass = newSchoolClass, Reason = dtoMove.Reason };
            moveOrder.OrderInfo = GetInfo(dto);
            // The order is saved first so that the StudentInClass records and links below can
            // refer to it.
            SaveOrder(moveOrder);

            //  2. При создании приказа для каждого выбранного ученика закрывается запись с состоянием в классе
            var studentsToOrder = new List<StudentToOrder>();
            foreach (var student in dtoMove.Students)
            {
                // The record active on the order date is the one closed. A record already carrying
                // an OrderOut means the student has already been moved out, and the move stops
                // with an exception.
                var studentInClass = StudentInClassDao.GetForStudent(student.Id, dto.OrderInfo.Date);
                if (studentInClass.OrderOut != null)
                    throw new IxmenexException("OrderOut должен быть null");

                //  Обновляем StudentInClass: проставляем выбывший приказ и закрываем период
                studentInClass.OrderOut = moveOrder;
                // The old period ends on the order date, and the new record opens from that same
                // date, so the two periods meet with no gap.
                studentInClass.Period.EndDate = moveOrder.OrderInfo.OrderDate;

                //  3. Создается новая запись с состоянием в классе, с периодом, начинающимся с даты приказа и классом, взятым из приказа
                var dbStudent = StudentDao.Get(student.Id);
                // Study type is carried over from the closed record, so a move never changes how
                // the student is taught.
                OpenStudentInClass(moveOrder, dbStudent, newSchoolClass, studentInClass.StudyType);
                studentsToOrder.Add(CreateStudentToOrder(moveOrder, student.Id));
            }

            // Student-to-order links are saved together after the loop; they are what Cancel reads
            // to find the affected students.
            SaveStudentInOrders(studentsToOrder);

            return dtoMove;
        }

        /// <summary>
        /// Undoes Do in reverse: deletes the record opened by the order, detaching it from groups
        /// first, then reopens the record the order closed.
        /// </summary>
        public override void Cancel(DtoOrderCancelOrder dtoOrderCancelOrder)
        {
            var order = (MoveToOtherClassOrder)OrderDao.Get(dtoOrderCancelOrder.CancelledOrderInfo.Id);
            //все ученики из приказа
            var students = StudentToOrderDao.GetStudents(order.Id);

            foreach (var student in students)
            {
                //вытащим запись класса, которая открылась приказом
                var studentIn = StudentInClassDao.GetForStudentAndOrderIn(student.Id, order.Id);

                // получим списки групп
                var groups = StudentGroupDao.GetForStudent(student.Id, order.OrderInfo.OrderDate.Value);
                // The new record is removed from every group found on the order date before it is
                // deleted, so no group keeps a reference to the deleted row.
                foreach (var studentGroup in groups)
                {
                    //убираем запись из группы и сохраняем
                    studentGroup.StudentInClasses.Remove(studentIn);
                    StudentGroupDao.Save(studentGroup);
                }
                StudentInClassDao.Delete(studentIn);

                //Теперь нужно снова открыть запись, в которой была отметка о выписке приказом
                var studentOut = StudentInClassDao.GetForStudentAndOrderOut(student.Id, order.Id);
                // Clearing OrderOut and reopening the period returns the old record to the state
                // it had before Do.
                studentOut.OrderOut = null;
                studentOut.Period.MakeOpen();
                StudentInClassDao.Save(studentOut);
            }
        }
    }
}
