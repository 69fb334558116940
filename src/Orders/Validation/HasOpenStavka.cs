namespace Server.Services.Orders.Validation
{
    using System;

    using Contracts.DTO.Orders;
    using Contracts.Validation;

    /// <summary>
    /// У сотрудника есть открытая ставка
    /// </summary>
    public class HasOpenStavka : BaseValidationRule, IEquatable<HasOpenStavka>
    {
        /// <summary>
        /// Признак того, нужно ли, чтоб у сотрудника была открытая ставка
        /// </summary>
        private bool needStavka;

        private string errText;

        /// <summary>
        /// Initializes a new instance of the <see cref="HasOpenStavka"/> class.
        /// </summary>
        public HasOpenStavka()
            : this(true)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HasOpenStavka"/> class.
        /// </summary>
        /// <param name="needStavka">
        /// The need Stavka.
        /// </param>
        public HasOpenStavka(bool needStavka)
        {
            this.needStavka = needStavka;
            // The message is fixed when the rule is created and must match the needStavka flag.
            errText = needStavka ? "нет открытой ставки" : "у сотрудника есть открытая ставка";
        }

        /// <summary>
        /// Валидация
        /// </summary>
        /// <param name="context">Контекст валидации</param>
        /// <returns>Список ошибок</returns>
        public override ErrorList Validate(ValidationContext context)
        {
            var result = new ErrorList();
            // The cast throws for any dto that is not a worker order.
            var workers = ((DtoWorkerOrder)context.DtoBaseOrder).Workers;
            // Each worker is checked on the order date; with StopOnErrors set, only the first
            // failing worker is reported.
            foreach (var worker in workers)
            {
                // XOR: with needStavka true, a worker with no open position is an error; with
                // false, a worker who has one is an error.
                if (context.DaoContainer.StavkaDao.HasOpenStavka(worker.WorkerId, context.DtoBaseOrder.OrderInfo.Date) ^ this.needStavka)
                {
                    result.AddError(worker.WorkerId, this.errText);
                    if (this.StopOnErrors)
                    {
                        return result;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The equals.
        /// </summary>
        /// <param name="hasOpenStavka">
        /// The has open stavka.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public bool Equals(HasOpenStavka hasOpenStavka)
        {
            if (hasOpenStavka == null)
            {
                return false;
            }

            if (!base.Equals(hasOpenStavka))
            {
                return false;
            }

            return object.Equals(this.needStavka, hasOpenStavka.needStavka);
        }

        /// <summary>
        /// The equals.
        /// </summary>
        /// <param name="obj">
        /// The obj.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return this.Equals(obj as HasOpenStavka);
        }

        /// <summary>
        /// The get hash code.
        /// </summary>
        /// <returns>
        /// The <see cref="int"/>.
        /// </returns>
        public override int GetHashCode()
        {
            unchecked
            {
                // Uses only fields that Equals also compares, so equal rules give equal hashes.
                return base.GetHashCode() + (29 * this.needStavka.GetHashCode());
            }
        }
    }
}
