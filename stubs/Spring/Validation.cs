// Stand-in for Spring.NET's validation framework, with the members the server calls: a validator
// checks an object and records ErrorMessages under a provider key; messages resolve through an
// IMessageSource, or stand as written when there is none. RequiredValidator is the validator the
// object definitions use: the value of its Test expression must be set (a non-blank string).
using System.Collections.Generic;
using System.Linq;
using Spring.Context;
using Spring.Expressions;

namespace Spring.Context
{
    public interface IMessageSource
    {
        string GetMessage(string name, params object[] arguments);
    }
}

namespace Spring.Validation
{
    public class ErrorMessage
    {
        public ErrorMessage(string id, params object[] parameters)
        {
            Id = id;
            Parameters = parameters;
        }

        public string Id { get; private set; }
        public object[] Parameters { get; private set; }

        public string GetMessage(IMessageSource messageSource)
        {
            return messageSource != null ? messageSource.GetMessage(Id, Parameters) : string.Format(Id, Parameters);
        }
    }

    public class ValidationErrors
    {
        private readonly Dictionary<string, List<ErrorMessage>> errors = new Dictionary<string, List<ErrorMessage>>();

        public bool IsEmpty
        {
            get { return errors.Count == 0; }
        }

        public ICollection<string> Providers
        {
            get { return errors.Keys; }
        }

        public void AddError(string provider, ErrorMessage message)
        {
            if (!errors.ContainsKey(provider))
                errors[provider] = new List<ErrorMessage>();
            errors[provider].Add(message);
        }

        public IList<string> GetResolvedErrors(string provider, IMessageSource messageSource)
        {
            List<ErrorMessage> list;
            return errors.TryGetValue(provider, out list)
                       ? list.Select(e => e.GetMessage(messageSource)).ToList()
                       : new List<string>();
        }
    }

    public interface IValidator
    {
        bool Validate(object validationContext, ValidationErrors errors);
    }

    public class RequiredValidator : IValidator
    {
        /// <summary>Expression over the validated object.</summary>
        public string Test { get; set; }
        /// <summary>Key the error is recorded under.</summary>
        public string Provider { get; set; }
        /// <summary>Message (or message id) of the error.</summary>
        public string Message { get; set; }

        public bool Validate(object validationContext, ValidationErrors errors)
        {
            object value = ExpressionEvaluator.GetValue(validationContext, Test);
            bool valid = value != null && !(value is string && ((string)value).Trim().Length == 0);
            if (!valid)
                errors.AddError(Provider ?? Test, new ErrorMessage(Message ?? Test));
            return valid;
        }
    }
}

namespace Spring.Caching
{
    /// <summary>Marks a cacheable result; the stand-in caches nothing.</summary>
    [System.AttributeUsage(System.AttributeTargets.Method)]
    public class CacheResultAttribute : System.Attribute
    {
        public string CacheName { get; set; }
        public string Key { get; set; }
        public string TimeToLive { get; set; }
    }
}
