/*
 * Three plain data shapes: a basic user record, a user group with an optional parent user id, and
 * a fuller user record that inherits the basic fields and adds registration time, token, counts,
 * activation and a loose key-value bag.
 */
using System.Collections.Generic;

namespace TorteVan.Worksheets.WebApi.Models
{
    public class BasicUserInfo
    {
        public int UserId { get; set; }

        public string UserName { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Email { get; set; }
    }

    public class BasicUserGroupInfo
    {
        public int UserGroupId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Null when the group has no parent user.
        /// </summary>
        public int? ParentUserId { get; set; }
    }

    public class UserInfo : BasicUserInfo
    {
        public System.DateTime? RegisteredAt { get; set; }

        public string AccessToken { get; set; }

        public int AppsCount { get; set; }

        public int PagesCount { get; set; }

        public bool IsActivated { get; set; }

        public Dictionary<string, object> AddtionalInfo { get; set; }
    }
}
