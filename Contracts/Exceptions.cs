/*
 * Defines the exception hierarchy shared by the contracts. Every type derives from
 * IxmenexException, so a caller can catch that one base type for any of them. Authorization
 * failures (not logged in, missing privilege) sit under AuthorizationException, while validation,
 * deleted-object and version-conflict exceptions derive directly from the base. Each type is
 * serializable and has the protected constructor that .NET uses to rebuild it after serialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Contracts.Exceptions
{
    [Serializable]
    public class IxmenexException : Exception
    {
        public IxmenexException(string message) : base(message) { }
        public IxmenexException(string message, Exception inner) : base(message, inner) { }
        protected IxmenexException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class AuthorizationException : IxmenexException
    {
        public AuthorizationException(string message) : base(message) { }
        protected AuthorizationException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// Нет ни одной из нужных привилегий; в сообщении - их описания.
    /// </summary>
    [Serializable]
    public class InsufficientPrivilegeException : AuthorizationException
    {
        public InsufficientPrivilegeException()
            : base("Недостаточно привилегий") { }

        /// <summary>
        /// Descriptions are joined with ", ", so "A" and "B" produce the base text followed by "A,
        /// B". An empty sequence leaves the text ending after the colon and space.
        /// </summary>
        public InsufficientPrivilegeException(IEnumerable<string> required)
            : base("Недостаточно привилегий. Нужна одна из: " + string.Join(", ", required.ToArray())) { }

        protected InsufficientPrivilegeException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class UserNotLoggedInException : AuthorizationException
    {
        public UserNotLoggedInException() : base("Пользователь не вошёл в систему") { }
        protected UserNotLoggedInException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}

namespace Contracts.Exceptions
{
    [Serializable]
    public class ServerValidationException : IxmenexException
    {
        /// <summary>
        /// The caller supplies the whole message here; there is no fixed text, unlike the login and
        /// privilege exceptions.
        /// </summary>
        public ServerValidationException(string message) : base(message) { }
        protected ServerValidationException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>Объект удалён, пока его редактировали.</summary>
    [Serializable]
    public class ObjectDeletedException : IxmenexException
    {
        public ObjectDeletedException(string message) : base(message) { }
        protected ObjectDeletedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>Объект изменён другим пользователем, пока его редактировали.</summary>
    [Serializable]
    public class ObjectVersionException : IxmenexException
    {
        public ObjectVersionException(string message) : base(message) { }
        protected ObjectVersionException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
