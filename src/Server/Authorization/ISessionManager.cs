/*
 * Session contract that creates a session for a DtoUser and returns its long id, looks sessions
 * up, and closes them.
 */
using System.Security.Principal;
using Contracts;

namespace Server.Authorization {
    public interface ISessionManager
    {
        Session CurrentSession { get; }
        long CreateNewSession(DtoUser user);
        void CloseSession();
        Session GetSessionById(long sessionId);
    }
}
