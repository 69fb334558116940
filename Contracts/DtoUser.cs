/*
 * A user and the roles that carry its privileges, passed between server and client. Privilege
 * checks run over every role: HasAnyPrivilege succeeds if any role grants any requested privilege,
 * and IsAdmin is that check for SuperUser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Contracts.DTO;

namespace Contracts
{
    /// <summary>
    /// Пользователь системы с его ролями.
    /// </summary>
    [Serializable]
    public class DtoUser
    {
        private readonly List<DtoRole> roles;

        public DtoUser(string name, string description, IEnumerable<DtoRole> roles)
        {
            Name = name;
            Description = description;
            // The roles are copied into a new list, so later changes to the passed collection do
            // not reach the user. A null collection throws.
            this.roles = new List<DtoRole>(roles);
        }

        public long Id { get; set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
        public DtoWorker Worker { get; set; }
        public long AppServerId { get; set; }
        /// <summary>
        /// Returns the internal list itself, so adding through it has the same effect as AddRole.
        /// </summary>
        public IList<DtoRole> Roles { get { return roles; } }

        /// <summary>
        /// Администратор - пользователь, одна из ролей которого даёт SuperUser.
        /// </summary>
        public bool IsAdmin
        {
            get { return HasAnyPrivilege(Privilege.SuperUser); }
        }

        public void AddRole(DtoRole role)
        {
            roles.Add(role);
        }

        /// <summary>
        /// An empty argument list always gives false. Example: roles with {A} and {B, C}, asked for
        /// (C, D), give true through the second role.
        /// </summary>
        public bool HasAnyPrivilege(params Privilege[] privileges)
        {
            return roles.Any(r => r.Privileges.Any(privileges.Contains));
        }
    }

    [Serializable]
    public class DtoRole
    {
        /// <summary>
        /// Short form for roles built in code: id 0, no description and not default.
        /// </summary>
        public DtoRole(string name, IEnumerable<Privilege> privileges)
            : this(0, name, null, false, privileges)
        {
        }

        public DtoRole(long id, string name, string description, bool isDefault, IEnumerable<Privilege> privileges)
        {
            Id = id;
            Name = name;
            Description = description;
            IsDefault = isDefault;
            Privileges = privileges.ToList();
        }

        public long Id { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
        public bool IsDefault { get; private set; }
        public IList<Privilege> Privileges { get; private set; }
    }
}
