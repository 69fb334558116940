/*
 * Shared base for orders that act on students. It holds the extra DAOs these orders need, builds
 * the rule lists for creating and editing, and fills student lists into DTOs. It also offers
 * helpers that close a student's current class and school records (ExcludeStudents) or open a new
 * class record (the two OpenStudentInClass overloads). Records are kept as periods: closing sets
 * OrderOut and an end date equal to the order date, and opening starts a new period at that date
 * with OrderIn set.
 */
using System.Collections.Generic;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using Contracts.Services;
using Contracts.Utils;
using DB.Dao.Interfaces;
using DB.Objects;
using DB.Objects.Orders;
using DB.Objects.Orders.StudentOrders;
using Server.Services.Orders.Validation;
using HasStudents = Server.Services.Orders.Validation.HasStudents;

namespace Server.Services.Orders
{
    public abstract class StudentOrderAction : BaseOrderAction
    {
        /// <summary>
        /// Public setters with protected getters let these be assigned from outside while only
        /// subclasses read them.
        /// </summary>
        public IStudentGroupDao StudentGroupDao { protected get; set; }
        public IStudentGroupService StudentGroupService { protected get; set; }
        public IAwardDao AwardDao { protected get; set; }
        public IStudentInOuDao StudentInOuDao { protected get; set; }
        public IReasonToPlaceTypeDao ReasonToPlaceTypeDao { protected get; set; }
        public ITrialMoveToNextClassOrderDao TrialMoveToNextClassOrderDao { protected get; set; }

        protected StudentOrderAction(OrderType orderType) : base(orderType)
        {
        }

        /// <summary>
        /// Virtual so a subclass can change how a batch of links is stored. AssignClassOrderAction
        /// calls it once per order with all links.
        /// </summary>
        protected virtual void SaveStudentInOrders(IList<StudentToOrder> studentToOrders)
        {
            StudentToOrderDao.SaveAll(studentToOrders);
        }

