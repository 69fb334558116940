/*
 * Checks each student on a student order for a non-cancelled order of a given type as of the order
 * date. Depending on shouldHaveOrder, it reports either the students who lack such an order or the
 * students who have one. The error text is fixed at construction to match the only outcome that
 * can fail in that mode. The onlyThisYear flag is passed unchanged to the DAO query. Equality and
 * hashing cover the order type and both flags plus the base comparison.
 */
using System;
using Contracts.DTO;
using Contracts.DTO.Dictionaries;
using Contracts.DTO.Orders;
using Contracts.Validation;
using DB.DAOs;
using DB.DAOs.Dictionaries;
using DB.Objects;
using DB.Objects.Dictionaries;
using Server.Services.Orders;

namespace Server.Services.Orders.Validation
{
    public class StudentsHaveOrder : BaseValidationRule
    {
        private readonly OrderType ordType;
        private readonly string orderText;
        private readonly bool shouldHaveOrder;
        /// <summary>
        /// This field is not readonly, but only the constructor assigns it in this class.
        /// </summary>
        private bool onlyThisYear;

        public StudentsHaveOrder(OrderType ordType, string orderCaption, bool shouldHaveOrder, bool onlyThisYear)
        {
            // With shouldHaveOrder true, only a missing order fails, so the text says the order is
            // absent. With false, only a found order fails, so the text says an order was found.
            if (shouldHaveOrder)
            {
                orderText = string.Format("Отсутствует приказ '{0}'", orderCaption);
            }
            else
            {
                orderText = string.Format("Обнаружен приказ '{0}'", orderCaption);
            }
            this.ordType = ordType;
            this.shouldHaveOrder = shouldHaveOrder;
            this.onlyThisYear = onlyThisYear;
        }

        /// <summary>
        /// This constructor defaults to requiring the order and passes onlyThisYear as true.
        /// </summary>
        public StudentsHaveOrder(OrderType ordType, string orderCaption)
            : this(ordType, orderCaption, true, true)
        {
        }

        #region Overrides of BaseValidationRule

        public override ErrorList Validate(ValidationContext context)
        {
            ErrorList result = new ErrorList();
            DtoStudentOrder studentOrder = (DtoStudentOrder) context.DtoBaseOrder;
            foreach (var student in studentOrder.Students)
            {
                bool hasOrder = context.DaoContainer.StudentToOrderDao.HasNotCancelledOrder(student.Id,
                                                                          context.DtoBaseOrder.OrderInfo.Date, ordType, onlyThisYear);
                // XOR is true exactly when expectation and fact differ: expected and absent, or
                // not expected and present. Both matching cases pass.
                if (shouldHaveOrder ^ hasOrder)
                {
                    result.AddError(student.Id, orderText);
                }
            }
            return result;
        }

        public static bool operator !=(StudentsHaveOrder studentsHaveOrder1, StudentsHaveOrder studentsHaveOrder2)
        {
            return !Equals(studentsHaveOrder1, studentsHaveOrder2);
        }

        public static bool operator ==(StudentsHaveOrder studentsHaveOrder1, StudentsHaveOrder studentsHaveOrder2)
        {
            return Equals(studentsHaveOrder1, studentsHaveOrder2);
        }

        protected bool Equals(StudentsHaveOrder studentsHaveOrder)
        {
            if (studentsHaveOrder == null)
            {
                return false;
            }
            if (!base.Equals(studentsHaveOrder))
            {
                return false;
            }
            if (!Equals(ordType, studentsHaveOrder.ordType))
            {
                return false;
            }
            if (!Equals(shouldHaveOrder, studentsHaveOrder.shouldHaveOrder))
            {
                return false;
            }
            if (!Equals(onlyThisYear, studentsHaveOrder.onlyThisYear))
            {
                return false;
            }
            return true;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            return Equals(obj as StudentsHaveOrder);
        }

        public override int GetHashCode()
        {
            int result = base.GetHashCode();
            // Each field is folded in by multiplying the running hash by 29 before adding its own
            // hash.
            result = 29*result + ordType.GetHashCode();
            result = 29*result + shouldHaveOrder.GetHashCode();
            result = 29*result + onlyThisYear.GetHashCode();
            return result;
        }

        #endregion
    }
}
