/*
 * Contract for account handling: login, registration, permission checks, personal access tokens,
 * password reset and account activation. Six of its ten methods take the caller's IP address, and
 * RegisterUser defaults it to "0:0" when omitted. ResetPasswordRequest and ActivateAccountRequest
 * return a string, while ResetPassword and ActivateAccount take a code string back.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TorteVan.Worksheets.WebApi.Models;

namespace TorteVan.Worksheets.WebApi.Services
{
    public interface IAuthenticationService
    {
        Task<LoggedInUserInfo> Login(string userName, string password, string ipAddress);

        Task<bool> CheckPermissions(string appOrSql, string ownerName, string name, int? userId);

        Task<UserInfo> GetUserInfo(int userId);

        Task<UserInfo> RegisterUser(string firstName, string lastName, string email, string userName, string password,
            Dictionary<string, object> additionalInfo, string pricingCode, string ipAddress = "0:0");

        Task<string> ShowAccessToken(int userId);
        Task<string> ResetAccessToken(int userId);

        Task<string> ResetPasswordRequest(string userNameOrEMail, string ipAddress);
        Task ResetPassword(string userNameOrEMail,string resetCode, string password, string ipAddress);
        Task ActivateAccount(string activationCode, int userId, string ipAddress);
        Task<string> ActivateAccountRequest(int userId, string ipAddress);
    }
}
