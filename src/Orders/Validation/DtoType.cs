namespace Server.Services.Orders.Validation
{
    using System;

    using Contracts.DTO;
    using Contracts.Validation;

    /// <summary>
    /// Правило проверяет, имеет ли dto для печати определённый тип
    /// </summary>
    public class DtoType : BaseValidationRule
    {
        /// <summary>
        /// Тип, который должно иметь dto
        /// </summary>
        private readonly Type dtoType;

        /// <summary>
        /// Initializes a new instance of the <see cref="DtoType"/> class.
        /// </summary>
        /// <param name="dtoType">Тип, который должно иметь dto</param>
        public DtoType(Type dtoType)
        {
            this.dtoType = dtoType;
        }

        /// <summary>
        /// Валидация
        /// </summary>
        /// <param name="context">Контекст валидации</param>
        /// <returns>Список ошибок</returns>
        public override ErrorList Validate(ValidationContext context)
        {
            // In fast mode the type and OrderInfo checks are skipped completely.
            if (context.ValidationMode == ValidationMode.Fast)
            {
                return new ErrorList();
            }

            // Subclasses of the required type pass too.
            if (!this.dtoType.IsAssignableFrom(context.DtoBaseOrder.GetType()))
            {
                return new ErrorList().AddError("Неверный тип dto приказа!");
            }
            
            if (context.DtoBaseOrder.OrderInfo == null)
            {
                return new ErrorList().AddError("Не заполнены данные приказа");
            }

            return new ErrorList();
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
            // Types are compared by reference; this cast assumes base.Equals has already ruled out
            // other classes.
            return base.Equals(obj) && ReferenceEquals(((DtoType)obj).dtoType, this.dtoType);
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
                // Only the remainder mod 10 of the type hash is added, so many types share the
                // same hash.
                return base.GetHashCode() + (this.dtoType.GetHashCode() % 10);
            }
        }
    }
}