        protected virtual IList<IValidationRule> commonRules 
        {
            get
            {
                // This is BaseOrderAction's list, not this class's override, so
                // NoLaterStudentOrders does not leak into the edit rules.
                IList<IValidationRule> rules = base.ValidationRules;  
                rules.Add(new DtoType(CreateEmptyDtoClass().GetType()) { StopOnErrors = true });
                rules.Add(new HasStudents());
                return rules;
            }
        }

        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                // Creation rules are the common rules plus a check against later student orders.
                IList<IValidationRule> rules = commonRules;
                //добавляем на создание
                rules.Add(new NoLaterStudentOrders());
                return rules;
            }
        }

        public override IList<IValidationRule> ValidationEditRules
        {
            get
            {
                // Edit rules leave out NoLaterStudentOrders and instead forbid changing the order
                // type or the set of students.
                IList<IValidationRule> rules = commonRules;
                rules.Add(new OrderTypeNotChanged());
                rules.Add(new StudentsNotChanged());
                return rules;
            }
        }

        protected override DtoBaseOrder FillDtoWithBaseInfo(DtoBaseOrder dto, OrderType ordType, IEnumerable<IHasId> orderItems)
        {
            DtoStudentOrder dtoOrder = (DtoStudentOrder) base.FillDtoWithBaseInfo(dto, ordType, orderItems);
            dtoOrder.Students = ConvertStudentsToDto(StudentDao.GetAll(orderItems), ContextService.Now);
            return dtoOrder; 
        }

        /// <summary>
        /// Students are converted with the order's own date rather than the current time used by
        /// the pre-fill above. OrderDate.Value throws if the order has no date.
        /// </summary>
        public override DtoBaseOrder FillDtoWithInfo(DtoBaseOrder dtoOrder, BaseOrder order)
        {
            base.FillDtoWithInfo(dtoOrder, order);
            ((DtoStudentOrder) dtoOrder).Students = ConvertStudentsToDto(StudentToOrderDao.GetStudents(order.Id), order.OrderInfo.OrderDate.Value);
            
            return dtoOrder;
        }

        /// <summary>
        /// For each student, this links them to the order, closes their class record, clears OuId
        /// and stores a class type from the overridable GetClassType. It then closes their school
        /// record and returns the students converted after these changes. The student, class record
        /// and school record are each checked with KAssert.IsNotNull before use.
        /// </summary>
        protected IList<DtoOrderStudent> ExcludeStudents(StudentOrder order, IList<DtoOrderStudent> students)
        {
            IList<DtoOrderStudent> excludes = new List<DtoOrderStudent>();
            foreach (DtoOrderStudent dtoStudent in students)
            {
                StudentToOrder studentOrder = CreateStudentToOrder(order, dtoStudent.Id);
                StudentToOrderDao.Save(studentOrder);

                var student = StudentDao.Get(dtoStudent.Id);
                KAssert.IsNotNull(student);

                StudentInClass sic = StudentInClassDao.GetForStudent(student.Id, order.OrderInfo.OrderDate.Value);
                KAssert.IsNotNull(sic);
                sic.OrderOut = order;
                sic.Period.EndDate = order.OrderInfo.OrderDate;
                student.OuId = null;
                student.TempClassType = GetClassType(sic);

                StudentInClassDao.Save(sic);
                StudentDao.Save(student);
                excludes.Add(ConverterService.ToDtoOrderStudent(student, order.OrderInfo.OrderDate.Value));

                StudentInOu studentInOu = StudentInOuDao.Get(student.Id, order.OrderInfo.OrderDate.Value);
                KAssert.IsNotNull(studentInOu);
                studentInOu.OrderOut = order;
                // A student whose record had no class keeps the previous LastClass.
                if (sic.SchoolClass != null)
                {
                    studentInOu.LastClass = sic.SchoolClass;
                }
                studentInOu.Period.EndDate = order.OrderInfo.OrderDate;
                StudentInOuDao.Save(studentInOu);
            }
            return excludes;
        }

        /// <summary>
        /// Subclasses can override this to store on the student a class type other than the one in
        /// the closed record.
        /// </summary>
        protected virtual ClassType GetClassType(StudentInClass sic)
        {
            return sic.ClassType;
        }

        /// <summary>
        /// Besides saving the new record, this updates the school record: FirstClass only while it
        /// is still empty, and LastClass every time, even to null. A null newClass gives
        /// ClassType.UNKNOWN and skips group membership. Otherwise the record joins the class's
        /// default group.
        /// </summary>
        protected StudentInClass OpenStudentInClass(StudentOrder order, Student student, SchoolClass newClass, StudyType studyType)
        {
            StudentInClass sic = new StudentInClass()
            {
                SchoolClass = newClass,
                Student = student,
                Period = new Contracts.DTO.Components.Period(order.OrderInfo.OrderDate),
                OrderIn = order,
                OrderOut = null,
                ClassType = newClass != null ? newClass.ClassType : ClassType.UNKNOWN,
                StudyType = studyType
            };
            StudentInOu studentInOu = StudentInOuDao.Get(student.Id, order.OrderInfo.OrderDate.Value) ;
            if (studentInOu.FirstClass == null)
            {
                studentInOu.FirstClass = newClass;
            }
            studentInOu.LastClass = newClass;
            StudentInClassDao.Save(sic);
            StudentInOuDao.Save(studentInOu);
            if (newClass != null)
            {
                StudentGroup defGroup = StudentGroupDao.GetDefault(newClass.Id);
                defGroup.StudentInClasses.Add(sic);
                StudentGroupDao.Save(defGroup);
            }
            return sic;
        }

        /// <summary>
        /// Opens a record with no class and only saves that record. Unlike the overload above, it
        /// does not touch the school record or any group.
        /// </summary>
        protected StudentInClass OpenStudentInClass(StudentOrder order, Student student, ClassType classType, StudyType studyType)
        {
            StudentInClass sic = new StudentInClass()
            {
                SchoolClass = null, //у ученика вне класса данный класс NULL
                Student = student,
                Period = new Contracts.DTO.Components.Period(order.OrderInfo.OrderDate),
                OrderIn = order,
                OrderOut = null,
                ClassType = classType,
                StudyType = studyType
            };
            StudentInClassDao.Save(sic);
            return sic;
        }
    }
}
