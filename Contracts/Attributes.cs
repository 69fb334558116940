using System;
using System.Linq;

namespace Contracts.Attributes
{
    /// <summary>
    /// Условие доступа к методу сервиса; проверяется SecurityAdvice до вызова.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true, Inherited = true)]
    public abstract class SecurityAttribute : Attribute
    {
        public abstract bool Check(DtoUser user);
    }

    /// <summary>
    /// Нужен вошедший пользователь, у которого есть хотя бы одна из привилегий.
    /// </summary>
    public class RequireAnyPrivilegeAttribute : SecurityAttribute
    {
        public RequireAnyPrivilegeAttribute(params Privilege[] required)
            : this("", required)
        {
        }

        public RequireAnyPrivilegeAttribute(string action, params Privilege[] required)
        {
            Action = action;
            Required = required;
        }

        public string Action { get; private set; }
        public Privilege[] Required { get; private set; }

        public override bool Check(DtoUser user)
        {
            return user != null && (Required.Length == 0 || user.HasAnyPrivilege(Required));
        }
    }

    /// <summary>
    /// Метод доступен всем, в том числе до входа в систему.
    /// </summary>
    public class EmptyPriviligeAttribute : SecurityAttribute
    {
        public override bool Check(DtoUser user)
        {
            return true;
        }
    }

    /// <summary>
    /// Запись вызова в журнал аудита; выражение вычисляется над массивом аргументов.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true, Inherited = true)]
    public class AuditAttribute : Attribute
    {
        public AuditAttribute(string action)
            : this(action, "")
        {
        }

        public AuditAttribute(string action, string springExpression)
        {
            Action = action;
            SpringExpression = springExpression;
        }

        public string Action { get; private set; }
        public string SpringExpression { get; private set; }
    }
}
