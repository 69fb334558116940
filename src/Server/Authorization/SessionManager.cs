/*
 * Keeps the in-memory table of client sessions keyed by a numeric sid and ties the current logical
 * call to its session through the "SID" slot of CallContext. CreateNewSession builds a Session,
 * fills its OU and MUO according to the server type, chooses the study year, registers it and sets
 * the slot. CurrentSession and CloseSession find the session through that slot. Every access to
 * the dictionary is made under a lock on it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using Contracts;
using Contracts.Exceptions;
using Contracts.Utils;
using DB.Dao.Interfaces;
using DB.Objects;
using Server.Services.Interfaces;

namespace Server.Authorization
{
    /// <summary>
    /// Менеджер управления сессиями подключенных клиентов
    /// </summary>
    public class SessionManager : ISessionManager
    {
        private readonly Dictionary<long, Session>
            sessionCollection =
                new Dictionary<long, Session>(); /*Список сессий, где ключ=sid*/

        /// <summary>
        /// Increment returns the new value, so the first sid issued is 2.
        /// </summary>
        private long lastSessionId = 1; /*Последний выданный sid*/

        /// <summary>
        /// Returns null instead of throwing when no sid is set or it is unknown. A successful
        /// lookup also refreshes LastActivityTime.
        /// </summary>
        public virtual Session CurrentSession
        {
            get
            {
                try
                {
                    return GetSessionById(GetCurrentSid());
                }
                catch (UserNotLoggedInException)
                {
                    return null;
                }
            }
        }


        public IServerContextService ContextService { private get; set; }
        public IStudyYearDao StudyYearDao { private get; set; }
        public IApplicationServerDao ApplicationServerDao { private get; set; }


        /// <summary>
        /// Получение sid текущего пользователя
        /// </summary>
        /// <returns></returns>
        private long GetCurrentSid()
        {
            // The slot is set by CreateNewSession and flows with the logical call context to later
            // calls.
            object result = CallContext.LogicalGetData("SID");
            if (result == null)
            {
                throw new UserNotLoggedInException();
            }
            // Unboxes, so the slot must hold a long.
            long sid = (long) result;

            lock (sessionCollection)
            {
                if (!sessionCollection.ContainsKey(sid))
                {
                    throw new UserNotLoggedInException();
                }
            }

            return sid;
        }


        /// <summary>
        /// Получение нового значения SID
        /// </summary>
        /// <param name="user"></param>
        public virtual long CreateNewSession(DtoUser user)
        {
            // Interlocked gives unique sids to concurrent logins without taking the dictionary
            // lock.
            long sid = Interlocked.Increment(ref lastSessionId);
            var newSession = new Session(user) {LastActivityTime = DateTime.Now};

            var server = ContextService.GetCurrentAppServer();
            // A school server re-reads the server from the user's AppServerId, so the OU is that
            // of the user's own server. A region server takes its own MUO and the first child's
            // OU. A central server takes the first child MUO, then an OU from that MUO's server
            // children.
            if (server is SchoolAppServer)
            {
                server = ApplicationServerDao.Get(user.AppServerId);

                newSession.Ou = ContextService.GetOu(server);
            }
            else if (server is RegionAppServer)
            {
                newSession.Muo = ContextService.GetMuo(server);
                newSession.Ou = GetFromChild(server, t => ContextService.GetOu(t));
            }
            else if (server is CentralAppServer)
            {
                newSession.Muo = GetFromChild(server, t => ContextService.GetMuo(t));
                if (newSession.Muo != null)
                    newSession.Ou = GetFromChild(newSession.Muo.ApplicationServer, t => ContextService.GetOu(t));
            }

            //Получить текущий год
            var curYear = StudyYearDao.GetYearForNumber(Utils.CalcYearNumber(newSession.StartSessionTime));
            //Если его получить не удалось, то взять последний существующий
            newSession.StudyYear = curYear ?? StudyYearDao.GetLastExistingYear();

            // Registered only after it is fully built, so other threads never see a half-filled
            // session.
            lock (sessionCollection)
            {
                sessionCollection.Add(sid, newSession);
            }
            // Later calls in this logical flow now resolve to this session.
            CallContext.LogicalSetData("SID", sid);
            return sid;
        }

        /// <summary>
        /// Returns the first non-null value in child order, or null when there are no children or
        /// none yields a value.
        /// </summary>
        private static T GetFromChild<T>(ApplicationServer appServer, Func<ApplicationServer, T> getter) where T : class
        {
            var val = default(T);
            if (appServer.Children != null)
            {
                foreach (ApplicationServer t in appServer.Children)
                {
                    val = getter(t);
                    if (val != null) break;
                }
            }

            return val;
        }

        public virtual void CloseSession()
        {
            lock (sessionCollection)
            {
                // GetCurrentSid throws UserNotLoggedInException when there is no current session,
                // and that exception reaches the caller. Its inner lock is on the same object and
                // is re-entrant.
                sessionCollection.Remove(GetCurrentSid());
            }
        }

        /// <summary>
        /// An unknown id returns null.
        /// </summary>
        public Session GetSessionById(long sessionId)
        {
            lock (sessionCollection)
            {
                if (sessionCollection.ContainsKey(sessionId))
                {
                    Session session = sessionCollection[sessionId];
                    session.LastActivityTime = DateTime.Now;
                    return session;
                }
            }
            return null;
        }
    }
}
