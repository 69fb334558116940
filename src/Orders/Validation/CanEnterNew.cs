namespace Server.Services.Orders.Validation
{
    using System;

    using Contracts.DTO;
    using Contracts.DTO.Dictionaries;
    using Contracts.DTO.Orders;
    using Contracts.Validation;

    using DB.Dao.Interfaces;
    using DB.Objects;

    /// <summary>
    /// Зачислять в школу можно только ...
    /// </summary>
    public class CanEnterNew : BaseValidationRule, IEquatable<CanEnterNew>
    {
        /// <summary>The should enter new.</summary>
        private readonly bool shouldEnterNew;

        /// <summary>The equals.</summary>
        /// <param name="canEnterNew">The can enter new.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public bool Equals(CanEnterNew canEnterNew)
        {
            if (canEnterNew == null)
            {
                return false;
            }

            if (!base.Equals(canEnterNew))
            {
                return false;
            }

            return object.Equals(this.shouldEnterNew, canEnterNew.shouldEnterNew);
        }

        /// <summary>The equals.</summary>
        /// <param name="obj">The obj.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return this.Equals(obj as CanEnterNew);
        }

        /// <summary>The get hash code.</summary>
        /// <returns>The <see cref="int"/>.</returns>
        public override int GetHashCode()
        {
            unchecked
            {
                // Equal rules give equal hashes because both parts come from the fields Equals
                // compares.
                return base.GetHashCode() + (29 * this.shouldEnterNew.GetHashCode());
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CanEnterNew"/> class.
        /// </summary>
        public CanEnterNew()
            : this(true)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CanEnterNew"/> class.
        /// </summary>
        /// <param name="canEnterNew">
        /// The can enter new.
        /// </param>
        public CanEnterNew(bool canEnterNew)
        {
            this.shouldEnterNew = canEnterNew;
        }

        /// <summary>
        /// The validate.
        /// </summary>
        /// <param name="context">
        /// The context.
        /// </param>
        /// <returns>
        /// The <see cref="ErrorList"/>.
        /// </returns>
        public override ErrorList Validate(ValidationContext context)
        {
            // Both bounds are day-of-year numbers in the order's own year, so leap years move them
            // together; the second bound is 5 Sep.
            var juneFirst = new DateTime(context.DtoBaseOrder.OrderInfo.Date.Year, 6, 1).DayOfYear;
            var septemberFifth = new DateTime(context.DtoBaseOrder.OrderInfo.Date.Year, 9, 5).DayOfYear;
            var orderDay = context.DtoBaseOrder.OrderInfo.Date.DayOfYear;
            var isHolidays = orderDay >= juneFirst && orderDay <= septemberFifth;

            var result = new ErrorList();
            var students = ((DtoStudentOrder)context.DtoBaseOrder).Students;
            foreach (var student in students)
            {
                // A missing student record gives null here, and the next line then throws.
                var studDbo = context.DaoContainer.StudentDao.Get(student.Id);
                // HasValue is checked first, so a student with no temporary class type counts as
                // neither a first nor a tenth grader.
                var isFirstGrader = studDbo.TempClassType.HasValue && studDbo.TempClassType == ClassType.First;
                var isTenthGrader = studDbo.TempClassType.HasValue && studDbo.TempClassType == ClassType.Kid10;
                var ok = isHolidays && (isFirstGrader || isTenthGrader);
                // XOR flips the rule: with shouldEnterNew true, students who do not fit are
                // errors; with false, students who do fit are errors.
                if (ok ^ this.shouldEnterNew)
                {
                    result.AddError(student.Id, "Зачислять можно только учеников 1 и 10 классов и только в период летних каникул");
                }
            }

            return result;
        }
    }
}
