// Stand-in for Spring.NET's declarative NHibernate transactions: [Transaction] on the target
// method opens a session bound to the thread (NHibernate's thread_static session context), begins
// a transaction, commits it, or rolls it back on an exception, and closes the session. A call made
// while a session is bound joins it. SessionScope binds a session for a using block.
using System;
using AopAlliance.Intercept;
using NHibernate;
using NHibernate.Context;

namespace Spring.Transaction.Interceptor
{
    [AttributeUsage(AttributeTargets.Method)]
    public class TransactionAttribute : Attribute
    {
        public bool ReadOnly { get; set; }
    }

    public class TransactionInterceptor : IMethodInterceptor
    {
        public ISessionFactory SessionFactory { get; set; }

        public object Invoke(IMethodInvocation invocation)
        {
            var attributes = invocation.Method.GetCustomAttributes(typeof(TransactionAttribute), true);
            if (attributes.Length == 0 || CurrentSessionContext.HasBind(SessionFactory))
                return invocation.Proceed();
            using (var scope = new Data.NHibernate.SessionScope(SessionFactory, ((TransactionAttribute)attributes[0]).ReadOnly))
            {
                try
                {
                    return invocation.Proceed();
                }
                catch
                {
                    scope.Abort();
                    throw;
                }
            }
        }
    }
}

namespace Spring.Data.NHibernate
{
    public class SessionScope : IDisposable
    {
        private readonly ISessionFactory factory;
        private readonly ISession session;
        private readonly ITransaction transaction;
        private readonly bool readOnly;
        private bool aborted;

        /// <summary>
        /// Binds a new session to the thread and begins its transaction, unless one is bound already;
        /// Dispose commits it.
        /// </summary>
        public SessionScope(ISessionFactory factory, bool readOnly)
        {
            this.factory = factory;
            this.readOnly = readOnly;
            if (CurrentSessionContext.HasBind(factory))
                return;
            session = factory.OpenSession();
            if (readOnly)
                session.FlushMode = FlushMode.Manual;
            CurrentSessionContext.Bind(session);
            transaction = session.BeginTransaction();
        }

        /// <summary>Dispose rolls the transaction back instead of committing it.</summary>
        public void Abort()
        {
            aborted = true;
        }

        public void Dispose()
        {
            if (session == null)
                return;
            try
            {
                if (!aborted && !readOnly)
                    transaction.Commit();
                else
                    transaction.Rollback();
            }
            finally
            {
                CurrentSessionContext.Unbind(factory);
                session.Dispose();
            }
        }
    }
}
