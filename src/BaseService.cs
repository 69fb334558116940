/*
 * Base class for services that check input with Spring validators. Validate runs a validator into
 * a fresh ValidationErrors. ProcessErrors then turns any errors into a single
 * ServerValidationException, resolving message texts through the message source given by the
 * MessageSource setter.
 */
using System.Text;
using Contracts.Exceptions;
using DB.Dao.Interfaces;
using DB.Objects;

using Spring.Context;
using Spring.Validation;

namespace Server.Services
{
    /// <summary>
    /// Базовый класс для всех механизмов доступа к БД
    /// </summary>
    public class BaseService
    {
        private IMessageSource messageSource;

        /// <summary>
        /// Проверка наборов данных
        /// </summary>
        /// <param name="validator">Правило проверки</param>
        /// <param name="prop">Набор проверяемых данных</param>
        protected virtual void Validate(IValidator validator, object prop)
        {
            ValidationErrors errors = new ValidationErrors();
            validator.Validate(prop, errors);

            ProcessErrors(errors);
        }

        protected virtual void ProcessErrors(ValidationErrors errors)
        {
            // With no errors it returns without throwing, so callers can treat a normal return as
            // valid input.
            if (errors.IsEmpty)
                return;

            StringBuilder sb = new StringBuilder();
            // Texts from different providers are appended with no separator between them. Inside
            // one provider, GetErrorString joins messages with line breaks.
            foreach (string provider in errors.Providers)
            {
                string error = GetErrorString(errors, provider);
                if (!string.IsNullOrEmpty(error))
                {
                    sb.Append(error);
                }
            }
            throw new ServerValidationException(string.Format(@"Ошибки валидации: {0}", sb));
        }

        private string GetErrorString(ValidationErrors errors, string provider)
        {
            var result = string.Empty;
            // Messages are resolved through the injected message source, so the setter must be
            // called before validation produces readable text.
            var errorsList = errors.GetResolvedErrors(provider, messageSource);
            if (errorsList.Count > 0)
            {
                var sb = new StringBuilder();
                foreach (string error in errorsList)
                {
                    if (sb.Length > 0) sb.AppendLine();
                    sb.Append(error);
                }
                result = sb.ToString();
            }
            return result;
        }

        public virtual IMessageSource MessageSource
        {
            set { messageSource = value; }
        }
    }
}
