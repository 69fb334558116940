/*
 * Shared logic for orders that move one student to a different study type. Each concrete Do calls
 * CloseOldAndCreateNewStudentInClass, which saves the order, ends the student's current class
 * placement at the effective date, opens a new placement with the new study type, and links the
 * student to the order. Cancel reverses this by deleting the open placement and reopening the
 * latest remaining one. Validation appends StudentsIndividualOrder and StudentsAreInOu to the
 * inherited rules.
 */
using System;
using System.Collections.Generic;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using DB.Objects;
using DB.Objects.Orders;
using DB.Objects.Orders.StudentOrders;
using DB.Dao;
using Contracts.DTO.Components;
using Contracts.Utils;
using Server.Services.Orders.Validation;
using Server.Services.Orders.Validation.Students;

namespace Server.Services.Orders.ChangeStudyTypeAction
{
    public abstract class BaseChangeStudyTypeAction : StudentOrderAction
    {
        public BaseChangeStudyTypeAction(OrderType orderType)
            : base(orderType)
        {
        }

        /// <summary>
        /// Returns the old, now closed placement, so callers read the class, class type and study
        /// type as they were before the change. KAssert requires a placement at effectiveDate.
        /// </summary>
        protected StudentInClass CloseOldAndCreateNewStudentInClass(long studentId, DateTime effectiveDate,
                                                                    ChangeStudyTypeOrder order,
                                                                    StudyType newStudyType, SchoolClass sc)
        {
            // The order is saved first because both placements refer to it, as OrderOut and
            // OrderIn.
            OrderDao.Save(order);
            StudentInClass sic = StudentInClassDao.GetForStudent(studentId, effectiveDate);
            KAssert.IsNotNull(sic, "должен быть StudentInClass!!");
            sic.OrderOut = order;
            // The old period ends on the same date the new one begins, so the two placements are
            // contiguous.
            sic.Period.EndDate = effectiveDate;
            StudentInClassDao.Save(sic);
            StudentInClass sicNew = new StudentInClass
                               {
                                   OrderIn = order,
                                   Period =
                                       new Period
                                           {
                                               BeginDate = effectiveDate,
                                               EndDate = Period.Infinity
                                           },
                                   Student = sic.Student,
                                   StudyType = newStudyType,
                                   ClassType = sic.ClassType,
                               };

            // For a non-Extern type the old class is kept. If there was none, sc is used instead;
            // callers that pass null then leave the class empty. Extern placements never get a
            // class.
            if(newStudyType != StudyType.Extern && sic.SchoolClass != null)
            {
                sicNew.SchoolClass = sic.SchoolClass;
            }

            if(newStudyType != StudyType.Extern && sic.SchoolClass == null)
            {
                sicNew.SchoolClass = sc;
            }

            StudentInClassDao.Save(sicNew);

            // Only a move to Classic from a non-Extern type joins the class's default group. This
            // reads sicNew.SchoolClass.Id, so a class must be set at this point.
            if(newStudyType == StudyType.Classic && sic.StudyType != StudyType.Extern)
            {
                StudentGroup studentGroup = StudentGroupDao.GetDefault(sicNew.SchoolClass.Id);
                studentGroup.StudentInClasses.Add(sicNew);
                StudentGroupDao.Save(studentGroup);
            }
            StudentToOrderDao.Save(CreateStudentToOrder(order, sicNew.Student.Id));
            return sic;
        }

        public override IList<IValidationRule> ValidationRules
        {
            get
            {
                IList<IValidationRule> rules = base.ValidationRules;
                rules.Add(new StudentsIndividualOrder());
                rules.Add(new StudentsAreInOu());
                return rules;
            }
        }

        /// <summary>
        /// Only the first student of the cancelled order is handled. Deleting the open placement
        /// first leaves the closed one as the latest, which is then reopened with an infinite end
        /// and no OrderOut.
        /// </summary>
        public override void Cancel(DtoOrderCancelOrder dtoOrderCancelOrder)
        {
            IList<Student> students = StudentToOrderDao.GetStudents(dtoOrderCancelOrder.CancelledOrderInfo.Id);
            Student student = students[0];
            StudentInClassDao.Delete(StudentInClassDao.GetOpen(student.Id));
            StudentInClass studentInClass = StudentInClassDao.GetStudentForLastDate(student.Id);
            studentInClass.Period.EndDate = Period.Infinity;
            studentInClass.OrderOut = null;
            StudentInClassDao.Save(studentInClass);
        }

        public override void SaveEditedOrder(DtoBaseOrder dto)
        {}
    }
}
