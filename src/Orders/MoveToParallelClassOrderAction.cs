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
    /// Moves students to a parallel class. The steps match the move to another class, but there is
    /// no OU publish check and the previous class may be absent.
    /// </summary>
    public class MoveToParallelClassOrderAction : StudentOrderAction
    {
        public MoveToParallelClassOrderAction()
            : base(OrderType.MoveToParallelClass)
        {
        }

        /// <summary>
        /// Unlike the other-class move, ClassType is filled even when the current record has no
        /// class, so the client still gets the grade.
        /// </summary>
        protected override DtoBaseOrder FillDtoWithBaseInfo(DtoBaseOrder dto, OrderType ordType, IEnumerable<IHasId> orderItems)
        {
            var dtoMove = (DtoMoveToParallelClassOrder)base.FillDtoWithBaseInfo(dto, ordType, orderItems);

            //  Выбираем StudentInClass, что бы получить параметры (класс, период), из которого выбыл ученик
            //  При создании ордера надо выбрать классы для выбывших из них учеников
            foreach (var item in orderItems)
            {
                var studentInClass = StudentInClassDao.GetForStudent(item.Id, ContextService.Now);
                // A missing class leaves OldSchoolClass unset, but the loop still breaks after the
                // first item.
                if (studentInClass.SchoolClass != null)
                    dtoMove.OldSchoolClass = studentInClass.SchoolClass.ToDtoSchoolClass();

                // ClassType comes from the first student's record, relying on the same-class rule
                // for the rest.
                dtoMove.ClassType = studentInClass.ClassType;
                break;
            }

            return dtoMove;
        }

        public override DtoBaseOrder CreateEmptyDtoClass()
        {
            return new DtoMoveToParallelClassOrder();
        }

        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                var rules = base.ValidationRules;
                rules.Add(new StudentsAreInOu());
                rules.Add(new StudentsAreInSameClass());
                rules.Add(new StudentsStudyType(StudyType.Extern, inclusive: false, fioClassName: "экстернат") { StopOnErrors = true });
                rules.Add(new OldAndNewSchoolClassDiffer());

                return rules;
            }
        }

        public override DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, BaseOrder order)
        {
            var move = (MoveToParallelClassOrder)order;

            var dtoMove = (DtoMoveToParallelClassOrder)base.FillDtoWithInfo(dtoOrder, order);
            dtoMove.NewSchoolClass = move.NewClass.ToDtoSchoolClass();
            // A stored order may have no previous class; the else branch then builds a placeholder
            // class from the new class's type.
            if (move.LastClass != null)
            {
                dtoMove.OldSchoolClass = move.LastClass.ToDtoSchoolClass();
                dtoMove.ClassType = move.LastClass.ClassType;
            }
            else
            {
                // Чтоб куда-то записать, иначе null попадет в WCF.
                dtoMove.OldSchoolClass = new DtoSchoolClass(-1, move.NewClass.ClassType, "?");
                dtoMove.ClassType = move.NewClass.ClassType;
            }
            dtoMove.Reason = move.Reason;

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
            var dtoMove = (DtoMoveToParallelClassOrder)dto;
            KAssert.IsNotNull(dtoMove.NewSchoolClass);
            KAssert.IsNotNull(dtoMove.OldSchoolClass);

            var newSchoolClass = SchoolClassDao.Get(dtoMove.NewSchoolClass.SchoolClassId);
            var oldSchoolClass = SchoolClassDao.Get(dtoMove.OldSchoolClass.SchoolClassId);

            var moveOrder = new MoveToParallelClassOrder { LastClass = oldSchoolClass, NewClass = newSchoolClass, Reason = dtoMove.Reason };
            moveOrder.OrderInfo = GetInfo(dto);
            // Saved before the loop so each closed and opened record can reference this order.
            SaveOrder(moveOrder);

            //  2. При создании приказа для каждого выбранного ученика закрывается запись с состоянием в классе
            var studentsToOrder = new List<StudentToOrder>();
            foreach (var student in dtoMove.Students)
            {
                // Picks the record active on the order date; one that is already closed by an
                // order stops the whole move.
                var studentInClass = StudentInClassDao.GetForStudent(student.Id, dto.OrderInfo.Date);
                if (studentInClass.OrderOut != null)
                    throw new IxmenexException("OrderOut должен быть null");

                //  Обновляем StudentInClass: проставляем выбывший приказ и закрываем период
                studentInClass.OrderOut = moveOrder;
                // Old period ends on the order date, where the new record begins, so the two
                // periods do not overlap and leave no gap.
                studentInClass.Period.EndDate = moveOrder.OrderInfo.OrderDate;

                //  3. Создается новая запись с состоянием в классе, с периодом, начинающимся с даты приказа и классом, взятым из приказа
                var dbStudent = StudentDao.Get(student.Id);
                // Keeps the student's study type in the new class.
                OpenStudentInClass(moveOrder, dbStudent, newSchoolClass, studentInClass.StudyType);
                studentsToOrder.Add(CreateStudentToOrder(moveOrder, student.Id));
            }

            SaveStudentInOrders(studentsToOrder);

            return dtoMove;
        }

        /// <summary>
        /// Cancellation mirrors the other-class move: delete the opened record, detaching it from
        /// groups first, then reopen the closed one.
        /// </summary>
        public override void Cancel(DtoOrderCancelOrder dtoOrderCancelOrder)
        {
            var order = (MoveToParallelClassOrder)OrderDao.Get(dtoOrderCancelOrder.CancelledOrderInfo.Id);
            //все ученики из приказа
            var students = StudentToOrderDao.GetStudents(order.Id);

            foreach (var student in students)
            {
                //вытащим запись класса, которая открылась приказом
                var studentIn = StudentInClassDao.GetForStudentAndOrderIn(student.Id, order.Id);

                // получим списки групп
                var groups = StudentGroupDao.GetForStudent(student.Id, order.OrderInfo.OrderDate.Value);
                // Groups are looked up at the order date, when the opened record began.
                foreach (var studentGroup in groups)
                {
                    //убираем запись из группы и сохраняем
                    studentGroup.StudentInClasses.Remove(studentIn);
                    StudentGroupDao.Save(studentGroup);
                }
                StudentInClassDao.Delete(studentIn);

                //Теперь нужно снова открыть запись, в которой была отметка о выписке приказом
                var studentOut = StudentInClassDao.GetForStudentAndOrderOut(student.Id, order.Id);
                studentOut.OrderOut = null;
                studentOut.Period.MakeOpen();
                StudentInClassDao.Save(studentOut);
            }
        }
    }
}
