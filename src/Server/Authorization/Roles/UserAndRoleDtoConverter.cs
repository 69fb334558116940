/*
 * Builds the transport objects for a user and its roles from stored entities, passing each role's
 * privileges through the server info so that only the privileges it accepts reach the DTO.
 * CreateUserDto converts the roles through the list overload. The list overload removes duplicates
 * into a set and hands it to the set overload, which maps each role with CreateRoleDto. Admin
 * users also get a synthetic role holding every privilege value that the server info accepts.
 */
using System.Collections.Generic;
using System.Linq;
using Contracts;
using DB.Objects;
using DB.SeverInfo;
using Iesi.Collections.Generic;

namespace Server.Authorization.Roles
{
    /// <summary>
    /// Конвертер для классов Пользователь и Роль.
    /// </summary>
    public class UserAndRoleDtoConverter
    {
        /// <summary>
        /// Создает дто пользователя из обычного пользователя.
        /// </summary>
        /// <param name="user">Пользователь с данными из бд.</param>
        /// <param name="serverInfo">Информация от сервера.</param>
        /// <returns>Новые измененные данные пользователя.</returns>
        public DtoUser CreateUserDto(User user, IServerInfo serverInfo)
        {
            var rolesDto = CreateRolesDto(user.Roles, serverInfo);
            // user.ApplicationServer is dereferenced here without a null check, so the user must
            // have an application server or a NullReferenceException follows.
            DtoUser result = new DtoUser(user.Name, user.Description, rolesDto)
            {
                Id = user.Id,
                Worker = (user.Worker != null) ? user.Worker.ToDtoWorker() : null,
                AppServerId = user.ApplicationServer.Id
            };
            // When the built DTO reports IsAdmin, a role named AllPrivilegesRole is added after
            // the stored roles.
            if (result.IsAdmin)
            {
                result.AddRole(CreateRoleWithAllPrivileges(serverInfo));
            }
            return result;
        }

        private static DtoRole CreateRoleWithAllPrivileges(IServerInfo serverInfo)
        {
            // Every value of the Privilege enum is kept where PrivilegeLevelIsCorrect returns true
            // for it.
            var privilegesThatMustBeValidated = System.Enum.GetValues(typeof (Privilege))
                                                .Cast<Privilege>()
                                                .Where(serverInfo.PrivilegeLevelIsCorrect);
            return new DtoRole("AllPrivilegesRole", privilegesThatMustBeValidated);
        }

        public IList<DtoRole> CreateRolesDto(IList<Role> roles, IServerInfo serverInfo)
        {
            // Copying into a HashedSet drops roles that compare equal, so a role listed twice
            // yields one DTO. A null list gives an empty set and therefore an empty result.
            Iesi.Collections.Generic.ISet<Role> set = new HashedSet<Role>();
            if (roles != null)
            {
                set.AddAll(roles);
            }
            
            return CreateRolesDto(set, serverInfo);
        }

        public IList<DtoRole> CreateRolesDto(Iesi.Collections.Generic.ISet<Role> roles, IServerInfo serverInfo)
        {
            // A null set yields an empty list rather than null.
            return (roles == null) ? new List<DtoRole>() : roles.Select(t => CreateRoleDto(t, serverInfo)).ToList();
        }
        
        public DtoRole CreateRoleDto(Role role, IServerInfo serverInfo)
        {
            return new DtoRole(
                role.Id,
                role.Name, 
                role.Description, 
                role.IsDefault, 
                serverInfo.FilterPrivileges(role.Privileges));
        }
    }
}
