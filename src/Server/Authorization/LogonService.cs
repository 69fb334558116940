/*
 * Authenticates users by name and password hash and opens or closes their sessions. Login creates
 * a session and writes a login audit event only when a user matches, and WebLogin checks a web
 * account and then reuses Login.
 */
using Contracts;
using Contracts.Attributes;
using Contracts.DTO.Dictionaries;
using Contracts.Services;
using DB.Dao.Interfaces;
using DB.SeverInfo;
using DB.Utils;
using Server.Authorization.Roles;
using Spring.Transaction.Interceptor;

namespace Server.Authorization
{
  public class LogonService : ILogonService
  {
    private readonly UserAndRoleDtoConverter userConverter = new UserAndRoleDtoConverter();

    public IApplicationServerDao ApplicationServerDao { private get; set; }
    public IUserDao UserDao { private get; set; }
    public IWebUserDao WebUserDao { private get; set; }
    public IServerInfo ServerInfo { private get; set; }
    public SessionManager SessionManager { private get; set; }
    public IAuditService AuditService { private get; set; }
    public IContextService ContextService { private get; set; }

    [Transaction]
    [EmptyPrivilige]
    [Audit("Вход в систему", "'Name = '+[0]")]
    public DtoUser Login(string username, string password)
    {
      var dbAppServer = ApplicationServerDao.GetDbOwner();
      // A user matches only when both the name and the hashed password match, scoped to the
      // database owner server, so a wrong password returns null like an unknown name.
      var user = UserDao.Get(username, RoleManagerService.GetPasswordHash(password), dbAppServer);

      if (user != null)
      {
        var dtoUser = userConverter.CreateUserDto(user, ServerInfo);
        SessionManager.CreateNewSession(dtoUser);
        AuditService.Save(AuditEventType.LogIn);

        return dtoUser;
      }

      // No session or audit event is created on failure.
      return null;
    }

    [Audit("Выход из системы", "")]
    [EmptyPrivilige]
    public void Logout()
    {
      AuditService.Save(AuditEventType.LogOut);
      SessionManager.CloseSession();
    }

    [Transaction]
    public bool WebLogin(string username, string password)
    {
      var webUser = WebUserDao.Get(username);

      if (webUser == null) return false;
      if (webUser.IsBlocked) return false;

      // The web account's linked user guid is passed as the username for Login's lookup.
      var user = Login(webUser.UserGuid, password);

      if (user != null) return true;

      return false;
    }
  }
}
