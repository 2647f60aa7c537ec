/*
 * Data shapes for logging in, for the user a request is made for, for the contact form, and for
 * pricing tiers of app accounts and of database accounts.
 */
using System.Collections.Generic;

namespace TorteVan.Worksheets.WebApi.Models
{
    public class LoggedInUserInfo
    {
        public string Token { get; set; }
        /// <summary>
        /// Login assigns a UserInfo here with its password hash already cleared.
        /// </summary>
        public BasicUserInfo User { get; set; }
    }

    /// <summary>
    /// The identity a request runs as. SearchContentLinks takes it in place of a bare user id.
    /// </summary>
    public class LoggedUser
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
        public bool IsRestricted { get; set; }
    }

    public class ContactUsDto
    {
        public string FullName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Message { get; set; }
    }

    public class AccountPricingInfo
    {
        public string PricingCode { get; set; }
        public string Name { get; set; }
        public int? PagesLimit { get; set; }
        public int? AppsLimit { get; set; }
        public string PriceCcy { get; set; }
        public double Price { get; set; }
        public Dictionary<string, string> Attributes { get; set; }
    }

    /// <summary>
    /// The database pricing tier, with limits on tables, rows and views or procedures in place of
    /// the page and app limits.
    /// </summary>
    public class DatabaseAccountPricingInfo
    {
        public string PricingCode { get; set; }
        public string Name { get; set; }
        public int? TablesLimit { get; set; }
        public int? RowsLimit { get; set; }
        public int? ViewsOrProcsLimit { get; set; }
        public double Price { get; set; }
        public string PriceCcy { get; set; }
        public Dictionary<string, string> Attributes { get; set; }
    }
}
