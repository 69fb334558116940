/*
 * Base for order validation rules: subclasses implement Validate, StopOnErrors defaults to true,
 * and equality depends only on the concrete runtime type.
 */
using Contracts.Validation;

namespace Server.Services.Orders.Validation
{
    public abstract class BaseValidationRule : IValidationRule
    {
        private bool stopOnErrors = true;

        #region IValidationRule Members

        public abstract ErrorList Validate(ValidationContext context);

        public bool StopOnErrors
        {
            get { return stopOnErrors; }
            set { stopOnErrors = value; }
        }

        #endregion

        /// <summary>
        /// Two instances of one rule class always compare equal, whatever their fields hold, while
        /// a subclass and its base class never do.
        /// </summary>
        public override bool Equals(object obj)
        {
            var equalObj = obj as BaseValidationRule;
            if (equalObj == null) return false;
            return GetType().Equals(equalObj.GetType());
        }

        public override int GetHashCode()
        {
            return GetType().GetHashCode();
        }
    }
}
