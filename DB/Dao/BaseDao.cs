using System;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Context;
using Spring.Data.NHibernate;

namespace DB.Dao
{
    /// <summary>
    /// Основа DAO: работает в сессии, привязанной к потоку; без неё каждый вызов открывает свою.
    /// </summary>
    public abstract class BaseDao<T> where T : class
    {
        public ISessionFactory SessionFactory { get; set; }

        /// <summary>
        /// Привязывает сессию к потоку на время блока using; open = false оставляет вызовы без общей сессии.
        /// </summary>
        public IDisposable InitializeDbContext(bool open = true)
        {
            return open ? new SessionScope(SessionFactory, false) : null;
        }

        protected TResult Do<TResult>(Func<ISession, TResult> work)
        {
            if (CurrentSessionContext.HasBind(SessionFactory))
                return work(SessionFactory.GetCurrentSession());
            using (var scope = new SessionScope(SessionFactory, false))
            {
                try
                {
                    return work(SessionFactory.GetCurrentSession());
                }
                catch
                {
                    scope.Abort();
                    throw;
                }
            }
        }

        public virtual T Get(long id)
        {
            return Do(s => s.Get<T>(id));
        }

        public virtual T Load(long id)
        {
            return Do(s => s.Load<T>(id));
        }

        public virtual IList<T> GetAll()
        {
            return Do(s => s.QueryOver<T>().List());
        }

        /// <summary>Сохраняет объект; версия StuderObject при этом растёт.</summary>
        public virtual void Save(T entity)
        {
            var versioned = entity as DB.Objects.StuderObject;
            if (versioned != null)
                versioned.Version++;
            Do(s => { s.SaveOrUpdate(entity); return entity; });
        }

        /// <summary>
        /// Сохраняет объект в своей сессии и транзакции: запись не присоединяется к сессии вызывающего
        /// и не откатывается с ней (сессия только для чтения не сбрасывается и откатывается).
        /// </summary>
        protected void SaveInOwnSession(T entity)
        {
            using (ISession session = SessionFactory.OpenSession())
            using (ITransaction transaction = session.BeginTransaction())
            {
                session.Save(entity);
                transaction.Commit();
            }
        }

        public virtual T Merge(T entity)
        {
            return Do(s => s.Merge(entity));
        }

        public virtual void Delete(T entity)
        {
            Do(s => { s.Delete(entity); return entity; });
        }
    }
}
