/*
 * Extension methods that read the caller's identity from the claims of the current HTTP user and
 * the client address from the connection.
 */
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using TorteVan.Worksheets.WebApi.Models;

namespace TorteVan.Worksheets.WebApi.Controllers
{
    public static class ControllerExtentions
    {
        public static LoggedUser GetCurrentUser(this ControllerBase controller)
        {
            // SingleOrDefault throws InvalidOperationException if the principal carries more than
            // one userId claim; when there is none it gives null.
            var userIdClaim = controller.HttpContext.User.Claims.Where(x => x.Type == "userId")
                                  .SingleOrDefault()?.Value;
            if (string.IsNullOrWhiteSpace(userIdClaim)) return null;

            if (!int.TryParse(userIdClaim, out var userId)) return null;


            return new LoggedUser
                   {
                       UserId = userId,
                       UserName = controller.HttpContext.User.Claims
                                      .Where(x => x.Type == "userName").SingleOrDefault()?.Value,
                       IsRestricted = (controller.HttpContext.User.Claims
                                          .Where(x => x.Type == "isRestricted").SingleOrDefault()
                                          ?.Value ?? "").ToLower() == "yes"
                   };
        }

        public static int? GetCurrentUserId(this ControllerBase controller)
        {
            var userIdClaim = controller.HttpContext.User.Claims.Where(x => x.Type == "userId")
                                  .SingleOrDefault()?.Value;

            // int.TryParse fails on null, so a missing claim and a non-numeric one both return
            // null.
            if (!int.TryParse(userIdClaim, out var userId)) return null;

            return userId;
        }

        public static bool TryGetCurrentUserId(this ControllerBase controller, out int userId)
        {
            var tmpUserId = controller.GetCurrentUserId();

            // The -1 fallback keeps userId non-positive, and the return value also treats ids of 0
            // or below as absent.
            userId = tmpUserId ?? -1;

            return userId > 0;
        }

        public static string GetClientIp(this ControllerBase controller)
        {
            return controller.Request.HttpContext.Connection.RemoteIpAddress?.ToString() ?? "N/A";
        }
    }
}
