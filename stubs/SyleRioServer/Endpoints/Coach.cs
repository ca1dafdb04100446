// Stands in for the SyleRio web service's coach calls (network, milestones, referral, business address) and its news articles.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SyleRioServer.Endpoints
{
    public static class Coach
    {
        /// <summary>
        /// How far back the network's recent milestones go.
        /// </summary>
        private const int RecentMilestoneDays = 30;

        public static void Map(WebApplication app)
        {
            app.MapGet("/api/Coach/GetUsers", (HttpContext ctx) => Auth.Handle(ctx, GetUsers));
            app.MapPost("/api/Coach/UpdateOgBusinessAddress", (HttpContext ctx) => Auth.Handle(ctx, UpdateOgBusinessAddress));
            app.MapPost("/api/Coach/SendReferralEmail", (HttpContext ctx) => Auth.Handle(ctx, SendReferralEmail));
            app.MapGet("/api/Coach/GetNewsArticles", (HttpContext ctx) => Auth.Handle(ctx, caller => NewsArticles(caller, "coach")));
            app.MapGet("/api/Admin/GetNewsArticles", (HttpContext ctx) => Auth.HandleAdmin(ctx, caller => NewsArticles(caller, "admin")));
        }

        /// <summary>
        /// The coach's network: the users assigned to the caller (for an admin or trainer, the users
        /// they follow), each with their milestones, and the milestones reached lately grouped by
        /// kind and value.
        /// </summary>
        private static IResult GetUsers(Caller caller)
        {
            Store store = caller.Store;
            DateTime now = DateTime.UtcNow;
            List<User> network = caller.IsAdmin
                ? store.FollowedEndUsers(caller.User)
                : store.UsersOf(caller.User.OrgId).Where(u => u.AdminId == caller.User.Instance && !u.IsInvite).ToList();

            List<CoachUser> users = new List<CoachUser>();
            List<CoachMilestone> recent = new List<CoachMilestone>();
            foreach (User user in network.OrderBy(u => u.FirstName, StringComparer.OrdinalIgnoreCase).ThenBy(u => u.LastName, StringComparer.OrdinalIgnoreCase))
            {
                List<CoachUserMilestone> milestones = store.MilestonesOf(user, now);
                List<StoredSession> sessions = store.SessionsOf(user.Instance);
                users.Add(new CoachUser
                {
                    Instance = user.Instance,
                    FirstName = user.FirstName,
                    LastName = user.LastName,
                    LastSessionDate = sessions.Count > 0 ? sessions[sessions.Count - 1].Data.dDateRun : "",
                    Baseline = Store.UserTypeOf(user) == "baseline",
                    Milestones = milestones.ToArray(),
                });

                foreach (CoachUserMilestone milestone in milestones)
                {
                    DateTime? date = Store.ParseDate(milestone.Date);
                    if (date == null || (now - date.Value).TotalDays > RecentMilestoneDays)
                    {
                        continue;
                    }
                    CoachMilestone group = recent.FirstOrDefault(m => m.Id == milestone.Id && m.Value == milestone.Value && m.Type == milestone.Type);
                    if (group == null)
                    {
                        group = new CoachMilestone { Id = milestone.Id, Type = milestone.Type, Value = milestone.Value };
                        recent.Add(group);
                    }
                    group.Users.Add(new CoachMilestoneUser { Instance = user.Instance, FirstName = user.FirstName, LastName = user.LastName, Date = milestone.Date });
                }
            }

            CoachMilestone[] ordered = recent.OrderByDescending(m => m.Users.Max(u => u.Date), StringComparer.Ordinal).ToArray();
            return Json.Ok(new CoachDataResult { Result = "Success", Data = new CoachData { Users = users.ToArray(), Milestones = ordered } });
        }

        /// <summary>
        /// Keeps the coach's business site address (&amp;address, 1 to 50 characters).
        /// </summary>
        private static IResult UpdateOgBusinessAddress(Caller caller)
        {
            string address = (Json.Query(caller.Context, "address") ?? "").Trim();
            if (address.Length == 0 || address.Length > 50)
            {
                return Json.Ok(new GenericIntResponse { Result = "Fail", Message = "The business site address must have 1 to 50 characters." });
            }
            caller.Store.BusinessAddresses.RemoveAll(a => a.UserId == caller.User.Instance);
            caller.Store.BusinessAddresses.Add(new BusinessAddress { UserId = caller.User.Instance, Address = address });
            return Json.Ok(new GenericIntResponse { Result = "Success", Data = 1 });
        }

        /// <summary>
        /// Sends (puts in the outbox) the caller's referral link to &amp;email; Data is the number of
        /// referral e-mails the caller has sent.
        /// </summary>
        private static IResult SendReferralEmail(Caller caller)
        {
            string email = (Json.Query(caller.Context, "email") ?? "").Trim();
            MailAddress address;
            if (!MailAddress.TryCreate(email, out address) || address.Address != email)
            {
                return Json.Ok(new GenericIntResponse { Result = "Fail", Message = "The e-mail address is not valid." });
            }
            caller.Store.SentEmails.Add(new SentEmail { UserId = caller.User.Instance, Kind = "referral", To = email, Link = caller.Store.ReferralLink(caller.User), Date = Store.Now() });
            int sent = caller.Store.SentEmails.Count(e => e.UserId == caller.User.Instance && e.Kind == "referral");
            return Json.Ok(new GenericIntResponse { Result = "Success", Data = sent });
        }

        private static IResult NewsArticles(Caller caller, string audience)
        {
            List<NewsArticleInfo> articles = caller.Store.NewsArticles.Where(a => string.Equals(a.Audience, audience, StringComparison.OrdinalIgnoreCase))
                .Select(a => a.Article).OrderBy(a => a.Seq).ToList();
            return Json.Ok(new NewsArticleData { Result = "Success", Data = new NewsArticleList { Articles = articles } });
        }
    }
}
