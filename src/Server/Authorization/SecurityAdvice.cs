/*
 * Intercepts calls to context methods so they are audited and authorized before they run. Invoke
 * reads the AuditAttribute and SecurityAttribute markers on the target method and writes an Info
 * audit entry for each audit attribute. It then asks each security attribute to check the current
 * session's user, and the call proceeds only when every check passes. Failures are logged to the
 * standard log, recorded as Error in the audit log and rethrown. SessionManager must be injected
 * before the first call, and PrivilegeDescriptionDao supplies descriptions of the required
 * privileges when a check fails.
 */
using System;
using AopAlliance.Intercept;
using Common.Logging;
using Contracts;
using Contracts.Attributes;
using Contracts.Exceptions;
using DB.Dao;
using DB.Dao.Interfaces;
using Spring.Expressions;

namespace Server.Authorization
{
    /// <summary>
    /// Единая перехватчик вызова методов контекста.
    /// </summary>
    public class SecurityAdvice : IMethodInterceptor
    {
        /// <summary>
        /// Уровени логирования аудита.
        /// </summary>
        private enum AuditLevel
        {
            Info,
            Warn,
            Error
        }

        /// <summary>
        /// Привязанный менеджер сессий.
        /// </summary>
        public SessionManager SessionManager { private get; set; }

        /// <summary>
        /// Привязанный dao для получения привелегий.
        /// </summary>
        public IPrivilegeDescriptionDao PrivilegeDescriptionDao { private get; set; }

        /// <summary>
        /// Логирование в стандартный лог.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(SecurityAdvice));
        /// <summary>
        /// Логирование в лог аудита.
        /// </summary>
        private static readonly ILog auditLog = LogManager.GetLogger("Audit");

        /// <summary>
        /// Функция проверки безопасности: уже аутентифицирован, нужные права личности,
        /// если нужно - логирует
        /// </summary>
        public object Invoke(IMethodInvocation invocation)
        {

            // Passing true includes attributes inherited from overridden base methods.
            var securityAttributes = invocation.Method.GetCustomAttributes(typeof(SecurityAttribute), true);
            var auditAttributes = invocation.Method.GetCustomAttributes(typeof(AuditAttribute), true);

            // This check sits outside the try block, so a missing manager is only logged as Fatal
            // and is never written to the audit log.
            if (SessionManager == null)
            {
                log.Fatal("SessionManager not injected");
                throw new IxmenexException("Невозможно проверить привилегии, SessionManager недоступен");
            }
            // With no current session the user is null and the name falls back to a placeholder.
            // The null user is still passed to each security check.
            DtoUser user = SessionManager.CurrentSession != null ? SessionManager.CurrentSession.User : null;
            string userName = user != null ? user.Name : "не авторизованный пользователь";
            try
            {
                // Audit entries are written before the privilege checks, so a call that is then
                // refused still leaves an Info entry with its action and parameters.
                foreach (AuditAttribute auditAttribute in auditAttributes)
                {
                    // The attribute's Spring expression is evaluated against the argument array,
                    // and the string form of the result becomes the logged parameters. When there
                    // is no argument array, the parameters are empty.
                    string parameters = invocation.Arguments != null
                                       ? ExpressionEvaluator.GetValue(invocation.Arguments, auditAttribute.SpringExpression).
                                             ToString()
                                       : string.Empty;
                    Audit(AuditLevel.Info, auditAttribute.Action, parameters, userName);
                }

                foreach (SecurityAttribute attr in securityAttributes)
                {
                    // The first failing attribute ends the loop, and the exception carries the
                    // descriptions of the privileges that attribute requires.
                    if (!attr.Check(user))
                    {
                        throw new InsufficientPrivilegeException(
                                PrivilegeDescriptionDao.GetAll(((RequireAnyPrivilegeAttribute)attr).Required));
                    }
                }

            }

            catch (AuthorizationException ex)
            {
                // An AuthorizationException is logged as a warning with the user, the method name
                // and the number of security attributes. It is then audited as an Error and
                // rethrown unchanged.
                log.Warn(string.Format("Проверка привилегий пользователя {0} при вызове {1}, атрибутов безопасности: {2} потерпела неудачу: {3}.", userName, invocation.Method.Name, securityAttributes.Length, ex));
                Audit(AuditLevel.Error, "недостаточно привелегий", "", userName);
                throw;

            }
            catch (Exception ex)
            {
                // Any other exception, including one raised while evaluating an audit expression,
                // is audited with its message, logged as Fatal and rethrown. In that case the
                // target method is not invoked.
                Audit(AuditLevel.Error, "ошибка при проверке привилегий", ex.Message, userName);
                log.Fatal("Ошибка проверки привилегий: " + ex);
                throw;
            }
            // Reached only when every audit entry was written and every security check passed.
            return invocation.Proceed();
        }

        /// <summary>
        /// Внесение в лог аудита запись. 
        /// </summary>
        /// <param name="level">Уровень события.</param>
        /// <param name="action">Описание события.</param>
        /// <param name="parameters">Параметры события.</param>
        /// <param name="user">Имя пользователя.</param>
        private static void Audit(AuditLevel level, string action, string parameters, string user)
        {
            // The placeholders are numbered so that the user name, passed first, appears last in
            // the message.
            var msg = string.Format("Действие '{1}' с параметрами '{2}', пользователь '{0}'", user, action, parameters);
            switch (level)
            {
                case AuditLevel.Error:
                    auditLog.Error(msg);
                    break;
                case AuditLevel.Info:
                    auditLog.Info(msg);
                    break;
                case AuditLevel.Warn:
                    auditLog.Warn(msg);
                    break;
                // The default branch covers values outside the three named levels and logs them as
                // Debug.
                default:
                    auditLog.Debug(msg);
                    break;
            }
        }
    }

}
