// Stands in for the SyleRio web service's token endpoint and bearer-token checks.
using System;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace SyleRioServer
{
    /// <summary>
    /// The user a request was made for, found from its bearer token.
    /// </summary>
    public class Caller
    {
        public Store Store;
        public User User;
        public Org Org;
        public TokenRecord Token;
        public HttpContext Context;

        public bool IsAdmin
        {
            get { return Store.IsAdminRole(User.Role); }
        }

        public bool IsSuperAdmin
        {
            get { return Store.IsSuperAdminRole(User.Role); }
        }
    }

    public static class Auth
    {
        public const int TokenLifetimeSeconds = 24 * 60 * 60;

        public static void Map(WebApplication app)
        {
            app.MapPost("/authenticate", (HttpContext ctx) => Authenticate(ctx));
            app.MapGet("/api/Admin/AuthenticateAsEndUser", (HttpContext ctx) => Handle(ctx, AuthenticateAsEndUser));
        }

        /// <summary>
        /// Runs handler inside the store's lock for the caller of a valid token; 401 without one.
        /// </summary>
        public static IResult Handle(HttpContext ctx, Func<Caller, IResult> handler)
        {
            Store store = ctx.RequestServices.GetRequiredService<Store>();
            lock (store.Lock)
            {
                Caller caller = Current(ctx, store);
                if (caller == null)
                {
                    return Json.Unauthorized();
                }
                return handler(caller);
            }
        }

        /// <summary>
        /// As Handle, for the calls only an admin or a trainer may make (403 otherwise).
        /// </summary>
        public static IResult HandleAdmin(HttpContext ctx, Func<Caller, IResult> handler)
        {
            return Handle(ctx, caller =>
            {
                // An admin acting as an end user (AuthenticateAsEndUser) makes these calls as the admin.
                User admin = caller.Token.AdminUserId != null ? caller.Store.FindUser(caller.Token.AdminUserId) : null;
                if (admin != null)
                {
                    caller.User = admin;
                    caller.Org = caller.Store.FindOrg(admin.OrgId);
                }
                return caller.IsAdmin ? handler(caller) : Json.Forbidden();
            });
        }

        /// <summary>
        /// The caller of the request's bearer token, or null when the token is missing, unknown,
        /// expired or its user is gone or disabled. Call inside the store's lock.
        /// </summary>
        public static Caller Current(HttpContext ctx, Store store)
        {
            string header = ctx.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            TokenRecord token;
            if (!store.Tokens.TryGetValue(header.Substring(7).Trim(), out token) || token.Expires < DateTime.UtcNow)
            {
                return null;
            }
            User user = store.FindUser(token.UserId);
            if (user == null || user.CurStatus == "1")
            {
                return null;
            }
            token.LastActivity = DateTime.UtcNow;
            user.LastActivity = Store.Now();
            return new Caller { Store = store, User = user, Org = store.FindOrg(user.OrgId), Token = token, Context = ctx };
        }

        /// <summary>
        /// POST /authenticate: the password grant (UserName is the e-mail, Password the lower-case
        /// SHA1) and the refresh_token grant (UserName is the user id). Answers AuthData.
        /// </summary>
        private static IResult Authenticate(HttpContext ctx)
        {
            Store store = ctx.RequestServices.GetRequiredService<Store>();
            string userName = Json.Form(ctx, "UserName") ?? "";
            string password = (Json.Form(ctx, "Password") ?? "").ToLowerInvariant();
            string grantType = Json.Form(ctx, "grant_type");
            lock (store.Lock)
            {
                User user;
                if (grantType == "password")
                {
                    user = store.FindUserByEmail(userName.Trim());
                    if (user == null || user.Password != password)
                    {
                        return Json.Error(400, "The user name or password is incorrect.");
                    }
                }
                else if (grantType == "refresh_token")
                {
                    string refresh = Json.Form(ctx, "refresh_token");
                    TokenRecord old = string.IsNullOrEmpty(refresh) ? null : store.Tokens.Values.FirstOrDefault(t => t.RefreshToken == refresh);
                    user = old == null ? null : store.FindUser(old.UserId);
                    if (user == null || (userName != user.Instance && !string.Equals(userName, user.Email, StringComparison.OrdinalIgnoreCase)))
                    {
                        return Json.Error(400, "The refresh token is invalid.");
                    }
                    // The refresh token is used up; the old access token runs until it expires, so
                    // calls still in flight with it are not refused.
                    old.RefreshToken = null;
                }
                else
                {
                    return Json.Error(400, "The grant type is not supported.");
                }
                if (user.CurStatus == "1")
                {
                    return Json.Error(400, "This account is disabled.");
                }

                string lastLogin = user.LastLoginDate ?? "";
                if (grantType == "password")
                {
                    user.FirstLoginDate = user.FirstLoginDate ?? Store.Now();
                    user.LastLoginDate = Store.Now();
                }
                return Json.Ok(Issue(store, user, null, lastLogin));
            }
        }

        /// <summary>
        /// GET Admin/AuthenticateAsEndUser&amp;endUserID=: an admin or trainer acts as one of the
        /// organisation's end users; answers AuthDataResponse.
        /// </summary>
        private static IResult AuthenticateAsEndUser(Caller caller)
        {
            if (!caller.IsAdmin)
            {
                return Json.Forbidden();
            }
            User endUser = caller.Store.FindUser(Json.Query(caller.Context, "endUserID"));
            if (endUser == null || endUser.IsInvite || endUser.OrgId != caller.User.OrgId)
            {
                return Json.Ok(new AuthDataResponse { Result = "Fail", Message = "User not found." });
            }
            AuthData data = Issue(caller.Store, endUser, caller.User.Instance, endUser.LastLoginDate ?? "");
            data.last_impersonated_date = Store.Now();
            return Json.Ok(new AuthDataResponse { Result = "Success", Data = data });
        }

        /// <summary>
        /// Issues a new access and refresh token for user.
        /// </summary>
        public static AuthData Issue(Store store, User user, string adminUserId, string lastLogin)
        {
            DateTime now = DateTime.UtcNow;
            TokenRecord token = new TokenRecord
            {
                AccessToken = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"),
                RefreshToken = Guid.NewGuid().ToString("N"),
                UserId = user.Instance,
                AdminUserId = adminUserId,
                Issued = now,
                Expires = now.AddSeconds(TokenLifetimeSeconds),
                LastActivity = now,
            };
            store.Tokens[token.AccessToken] = token;
            return new AuthData
            {
                access_token = token.AccessToken,
                token_type = "bearer",
                expires_in = TokenLifetimeSeconds,
                refresh_token = token.RefreshToken,
                session_id = Guid.NewGuid().ToString("N"),
                user_id = user.Instance,
                org_key = user.OrgId,
                role = user.Role,
                issued = now.ToString("R", CultureInfo.InvariantCulture),
                expires = token.Expires.ToString("R", CultureInfo.InvariantCulture),
                last_login = lastLogin,
                last_impersonated_date = "",
                api_url = "",
            };
        }
    }
}
