/*
 * Runs a predicate on an order that is of type T and reports the given error when the predicate
 * returns false; orders of any other type pass with an empty list.
 */
using System;
using Contracts.DTO.Orders;
using Contracts.Validation;

namespace Server.Services.Orders.Validation
{
    public class PredicateCheck<T> : BaseValidationRule
        where T : DtoBaseOrder
    {
        private readonly Predicate<T> predicate;
        private readonly string error;

        public PredicateCheck(Predicate<T> predicate, string error)
        {
            this.predicate = predicate;
            this.error = error;
        }

        public override ErrorList Validate(ValidationContext context)
        {
            var errorList = new ErrorList();

            // The inherited type-based Equals makes two PredicateCheck<T> rules equal even when
            // their predicates differ.
            if (context.DtoBaseOrder is T && (!predicate((T) context.DtoBaseOrder)))
                errorList.AddError(error);

            return errorList;
        }
    }
}
