/*
 * Data shapes for access control. Users belong to user groups, and roles give groups access levels
 * on resources. Roles and resources are given in both typed forms and forms keyed by plain ids.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TorteVan.Worksheets.WebApi.Models
{
    public class UserGroupInfo
    {
        public int? UserGroupId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsAdmin { get; set; }
    }

    public class BasicRoleInfo
    {
        public int? RoleId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsAdmin { get; set; }
    }

    /// <summary>
    /// The full role view. It lists the resources the role grants, each with its data and code
    /// access levels, and the user groups it applies to, each with member counts.
    /// </summary>
    public class RoleDetails : BasicRoleInfo
    {
        public IList<RoleResourceItem> Resources { get; set; }
        public IList<UserGroupAccessLevel> UserGroupsAccessLevel { get; set; }
    }

    public class UserGroupAccessLevel
    {
        public int UserGroupId { get; set; }
        public string UserGroupName { get; set; }
        public int UserGroupMembersCount { get; set; }
        public bool IsAdmin { get; set; }

    }

    /// <summary>
    /// Access levels here are SqlAccessLevel values. ResourceItemInfo carries the same levels as
    /// plain ints.
    /// </summary>
    public class RoleResourceItem
    {
        public int ResourceId { get; set; }
        public string ResourceName { get; set; }
        public ResourceTypes ResourceType { get; set; }
        public SqlAccessLevel AccessLevel { get; set; }
        public SqlAccessLevel CodeAccessLevel { get; set; }
    }

    /// <summary>
    /// A resource with its owner, type id and description. The type is a plain id here rather than
    /// the ResourceTypes used in RoleResourceItem.
    /// </summary>
    public class ResourceItem
    {
        public int OwnerId { get; set; }
        public int ResourceId { get; set; }
        public string ResourceName { get; set; }
        public int ResourceTypeId { get; set; }
        public string OwnerName { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// A row linking a role to a resource, with the data and code access levels as ints.
    /// </summary>
    public class ResourceItemInfo
    {
        public int RoleId { get; set; }
        public int ResourceId { get; set; }
        public int ResourceTypeId { get; set; }
        public int AccessLevel { get; set; }
        public int CodeAccessLevel { get; set; }
    }

    /// <summary>
    /// Links a user group to a role, with an admin flag.
    /// </summary>
    public class SaveUserGroup
    {
        public int UserGroupId { get; set; }
        public int RoleId { get; set; }
        public bool IsAdmin { get; set; }
    }

    /// <summary>
    /// One user's access levels on a single resource, with the user's name fields for display
    /// alongside it.
    /// </summary>
    public class ResourcePermissionInfo
    {
        public int UserId { get; set; }
        public int ResourceTypeId { get; set; }
        public int ResourceId { get; set; }
        public int AccessLevel { get; set; }
        public int CodeAccessLevel { get; set; }
        public string UserName { get; set; }
        public string FirstName { get; set; }

        public string LastName { get; set; }
    }

    public class ResourceRoleInfo
    {
        public int RoleId { get; set; }
        public string RoleName { get; set; }
    }
}
