/*
 * Implements account, login and permission operations for a web API over a SQL database reached
 * through WorksheetsDbService.SqlApi(). Login checks credentials in the database and, on a match,
 * issues a JWT signed with HMAC-SHA256 using a secret and lifetime read from configuration. API
 * access tokens are a second kind of credential: they are stored in sec.Users and looked up
 * through a memory cache owned by this instance. Activation and password-reset requests generate
 * random digit codes here, pass them to stored procedures, and then e-mail them to the address
 * each procedure returns. Most role, user-group and resource methods send their arguments to one
 * procedure and map the rows it returns, and the save methods read an id back from an InputOutput
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using TorteVan.SqlData.Common;
using TorteVan.SqlData.Models;
using TorteVan.Worksheets.WebApi.Models;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;

namespace TorteVan.Worksheets.WebApi.Services
{
    /// <summary>
    /// Every query goes through _dbService.SqlApi(), and e-mail goes through _emailService. The
    /// only state the methods share is the access-token cache and the configuration.
    /// </summary>
    public class SecurityService:IAuthenticationService
    {
        private readonly IConfiguration _configuration;
        private readonly WorksheetsDbService _dbService;
        private readonly EMailService _emailService;
        /// <summary>
        /// Read once in the constructor, this value is the lifetime in seconds of each entry that
        /// ValidateAccessToken caches.
        /// </summary>
        private readonly double _permissionsCacheExpirationInSeconds;

        /// <summary>
        /// Each SecurityService instance creates its own cache, so a cached token lookup is reused
        /// only by calls on the same instance. The cache is dropped along with the instance.
        /// </summary>
        private readonly IMemoryCache _cache = new MemoryCache(new MemoryCacheOptions());

        public SecurityService(IConfiguration configuration, WorksheetsDbService dbService, EMailService emailService)
        {
            _configuration = configuration;
            _dbService = dbService;
            // A missing setting reads as 0, which leaves access-token lookups uncached, so every
            // validation goes to the database.
            _permissionsCacheExpirationInSeconds = _configuration.GetValue<double>("permissionsCacheExpirationInSeconds");
            _emailService = emailService;
        }

        public async Task<LoggedInUserInfo> Login(string userName, string password, string ipAddress)
        {
            var userInfo = await GetUserByLoginInfo(userName, password, ipAddress);
            return Login(userInfo, ipAddress);
        }

        /// <summary>
        /// Returns the AccessToken of the first matching row. If no user has this id, the result is
        /// null from FirstOrDefault.
        /// </summary>
        public async Task<string> ShowAccessToken(int userId)
        {
            var accessTokens = await _dbService.SqlApi()
                                               .ExecuteReaderAsync("select AccessToken from sec.Users where UserId = @userId", r=>r.GetValue<string>("AccessToken", ""), new {userId});
            return accessTokens.FirstOrDefault();
        }

        /// <summary>
        /// Generates a new token, overwrites the stored one and returns it, so any token issued
        /// earlier no longer matches in sec.Users. A copy held in the ValidateAccessToken cache can
        /// still resolve until its entry expires.
        /// </summary>
        public async Task<string> ResetAccessToken(int userId)
        {
            // The token is built as the prefix, 18 random digits, the userId and a trailing "!".
            // For userId 42 that is 12 + 18 + 2 + 1 = 33 characters.
            var apiAccessToken = "$Api-Access-"+GenerateRandomDigits(18)+userId+"!";
            await _dbService.SqlApi().ExecuteAsync("update sec.Users set AccessToken = @apiAccessToken where UserId = @userId", new {userId, apiAccessToken});
            return apiAccessToken;
        }

        /// <summary>
        /// The service checks nothing itself; the code, the user and the IP address are forwarded
        /// to sec.ActivateAccount unchanged.
        /// </summary>
        public async Task ActivateAccount(string activationCode, int userId, string ipAddress)
        {
            await _dbService.SqlApi().ExecuteAsync(CommandType.StoredProcedure, "sec.ActivateAccount", new
            {
                userId, 
                activationCode,
                ipAddress
            });
        }

        /// <summary>
        /// The database call runs before the e-mail is sent, so the procedure receives the code
        /// before the user does. If sending fails, the procedure call has already been made.
        /// </summary>
        public async Task<string> ActivateAccountRequest(int userId, string ipAddress)
        {
            // Thirteen digits, each drawn from 0 to 9 by GenerateRandomDigits.
            string activationCode = GenerateRandomDigits(13);
            var userData = await _dbService.SqlApi().ExecuteReaderAsync(
                CommandType.StoredProcedure, "sec.ActivateAccountRequest", r=>new {
                    UserName = r.GetValue<string>("UserName"),
                    FirstName = r.GetValue<string>("FirstName"),
                    LastName = r.GetValue<string>("LastName"),
                    EMail = r.GetValue<string>("EMail")
                }, new
                {
                    userId, 
                    activationCode,
                    ipAddress
                });
            // Only the first returned row is used. An empty result means the procedure found no
            // user, and ApplicationException is thrown before any e-mail goes out.
            var user = userData.FirstOrDefault();
            if (user == null)
                throw new ApplicationException("Incorrect userId");

            // The message goes to the EMail value the procedure returned, not to any address the
            // caller supplied.
            await _emailService.SendEMail(user.EMail, "Welcome to Worksheet Systems", _emailService.GetActivationEmailBody(user.FirstName, user.UserName,activationCode));
            return $"Activation e-mail sent to '{user.EMail}'";
        }

        /// <summary>
        /// Follows the same order as ActivateAccountRequest: the code is generated, passed to
        /// sec.ResetPasswordRequest along with the user name or e-mail, and then sent to the
        /// address of the row that comes back.
        /// </summary>
        public async Task<string> ResetPasswordRequest(string userNameOrEMail, string ipAddress)
        {
            string resetCode = GenerateRandomDigits(13);
            var userData = await _dbService.SqlApi().ExecuteReaderAsync(
                CommandType.StoredProcedure, "sec.ResetPasswordRequest", r => new {
                    UserName = r.GetValue<string>("UserName"),
                    FirstName = r.GetValue<string>("FirstName"),
                    LastName = r.GetValue<string>("LastName"),
                    EMail = r.GetValue<string>("EMail")
                }, new
                {
                    userNameOrEMail,
                    resetCode,
                    ipAddress
                });
            // No row means the name or e-mail matched nobody, and an exception is thrown so that
            // no e-mail is sent.
            var user = userData.FirstOrDefault();
            if (user == null)
                throw new ApplicationException("Incorrect username or email");

            await _emailService.SendEMail(user.EMail, "Worksheet Systems Password Reset", _emailService.GetResetEMailBody(user.FirstName, user.UserName, resetCode));
            return $"Password reset instruction sent to '{user.EMail}'";
        }

        /// <summary>
        /// Returns a string of exactly length decimal digits, and leading zeros are kept. With
        /// length 3 a possible result is "047". A length of 0 gives an empty string.
        /// </summary>
        private static string GenerateRandomDigits(int length)
        {
            var digits = new char[length];
            for (var i = 0; i < length; i++)
                digits[i] = (char)('0' + RandomNumberGenerator.GetInt32(10));
            return new string(digits);
        }

        /// <summary>
        /// All four values are forwarded to sec.resetPassword. This method checks neither resetCode
        /// nor the new password.
        /// </summary>
        public async Task ResetPassword(string userNameOrEMail, string resetCode, string password, string ipAddress)
        {
            await _dbService.SqlApi().ExecuteAsync(
                CommandType.StoredProcedure, "sec.resetPassword", new
                {
                    userNameOrEMail,
                    resetCode,
                    password,
                    ipAddress
                });
        }

        /// <summary>
        /// A row is inserted with the server time from GETDATE() first, and then a notification is
        /// e-mailed to a fixed support mailbox. If the e-mail fails, the stored request remains.
        /// </summary>
        internal async Task ContactUs(string fullName, string email, string phone, string message, string ipAddress)
        {
            const string sql = @"
            insert sec.ContactRequests(FullName, EMail, Phone, Message, IPAddress, ContactTime) 
            values (@fullName, @email, @phone, @message, @ipAddress, GETDATE())
            ";
            await _dbService.SqlApi().ExecuteAsync(sql, new
            {
                fullName,
                email,
                phone,
                message,
                ipAddress
            });

            // The recipient is fixed, and the submitted email address appears only in the message
            // body.
            await _emailService.SendEMail("contact@support.example", "Worksheet Systems online contact", _emailService.GetContactUsEmailBody(fullName, email, phone, message));
        }

        /// <summary>
        /// Resolves an API access token to a user. A match is flagged IsRestricted = true, unlike
        /// JWT logins, whose token carries isRestricted "NO". Returns null when no row matches.
        /// </summary>
        internal async Task<LoggedUser> ValidateAccessToken(string accessToken)
        {
            // The "accessToken-" prefix separates these entries from any other keys placed in the
            // same cache.
            var cacheKey = "accessToken-" + accessToken;

            LoggedUser user = null;
            // A hit returns whatever was stored, including null, so a token that matched nobody
            // keeps failing without a query until its entry expires.
            if (_cache.TryGetValue(cacheKey, out user))
            {
                return user;
            }

            // The token is passed as a parameter and matched by exact equality against
            // sec.Users.AccessToken.
            var users = await _dbService.SqlApi().ExecuteReaderAsync(
                "select UserId, UserName from sec.Users where AccessToken = @accessToken",
                r => new LoggedUser
                {
                    UserId = r.GetValue("UserId", 0),
                    UserName = r.GetValue<string>("UserName"),
                    IsRestricted = true
                }, new
                {
                    accessToken
                });
            // If several rows share the token, only the first one is used.
            user = users.FirstOrDefault();

            // Caching happens only for a positive lifetime. With 0 or a negative value, every call
            // queries the database.
            if (_permissionsCacheExpirationInSeconds > 0)
            {
                _cache.Set(cacheKey, user, TimeSpan.FromSeconds(_permissionsCacheExpirationInSeconds));
            }

            return user;
        }

        /// <summary>
        /// Credential checking happens entirely in sec.LoginUser. This method maps the first
        /// returned row to a UserInfo, and returns null when no row comes back.
        /// </summary>
        private async Task<BasicUserInfo> GetUserByLoginInfo(string login, string password, string ipAddress)
        {
            var users = await _dbService.SqlApi()
                .ExecuteReaderAsync("sec.LoginUser", reader => new UserInfo
                {
                    UserId = reader.GetValue("UserId", 0),
                    UserName = reader.GetValue<string>("UserName"),
                    FirstName = reader.GetValue<string>("FirstName"),
                    LastName = reader.GetValue<string>("LastName"),
                    Email = reader.GetValue<string>("EMail")
                }, new
                {
                    login,
                    password,
                    ipAddress
                });
            var user = users.FirstOrDefault();
            return user;
        }

        /// <summary>
        /// Configuration is read on every login, so changes to JwtConfig take effect without a
        /// restart.
        /// </summary>
        private LoggedInUserInfo Login(BasicUserInfo user, string ipAddress)
        {
            // A failed credential check surfaces as a null result rather than an exception.
            if (user == null) return null;

            string secret = _configuration["JwtConfig:secret"];
            // double.Parse throws if the setting is missing or is not a number, so a bad setting
            // fails each login after the credential check.
            double expirationInMinutes = double.Parse(_configuration["JwtConfig:expirationInMinutes"]);
            string token = GenerateSecurityToken(secret, expirationInMinutes, user.UserId, user.UserName);
            return new LoggedInUserInfo
            {
                User = user,
                Token = token
            };
        }

        /// <summary>
        /// Builds and serialises a signed JWT carrying the userId, userName and isRestricted
        /// claims. With expiryDuration 60, the exp claim is 60 minutes after the current UTC time.
        /// </summary>
        internal static string GenerateSecurityToken(string secret, double expiryDuration, int userId, string userName)
        {
            var tokenHandler = new JwtSecurityTokenHandler();
            // The secret's ASCII bytes become the symmetric HMAC key. Any non-ASCII character is
            // encoded as '?', so two secrets that differ only in such characters produce the same
            // key.
            var key = Encoding.ASCII.GetBytes(secret);
            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(new[]
                {
                    new Claim("userId", userId.ToString()),
                    new Claim("userName", userName),
                    new Claim("isRestricted", "NO")
                }),

                Expires = DateTime.UtcNow.AddMinutes(expiryDuration),
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256Signature)
            };
            var token = tokenHandler.CreateToken(tokenDescriptor);
            return tokenHandler.WriteToken(token);
        }

        /// <summary>
        /// The default "0:0" is recorded as the creation address when the caller supplies none.
        /// </summary>
        public async Task<UserInfo> RegisterUser(
            string firstName,
            string lastName,
            string email,
            string userName,
            string password,
            Dictionary<string, object> additionalInfo,
            string pricingCode, 
            string ipAddress = "0:0")
        {
            // UserId starts at 0 and is marked InputOutput, so sec.RegisterUser can write the new
            // id back into this object. AdditionalInfo is sent as JSON, and a null dictionary
            // becomes "{}".
            var sqlParams = new RegisterUserParameters
            {
                UserId = 0,
                UserName = userName,
                PricingCode = pricingCode,
                FirstName = firstName,
                LastName = lastName,
                EMail = email,
                AdditionalInfo = JsonSerializer.Serialize(additionalInfo ?? new Dictionary<string, object>()),
                Password = password,
                CreationIPAddress = ipAddress
            };
            await _dbService.SqlApi().ExecuteAsync("sec.RegisterUser",sqlParams);
            // The returned UserId is whatever sqlParams.UserId holds after the call. The other
            // fields echo the arguments rather than values read back from the database.
            return new UserInfo
            {
                UserId = sqlParams.UserId,
                UserName = userName,
                FirstName = firstName,
                LastName = lastName,
                Email = email
            };
        }

        /// <summary>
        /// Returns the first row of sec.GetUserInfo, or null when the user is not found.
        /// </summary>
        public async Task<UserInfo> GetUserInfo(int userId)
        {
            // A null AdditionalInfo column is parsed as "{}", giving an empty dictionary instead
            // of null. IsActivated is true only when the column equals 1.
            var usersInfo = await _dbService.SqlApi().ExecuteReaderAsync("sec.GetUserInfo",
                reader => new UserInfo
                {
                    UserId = reader.GetValue("UserId", 0),
                    UserName = reader.GetValue<string>("UserName"),
                    FirstName = reader.GetValue<string>("FirstName"),
                    LastName = reader.GetValue<string>("LastName"),
                    Email = reader.GetValue<string>("EMail"),
                    AddtionalInfo = JsonSerializer.Deserialize<Dictionary<string, object>>(reader.GetValue<string>("AdditionalInfo") ?? "{}"),
                    RegisteredAt = reader.GetValue<DateTime>("RegistrationTime"),
                    AppsCount = reader.GetValue<int>("AppsCount"),
                    PagesCount = reader.GetValue<int>("PagesCount"),
                    IsActivated = reader.GetValue<int>("IsActivated") == 1
                }, new
                {
                    userId
                });

            var userInfo = usersInfo.FirstOrDefault();
            return userInfo;
        }

        /// <summary>
        /// Grants access only when the first row from sec.checkPermissions has CodeAccessLevel
        /// above 0. For example, 2 gives true, while 0 or no row gives false.
        /// </summary>
        public async Task<bool> CheckPermissions(string appOrSql, string ownerName, string name, int? userId)
        {
            // The comparison ignores case, so "App" and "APP" select App, and every other value
            // selects SqlConnection. A null appOrSql throws NullReferenceException.
            var resourceTypeId = appOrSql.ToLower() == "app" ? (int)ResourceTypes.App : (int)ResourceTypes.SqlConnection;
            var permissions = await _dbService.SqlApi().ExecuteReaderAsync(
                "sec.checkPermissions",
                reader => new
                {
                    Id = reader.GetValue<int?>("Id"),
                    AccessLevel = reader.GetValue<int>("AccessLevel"),
                    CodeAccessLevel = reader.GetValue<int>("CodeAccessLevel")
                },
                new
                {
                    resourceTypeId,
                    ownerName,
                    name,
                    userId
                });

            var permission = permissions.FirstOrDefault();
            // When no row comes back, permission is null, the lifted comparison null > 0 is false,
            // and the method returns false.
            return permission?.CodeAccessLevel > 0;
        }

        /// <summary>
        /// Lists the roles returned by sec.getRoles for the user. A null IsAdmin column is read as
        /// false.
        /// </summary>
        internal async Task<IList<BasicRoleInfo>> GetRoles(int userId)
        {
            var roles = await _dbService.SqlApi().ExecuteReaderAsync(
                "sec.getRoles",
                reader => new BasicRoleInfo
                {
                    Name = reader.GetValue<string>("Name"),
                    Description = reader.GetValue<string>("Description"),
                    RoleId = reader.GetValue<int>("RoleId"),
                    IsAdmin = reader.GetValue<bool?>("IsAdmin") == true
                },
                new { userId });

            return roles;
        }

        /// <summary>
        /// Works like GetRoles but lists user groups from sec.getUserGroups, again treating a null
        /// IsAdmin as false.
        /// </summary>
        internal async Task<IList<UserGroupInfo>> GetUserGroups(int userId)
        {
            var userGroups = await _dbService.SqlApi().ExecuteReaderAsync(
                "sec.getUserGroups",
                reader => new UserGroupInfo
                {
                    UserGroupId = reader.GetValue<int>("UserGroupId"),
                    Name = reader.GetValue<string>("Name"),
                    Description = reader.GetValue<string>("Description"),
                    IsAdmin = reader.GetValue<bool?>("IsAdmin") == true
                },
                new { userId });

            return userGroups;
        }

        /// <summary>
        /// A null RoleId on the input is sent as 0. The id returned is the RoleId that sec.saveRole
        /// leaves in the InputOutput parameter.
        /// </summary>
        internal async Task<int> SaveRole(BasicRoleInfo role, int userId)
        {
            var saveParams = new SaveRoleParameters
            {
                RoleId = role.RoleId.GetValueOrDefault(),
                Name = role.Name,
                Description = role.Description,
                ChangedBy = userId
            };
            await _dbService.SqlApi().ExecuteAsync("sec.saveRole", saveParams);
            // Casting the nullable RoleId throws InvalidOperationException if the parameter is
            // null after the call.
            return (int)saveParams.RoleId;
        }

        /// <summary>
        /// Calls sec.LookupUserInfo with both the caller's id and the name or e-mail searched for,
        /// and returns the first group row or null.
        /// </summary>
        public async Task<BasicUserGroupInfo> LookupUserGroup(string userNameOrEMail, int userId)
        {
            var userGroups = await _dbService.SqlApi().ExecuteReaderAsync(
                "sec.LookupUserInfo",
                reader => new BasicUserGroupInfo
                {
                    UserGroupId = reader.GetValue<int>("UserGroupId"),
                    Name = reader.GetValue<string>("Name"),
                    Description = reader.GetValue<string>("Description"),
                    ParentUserId = reader.GetValue<int?>("ParentUserId")
                },
                new { userId, userNameOrEMail });
            var userGroup = userGroups.FirstOrDefault();

            return userGroup;
        }

        /// <summary>
        /// Argument object for sec.saveRole. The InputOutput RoleId carries the id in and receives
        /// the id written back.
        /// </summary>
        private class SaveRoleParameters
        {
            [SqlParameterAttribute(Direction = ParameterDirection.InputOutput)]
            public int? RoleId { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public int ChangedBy { get; set; }
        }

        /// <summary>
        /// Argument object for sec.RegisterUser. Only UserId is InputOutput, and it is how
        /// RegisterUser gets the new user's id.
        /// </summary>
        private class RegisterUserParameters
        {
            [SqlParameterAttribute(Direction = ParameterDirection.InputOutput)]
            public int UserId { get; set; }
            public string UserName { get; set; }
            public string PricingCode { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public string EMail { get; set; }
            public string AdditionalInfo { get; set; }
            public string Password { get; set; }
            public string CreationIPAddress { get; set; }
        }

        /// <summary>
        /// Returns null when the role's name reads as null or empty. Otherwise it fills in the
        /// role's resources and user-group access with two further procedure calls.
        /// </summary>
        public async Task<RoleDetails> GetFullRoleInfo(int roleId, int userId)
        {
            var role = new RoleDetails{ RoleId = roleId };

             // The row mapper fills the shared role object and returns null for each row, so only
             // its side effects matter. If several rows come back, the last one wins.
             await _dbService.SqlApi().ExecuteReaderAsync<object>("select name, description from sec.Roles where roleId = @roleId",
                reader => {
                    role.Name = reader.GetValue<string>("name");
                    role.Description = reader.GetValue<string>("description");
                    return null;
                }, new { roleId });
            // Either no row was found or the name was empty; in both cases the two later queries
            // are skipped.
            if (String.IsNullOrEmpty(role.Name)) return null;
            
            // GetEnumValue turns the ResourceTypeId and the access-level columns into the
            // ResourceTypes and SqlAccessLevel enums.
            role.Resources = await _dbService.SqlApi().ExecuteReaderAsync(
                "sec.getRoleResources",
                reader => new RoleResourceItem
                {
                    ResourceId = reader.GetValue<int>("ResourceId"),
                    ResourceType = reader.GetEnumValue<ResourceTypes>("ResourceTypeId"),
                    ResourceName = reader.GetValue<string>("ResourceName"),
                    AccessLevel = reader.GetEnumValue<SqlAccessLevel>("AccessLevel"),
                    CodeAccessLevel = reader.GetEnumValue<SqlAccessLevel>("CodeAccessLevel")
                },
                new { roleId });

            // GroupMembersCount is mapped to UserGroupMembersCount, and IsAdmin is read as a
            // non-nullable bool here, unlike in GetRoles.
            role.UserGroupsAccessLevel = await _dbService.SqlApi().ExecuteReaderAsync(
                "sec.getRoleAccess",
                reader => new UserGroupAccessLevel
                {
                    UserGroupId = reader.GetValue<int>("UserGroupId"),
                    UserGroupName = reader.GetValue<string>("UserGroupName"),
                    UserGroupMembersCount = reader.GetValue<int>("GroupMembersCount"),
                    IsAdmin = reader.GetValue<bool>("IsAdmin")
                },
                new { roleId });

            return role;
        }

        /// <summary>
        /// All deletion work happens in sec.deleteUser; this service keeps no state for the user
        /// that needs clearing.
        /// </summary>
        public async Task DeleteUser(int userId)
        {
            await _dbService.SqlApi().ExecuteAsync(CommandType.StoredProcedure, "sec.deleteUser", new { userId });
        }

        /// <summary>
        /// Lists the resources returned by def.getMyResources, a procedure outside the sec schema
        /// used elsewhere in this file.
        /// </summary>
        internal async Task<IList<ResourceItem>> GetMyResources(int userId)
        {
            var resources = await _dbService.SqlApi().ExecuteReaderAsync(
                "def.getMyResources",
                reader => new ResourceItem
                {
                    OwnerId = reader.GetValue<int>("OwnerId"),
                    ResourceId = reader.GetValue<int>("ResourceId"),
                    ResourceName = reader.GetValue<string>("ResourceName"),
                    ResourceTypeId = reader.GetValue<int>("ResourceTypeId"),
                    OwnerName = reader.GetValue<string>("OwnerName"),
                    Description = reader.GetValue<string>("Description")
                },
                new { userId });

            return resources;
        }

        /// <summary>
        /// Saves a resource assignment to a role through sec.saveRoleResource. It returns the
        /// RoleId read back from the InputOutput parameter, and the cast throws if that value is
        /// null.
        /// </summary>
        internal async Task<int> AddResource(ResourceItemInfo resource, int userId)
        {
            var saveParams = new AssignedResource
            {
                RoleId = resource.RoleId,
                ResourceTypeId = resource.ResourceTypeId,
                ResourceId = resource.ResourceId,
                AccessLevel = resource.AccessLevel,
                CodeAccessLevel = resource.CodeAccessLevel,
                ChangedBy = userId
            };
            await _dbService.SqlApi().ExecuteAsync("sec.saveRoleResource", saveParams);
            return (int)saveParams.RoleId;
        }

        /// <summary>
        /// Removes one resource from a role, identified by role, resource id and resource type
        /// together.
        /// </summary>
        public async Task DeleteRoleResource(int roleId, int resourceId, int resourceTypeId)
        {
            await _dbService.SqlApi().ExecuteAsync(CommandType.StoredProcedure, "sec.deleteRoleResource",
                new { roleId, resourceId, resourceTypeId });
        }

        /// <summary>
        /// Argument object for sec.saveRoleResource. Every property is nullable, so unset values
        /// are sent as nulls, and only RoleId is read back.
        /// </summary>
        private class AssignedResource
        {
            [SqlParameterAttribute(Direction = ParameterDirection.InputOutput)]
            public int? RoleId { get; set; }
            public int? ResourceTypeId { get; set; }
            public int? ResourceId { get; set; }
            public int? AccessLevel { get; set; }
            public int? CodeAccessLevel { get; set; }
            public int? ChangedBy { get; set; }
        }

        /// <summary>
        /// Links a user group to a role through sec.saveUserGroup, and returns the RoleId left in
        /// the InputOutput parameter.
        /// </summary>
        internal async Task<int> SaveUserGroup(SaveUserGroup userGroup)
        {
            var saveParams = new AssignedUserGroup
            {
                RoleId = userGroup.RoleId,
                UserGroupId = userGroup.UserGroupId,
                IsAdmin = userGroup.IsAdmin
            };
            await _dbService.SqlApi().ExecuteAsync("sec.saveUserGroup", saveParams);
            // The cast throws InvalidOperationException if RoleId is null after the call.
            return (int)saveParams.RoleId;
        }

        /// <summary>
        /// Removes the link between one role and one user group.
        /// </summary>
        public async Task DeleteUserGroup(int roleId, int userGroupId)
        {
            await _dbService.SqlApi().ExecuteAsync(CommandType.StoredProcedure, "sec.deleteUserGroup", new { roleId, userGroupId });
        }

        /// <summary>
        /// The role id is all that is passed; any removal of linked resources or groups happens in
        /// sec.deleteRole.
        /// </summary>
        public async Task DeleteRole(int roleId)
        {
            await _dbService.SqlApi().ExecuteAsync(CommandType.StoredProcedure, "sec.deleteRole", new { roleId });
        }

        /// <summary>
        /// Argument object for sec.saveUserGroup. RoleId is InputOutput, and IsAdmin is sent as
        /// null when it is unset.
        /// </summary>
        private class AssignedUserGroup
        {
            [SqlParameterAttribute(Direction = ParameterDirection.InputOutput)]
            public int? RoleId { get; set; }
            public int? UserGroupId { get; set; }
            public bool? IsAdmin { get; set; }
        }

        /// <summary>
        /// Lists per-user access to one resource, with both numeric access levels and the user's
        /// names, from sec.getResourcePermission.
        /// </summary>
        internal async Task<IList<ResourcePermissionInfo>> GetResourcePermissions(int resourceId, int resourceTypeId)
        {
            var permissions = await _dbService.SqlApi().ExecuteReaderAsync(
                "sec.getResourcePermission",
                reader => new ResourcePermissionInfo
                {
                    UserId = reader.GetValue<int>("UserId"),
                    ResourceTypeId = reader.GetValue<int>("ResourceTypeId"),
                    ResourceId = reader.GetValue<int>("ResourceId"),
                    AccessLevel = reader.GetValue<int>("AccessLevel"),
                    CodeAccessLevel = reader.GetValue<int>("CodeAccessLevel"),
                    UserName = reader.GetValue<string>("UserName"),
                    FirstName = reader.GetValue<string>("FirstName"),
                    LastName = reader.GetValue<string>("LastName")
                },
                new { resourceId, resourceTypeId });
            return permissions;
        }

        /// <summary>
        /// Lists the id and name of each role linked to the resource, reading the lower-case roleId
        /// and roleName columns.
        /// </summary>
        internal async Task<IList<ResourceRoleInfo>> GetResourceRoles(int resourceId, int resourceTypeId)
        {
            var roles = await _dbService.SqlApi().ExecuteReaderAsync(
                "sec.getResourceRoles",
                reader => new ResourceRoleInfo
                {
                    RoleId = reader.GetValue<int>("roleId"),
                    RoleName = reader.GetValue<string>("roleName")
                },
                new { resourceId, resourceTypeId });
            return roles;
        }

        /// <summary>
        /// Narrows GetResourcePermissions to one role, mapping the same columns from
        /// sec.getRoleUsers.
        /// </summary>
        internal async Task<IList<ResourcePermissionInfo>> GetRoleUsers(int roleId, int resourceId, int resourceTypeId)
        {
            var permissions = await _dbService.SqlApi().ExecuteReaderAsync(
                "sec.getRoleUsers",
                reader => new ResourcePermissionInfo
                {
                    UserId = reader.GetValue<int>("UserId"),
                    ResourceTypeId = reader.GetValue<int>("ResourceTypeId"),
                    ResourceId = reader.GetValue<int>("ResourceId"),
                    AccessLevel = reader.GetValue<int>("AccessLevel"),
                    CodeAccessLevel = reader.GetValue<int>("CodeAccessLevel"),
                    UserName = reader.GetValue<string>("UserName"),
                    FirstName = reader.GetValue<string>("FirstName"),
                    LastName = reader.GetValue<string>("LastName")
                },
                new { roleId, resourceId, resourceTypeId });
            return permissions;
        }
    }
}
