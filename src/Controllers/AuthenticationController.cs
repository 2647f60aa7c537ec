/*
 * Exposes HTTP endpoints for logging in, reading the signed-in user's profile, registering an
 * account and checking access to a named resource, and hands each one's work to the injected
 * authentication service. The caller's identity comes from the userId claim through the controller
 * extensions, and the client IP comes from the connection; both are passed to the service. Each
 * action catches service exceptions and turns them into 400 responses carrying the exception
 * message. Login, user and authorize wrap that message as { message }, while register returns it
 * as a bare string.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TorteVan.Worksheets.WebApi.Models;
using TorteVan.Worksheets.WebApi.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace TorteVan.Worksheets.WebApi.Controllers
{
    [ApiController]
    [Route("authentication")]
    public class AuthenticationController : ControllerBase
    {
        private readonly ILogger<AuthenticationController> _logger;
        private readonly IAuthenticationService _authenticationService;

        public AuthenticationController(ILogger<AuthenticationController> logger,
            IAuthenticationService authenticationService)
        {
            _logger = logger;
            _authenticationService = authenticationService;
        }

        [AllowAnonymous]
        [HttpPost("authenticate")]  
        public async Task<IActionResult> Authenticate([FromBody]LoginUser userParam)
        {
            try
            {
                var user =
                    await _authenticationService.Login(userParam.Username, userParam.Password, this.GetClientIp());
                // The service signals bad credentials with null rather than an exception, so both
                // failure paths end as 400, each with its own message.
                if (user == null)
                    return BadRequest(new { message = "Username or password is incorrect" });

                return Ok(user);
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        [Authorize]
        [HttpGet("user")]
        public async Task<IActionResult> GetUser()
        {
            var userId = this.GetCurrentUserId();
            // Even behind [Authorize], a token without a numeric userId claim yields null here and
            // is answered with 401 without reaching the service.
            if (!userId.HasValue) return Unauthorized("Authorization error. Incorrect token");

            try
            {
                var user = await _authenticationService.GetUserInfo(userId.Value);
                return Ok(user);
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }


        [AllowAnonymous]
        [HttpPost("register")]
        public async Task<IActionResult> Register([FromBody] RegistrationUserInfo user)
        {
            // Length is measured after trimming, but the untrimmed value is what goes to the
            // service; for example "  ab " trims to 2 characters and is rejected.
            if (string.IsNullOrWhiteSpace(user.Username) || user.Username.Trim().Length < 3)
                return BadRequest("Incorrect UserName provided");

            if (string.IsNullOrWhiteSpace(user.Password) || user.Password.Trim().Length < 3)
                return BadRequest("Incorrect Password provided");

            // The '@' must sit past the first character: "@ab" gives IndexOf 0 and fails, while
            // "a@b" gives 1 and passes. Nothing after the '@' is checked.
            if (string.IsNullOrWhiteSpace(user.Email) || user.Email.Trim().Length < 3 || user.Email.IndexOf('@') <= 0)
                return BadRequest("Incorrect email address provided");

            try
            {
                var userInfo = await _authenticationService.RegisterUser(user.FirstName, user.LastName, user.Email,
                    user.Username, user.Password, user.AdditionalInfo, user.AccountPricingCode, 
                    this.GetClientIp());
                return Ok(userInfo);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [AllowAnonymous]
        [HttpGet("authorize/{appOrSql}/{owner}/{name}")]
        public async Task<IActionResult> Authorize(string appOrSql, string owner, string name)
        {
            // Anonymous callers are allowed, so userId may be null and is passed on unchanged;
            // this action never returns 401.
            var userId = this.GetCurrentUserId();

            try
            {
                var result = await _authenticationService.CheckPermissions(appOrSql, owner, name, userId);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        /// <summary>
        /// Request body for register; AdditionalInfo and AccountPricingCode are forwarded to the
        /// service without any checks here.
        /// </summary>
        public class RegistrationUserInfo
        {
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public string Email { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
            public string AccountPricingCode { get; set; }
            public Dictionary<string, object> AdditionalInfo { get; set; }
        }


        public class LoginUser
        {
            public string Username { get; set; }
            public string Password { get; set; }
        }

        public class ActivateAccountDto
        {
            public string ActivationCode { get; set; }
        }

        public class ResetPasswordDto
        {
            public string LoginOrEMail { get; set; }
            public string RequestCode { get; set; }
            public string Password { get; set; }
        }
    }
}
