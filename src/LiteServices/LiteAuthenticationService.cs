/*
 * Keeps user accounts in "users.json" under the lite settings folder. It registers users with
 * salted PBKDF2 password hashes and logs them in by issuing a JWT from SecurityService. Like the
 * app services, it reads the whole JSON array on every call and rewrites it on registration.
 * Permission checks always pass, and token, password-reset and activation operations throw
 * NotSupportedException.
 */
using TorteVan.Worksheets.WebApi.Models;
using TorteVan.Worksheets.WebApi.Services;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.IO;

namespace TorteVan.Worksheets.WebApi.LiteServices
{
    public class LiteAuthenticationService : IAuthenticationService
    {
        private readonly IConfiguration _configuration;
        private readonly string _fileName;

        public LiteAuthenticationService(IConfiguration configuration)
        {
            _configuration = configuration;
            _fileName = Path.Combine(configuration["lite-mode-files-path"], "users.json");

            if (!Directory.Exists(configuration["lite-mode-files-path"])) 
                    Directory.CreateDirectory(configuration["lite-mode-files-path"]);
            
            // Seeding with an empty array lets the first registration and login deserialize a
            // list.
            if (!File.Exists(_fileName)) File.WriteAllText(_fileName, "[]");
        }

        public Task<UserInfo> GetUserInfo(int userId)
        {
            var result = JsonSerializer.Deserialize<List<UserInfoWithPwd>>(File.ReadAllText(_fileName))
                .FirstOrDefault(u => u.UserId == userId);
            // The returned object is still a UserInfoWithPwd at runtime, so the hash is cleared
            // before it goes out. The result is null for an unknown id.
            if (result != null) result.Pwd = null;
            return Task.FromResult((UserInfo)result);
        }

        public async Task<LoggedInUserInfo> Login(string userName, string password, string ipAddress)
        {
            var user = JsonSerializer.Deserialize<List<UserInfoWithPwd>>(File.ReadAllText(_fileName))
                .FirstOrDefault(u => u.UserName.ToLower() == userName.ToLower() && PasswordMatches(u.Pwd, password));

            if (user == null)
            {
                return null;
            }

            // Clears the hash so it is not returned in LoggedInUserInfo.User.
            user.Pwd = null;
            
            var secret = _configuration["JwtConfig:secret"];
            // double.Parse throws if the expiration setting is missing or not a number.
            var expirationInMinutes = double.Parse(_configuration["JwtConfig:expirationInMinutes"]);
            var token = SecurityService.GenerateSecurityToken(secret, expirationInMinutes, user.UserId, user.UserName);
            return await Task.FromResult(new LoggedInUserInfo
            {
                User = user,
                Token = token,
            });
        }

        public Task<bool> CheckPermissions(string appOrSql, string ownerName, string name, int? userId)
        {
            // Every resource and user is allowed, whatever the arguments.
            return Task.FromResult(true);
        }

        public async Task<UserInfo> RegisterUser(string firstName, string lastName, string email, string userName, string password,
            Dictionary<string, object> additionalInfo, string pricingCode, string ipAddress = "0:0")
        {
            var users = JsonSerializer.Deserialize<List<UserInfoWithPwd>>(File.ReadAllText(_fileName));
            // The new id is one more than the highest id so far. With no users, lastId is 1, so
            // the first user gets id 2.
            var lastId = users.Count > 0 ? users.Max(u => u.UserId) : 1;
            var user = new UserInfoWithPwd()
            {
                UserId = lastId + 1,
                FirstName = firstName,
                LastName = lastName,
                Email = email,
                UserName = userName,
                Pwd = HashPassword(password, RandomNumberGenerator.GetBytes(16)),
                RegisteredAt = DateTime.Now,
                AddtionalInfo = additionalInfo,
            };   
            
            users.Add(user);

            File.WriteAllText(_fileName, JsonSerializer.Serialize(users));

            // Cleared after saving, so the hash reaches the file but not the caller.
            user.Pwd = null;
            return await Task.FromResult(user);
        }

        public Task<string> ShowAccessToken(int userId)
        {
            throw new NotSupportedException("Lite mode has no access tokens.");
        }

        public Task<string> ResetAccessToken(int userId)
        {
            throw new NotSupportedException("Lite mode has no access tokens.");
        }

        public Task<string> ResetPasswordRequest(string userNameOrEMail, string ipAddress)
        {
            throw new NotSupportedException("Lite mode has no password reset.");
        }

        public Task ResetPassword(string userNameOrEMail, string resetCode, string password, string ipAddress)
        {
            throw new NotSupportedException("Lite mode has no password reset.");
        }

        public Task ActivateAccount(string activationCode, int userId, string ipAddress)
        {
            throw new NotSupportedException("Lite mode has no account activation.");
        }

        public Task<string> ActivateAccountRequest(int userId, string ipAddress)
        {
            throw new NotSupportedException("Lite mode has no account activation.");
        }

        /// <summary>
        /// Salted PBKDF2 (SHA-256) of the password, kept as "pbkdf2:{salt}:{hash}" in base64.
        /// </summary>
        private static string HashPassword(string password, byte[] salt)
        {
            // Runs 100000 iterations and produces 32 bytes. The same password and salt always give
            // the same string, which PasswordMatches relies on.
            var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, 100000, HashAlgorithmName.SHA256, 32);
            return $"pbkdf2:{Convert.ToBase64String(salt)}:{Convert.ToBase64String(hash)}";
        }

        /// <summary>
        /// A stored value without the "pbkdf2:" prefix was written before passwords were hashed,
        /// and is compared as it stands.
        /// </summary>
        private static bool PasswordMatches(string storedPwd, string password)
        {
            if (storedPwd == null || !storedPwd.StartsWith("pbkdf2:"))
            {
                return storedPwd == password;
            }

            // Segment 1 of "pbkdf2:{salt}:{hash}" is the salt. Base64 never contains ':', so the
            // split is unambiguous.
            var salt = Convert.FromBase64String(storedPwd.Split(':')[1]);
            // Re-hashes the attempt with the stored salt and compares the full strings in fixed
            // time. A null attempt is hashed as the empty string.
            return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(HashPassword(password ?? "", salt)),
                                                           Encoding.UTF8.GetBytes(storedPwd));
        }

        /// <summary>
        /// The shape of entries in users.json. Pwd holds the stored hash and is cleared before any
        /// user leaves this class.
        /// </summary>
        public class UserInfoWithPwd : UserInfo
        {
            public string Pwd { get; set; }
        }
    }
}
