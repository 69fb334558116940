/*
 * Holds the order being validated, the data access container and the validation mode, and runs
 * rules against them. Rules run in the given order and their errors are merged. The run stops
 * after a rule with StopOnErrors reports errors, or in Fast mode once any error exists. A rule
 * already run on this context returns its stored result.
 */
namespace Server.Services.Orders.Validation
{
    using System.Collections.Generic;

    using Contracts.DTO.Orders;
    using Contracts.Validation;

    public class ValidationContext
    {
        public ValidationMode ValidationMode { get; private set; }
       
        public DtoBaseOrder DtoBaseOrder { get; private set; }
       
        public IValidationDaoContainer DaoContainer { get; private set; }
        
        /// <summary>
        /// Keyed by rule equality, so equal rules, such as StudentsHaveStudyType instances built
        /// with the same arguments, run once per context.
        /// </summary>
        private readonly Dictionary<IValidationRule, ErrorList> executedRules = new
                         Dictionary<IValidationRule, ErrorList>();
        public ValidationContext(DtoBaseOrder dtoBaseOrder, IValidationDaoContainer daoContainer, ValidationMode validationMode)
        {
            DtoBaseOrder = dtoBaseOrder;
            DaoContainer = daoContainer;
            ValidationMode = validationMode;
        }

        public ErrorList Execute(IEnumerable<IValidationRule> rules)
        {
            ErrorList errors = new ErrorList();
            foreach (IValidationRule rule in rules)
            {
                ErrorList ruleError = Execute(rule);
                errors.AddErrors(ruleError);
                // The stopping rule's errors are already merged before the break, so they are part
                // of the result.
                if ((ruleError.HasErrors && rule.StopOnErrors) || (ValidationMode == ValidationMode.Fast && errors.HasErrors))
                    break;
            }
            return errors;
        }

        private ErrorList Execute(IValidationRule rule)
        {
            if (executedRules.ContainsKey(rule))
                return executedRules[rule];
            var errList = rule.Validate(this);
            executedRules.Add(rule, errList);
            return errList; 
        }
    }
}
