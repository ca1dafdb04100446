// Stands in for the SyleRio web service's statistics calls (Stats/*) and the normative data file of its storage host.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace SyleRioServer.Endpoints
{
    public static class Stats
    {
        /// <summary>
        /// How many users a graph shows when none were picked.
        /// </summary>
        private const int DefaultSelection = 10;

        public static void Map(WebApplication app)
        {
            app.MapGet("/api/Stats/CompareUsersBaseline", (HttpContext ctx) => Auth.HandleAdmin(ctx, CompareUsersBaseline));
            app.MapGet("/api/Stats/CompareUsersImprovement", (HttpContext ctx) => Auth.HandleAdmin(ctx, CompareUsersImprovement));
            app.MapGet("/api/Stats/CompareUsersSessions", (HttpContext ctx) => Auth.HandleAdmin(ctx, CompareUsersSessions));
            app.MapGet("/api/Stats/GetTotalUsersWithBaselineInOrg", (HttpContext ctx) => Auth.HandleAdmin(ctx, GetTotalUsersWithBaselineInOrg));
            app.MapGet("/api/Stats/GetUsersInGroup", (HttpContext ctx) => Auth.HandleAdmin(ctx, GetUsersInGroup));
            app.MapGet("/NormativeData/normative_data.json", (HttpContext ctx) => NormativeData(ctx.RequestServices.GetRequiredService<Store>()));
        }

        /// <summary>
        /// The users a graph compares: &amp;Users=all (every followed user with a baseline),
        /// &amp;Users=id,id, &amp;Groups=id,id (the users of those groups with a baseline), or with
        /// none of these the most recently active users with a baseline.
        /// </summary>
        private static List<User> SelectedUsers(Caller caller)
        {
            Store store = caller.Store;
            List<User> followed = store.FollowedEndUsers(caller.User);
            string[] users = Json.QueryList(caller.Context, "Users");
            string[] groups = Json.QueryList(caller.Context, "Groups");
            if (users.Length == 1 && users[0] == "all")
            {
                return followed.Where(u => HasBaseline(store, u)).ToList();
            }
            if (users.Length > 0)
            {
                return users.Select(id => followed.FirstOrDefault(u => u.Instance == id)).Where(u => u != null).ToList();
            }
            if (groups.Length > 0)
            {
                return followed.Where(u => groups.Contains(u.GroupId) && HasBaseline(store, u)).ToList();
            }
            return followed.Where(u => HasBaseline(store, u))
                .OrderByDescending(u => store.SessionsOf(u.Instance).Select(s => s.Data.dDateRun).LastOrDefault(), StringComparer.Ordinal)
                .Take(DefaultSelection).ToList();
        }

        /// <summary>
        /// The users the group figures are computed over: the followed users of the group named by
        /// &amp;GroupAggregation, or of the whole organisation.
        /// </summary>
        private static List<User> AggregationUsers(Caller caller)
        {
            List<User> followed = caller.Store.FollowedEndUsers(caller.User);
            string group = Json.Query(caller.Context, "GroupAggregation");
            return string.IsNullOrEmpty(group) ? followed : followed.Where(u => u.GroupId == group).ToList();
        }

        private static bool HasBaseline(Store store, User user)
        {
            return store.InitialBaseline(user.Instance) > 0;
        }

        private static IResult CompareUsersBaseline(Caller caller)
        {
            Store store = caller.Store;
            GetBaselineStatsResponseData data = new GetBaselineStatsResponseData();
            data.Users = SelectedUsers(caller).Select(u =>
            {
                float initial = store.InitialBaseline(u.Instance);
                float current = store.FinalBaseline(u.Instance);
                return new GetBaselineStatsResponseUsers { FirstName = u.FirstName, LastName = u.LastName, sVelvoLioUserId = u.Instance, fInitialBaseline = initial, fFinalBaseline = current };
            }).ToArray();

            List<float[]> group = AggregationUsers(caller).Where(u => HasBaseline(store, u))
                .Select(u => new[] { store.InitialBaseline(u.Instance), store.FinalBaseline(u.Instance) }).ToList();
            data.GroupAggregation = new GetBaselineStatsResponseGroupAggregation
            {
                fInitialBaseline = group.Count > 0 ? group.Average(b => b[0]) : 0,
                fFinalBaseline = group.Count > 0 ? group.Average(b => b[1]) : 0,
            };
            return Json.Ok(new GetBaselineStatsResponse { Result = "Success", Data = data });
        }

        private static IResult CompareUsersImprovement(Caller caller)
        {
            Store store = caller.Store;
            GetImprovementStatsResponseData data = new GetImprovementStatsResponseData();
            data.Users = SelectedUsers(caller).Select(u => new GetImprovementStatsResponseUsers
            {
                FirstName = u.FirstName,
                LastName = u.LastName,
                sVelvoLioUserId = u.Instance,
                fFinalBaseline = store.FinalBaseline(u.Instance),
                fUserImprovement = store.Improvement(u.Instance),
            }).ToArray();

            List<float> group = AggregationUsers(caller).Where(u => HasBaseline(store, u)).Select(u => store.Improvement(u.Instance)).ToList();
            data.GroupAggregation = new GetImprovementStatsResponseGroupAggregation { fUserImprovement = group.Count > 0 ? group.Average() : 0 };
            return Json.Ok(new GetImprovementStatsResponse { Result = "Success", Data = data });
        }

        /// <summary>
        /// Each selected user's sessions run between &amp;DateFrom and &amp;DateTo, and per session
        /// position the average score (fNormAt4) of the aggregation's users over the same dates.
        /// </summary>
        private static IResult CompareUsersSessions(Caller caller)
        {
            Store store = caller.Store;
            DateTime? from = Store.ParseDate(Json.Query(caller.Context, "DateFrom"));
            DateTime? to = Store.ParseDate(Json.Query(caller.Context, "DateTo"));
            Func<User, List<SessionData>> sessionsOf = u => store.SessionsOf(u.Instance).Select(s => s.Data).Where(s =>
            {
                DateTime? run = Store.ParseDate(s.dDateRun);
                return run == null || ((from == null || run >= from) && (to == null || run <= to));
            }).ToList();

            GetSessionsStatsResponseData data = new GetSessionsStatsResponseData();
            data.Users = SelectedUsers(caller).Select(u =>
            {
                return new GetSessionsStatsResponseUsers
                {
                    FirstName = u.FirstName,
                    LastName = u.LastName,
                    sVelvoLioUserId = u.Instance,
                    fFinalBaseline = store.FinalBaseline(u.Instance),
                    Sessions = sessionsOf(u).Select(s => new GetSessionsStatsResponseUserSession
                    {
                        SessionNumber = s.SessionNumber.ToString(CultureInfo.InvariantCulture),
                        dDateRun = s.dDateRun,
                        sDateRunUTCOffset = s.sDateRunUTCOffset,
                        sDateRunTimezone = s.sDateRunTimezone,
                        fScore = s.fScore,
                        fNormAt4 = s.fNormAt4,
                        iTargets = s.iTargets,
                        fTrialDuration = s.fTrialDuration,
                        sNTe = s.sNTe,
                        sNTP = s.sNTP,
                        sNTPPh = s.sNTPPh,
                        sRenderingMode = s.sRenderingMode,
                        TargetSetting = s.TargetSetting,
                        bOpenTraining = s.bOpenTraining,
                        sDualTask = s.sDualTask,
                        sTrialMode = s.sTrialMode,
                        iTrials = s.iTrials,
                    }).ToArray(),
                };
            }).ToArray();

            List<User> group = AggregationUsers(caller);
            List<List<float>> scores = group.Select(u => sessionsOf(u).Where(s => s.fNormAt4 > 0).Select(s => s.fNormAt4).ToList()).Where(l => l.Count > 0).ToList();
            int length = scores.Count > 0 ? scores.Max(l => l.Count) : 0;
            string groupId = Json.Query(caller.Context, "GroupAggregation");
            data.AggregatedSessions = new GetSessionsStatsResponseAggregatedSessions
            {
                NumUsers = group.Count,
                NumGroups = string.IsNullOrEmpty(groupId) ? store.Groups.Count(g => g.OrgId == caller.User.OrgId) : 1,
                NumTrainers = string.IsNullOrEmpty(groupId)
                    ? store.UsersOf(caller.User.OrgId).Count(u => u.Role == "ORG_ADMIN" && !u.IsInvite)
                    : group.Select(u => u.AdminId).Where(id => !string.IsNullOrEmpty(id)).Distinct().Count(),
                Sessions = Enumerable.Range(0, length).Select(i => scores.Where(l => l.Count > i).Average(l => l[i])).ToArray(),
            };
            return Json.Ok(new GetSessionsStatsResponse { Result = "Success", Data = data });
        }

        private static IResult GetTotalUsersWithBaselineInOrg(Caller caller)
        {
            int count = caller.Store.UsersOf(caller.User.OrgId).Count(u => u.Role == "END_USER" && !u.IsInvite && HasBaseline(caller.Store, u));
            return Json.Ok(new GenericIntResponse { Result = "Success", Data = count });
        }

        /// <summary>
        /// The followed users, or those of the group named by &amp;Group, with their current baseline.
        /// </summary>
        private static IResult GetUsersInGroup(Caller caller)
        {
            string group = Json.Query(caller.Context, "Group");
            if (!string.IsNullOrEmpty(group) && caller.Store.FindGroup(group) == null)
            {
                return Json.Ok(new GetUsersInGroup { Result = "Fail", Message = "Group not found.", Data = new GetUsersInGroupUser[0] });
            }
            GetUsersInGroupUser[] users = caller.Store.FollowedEndUsers(caller.User)
                .Where(u => string.IsNullOrEmpty(group) || u.GroupId == group)
                .OrderBy(u => u.FirstName, StringComparer.OrdinalIgnoreCase).ThenBy(u => u.LastName, StringComparer.OrdinalIgnoreCase)
                .Select(u => new GetUsersInGroupUser
                {
                    sVelvoLioUserId = u.Instance,
                    FirstName = u.FirstName,
                    LastName = u.LastName,
                    fFinalBaseline = caller.Store.FinalBaseline(u.Instance).ToString("0.00", CultureInfo.InvariantCulture),
                }).ToArray();
            return Json.Ok(new GetUsersInGroup { Result = "Success", Data = users });
        }

        /// <summary>
        /// The storage host's normative data: per sex and age band, for each session position the
        /// lower quartile, mean and upper quartile of the scores (fNormAt4) of every user's scored
        /// sessions. A band without users takes the figures of all users.
        /// </summary>
        private static IResult NormativeData(Store store)
        {
            lock (store.Lock)
            {
                List<User> users = store.Users.Where(u => u.Role == "END_USER" && !u.IsInvite).ToList();
                GetSessionsNormativeDataValues all = NormativeValues(store, users);
                Func<List<User>, GetSessionsNormativeDataAges> ages = list => new GetSessionsNormativeDataAges
                {
                    All = NormativeValues(store, list) ?? all,
                    Under16 = NormativeValues(store, list.Where(u => InAgeBand(u, 0, 15)).ToList()) ?? all,
                    _16_18 = NormativeValues(store, list.Where(u => InAgeBand(u, 16, 18)).ToList()) ?? all,
                    _19_21 = NormativeValues(store, list.Where(u => InAgeBand(u, 19, 21)).ToList()) ?? all,
                    _22_35 = NormativeValues(store, list.Where(u => InAgeBand(u, 22, 35)).ToList()) ?? all,
                    _35_65 = NormativeValues(store, list.Where(u => InAgeBand(u, 36, 65)).ToList()) ?? all,
                };
                all = all ?? new GetSessionsNormativeDataValues { Top = new float[0], Avg = new float[0], Bottom = new float[0] };
                GetSessionsNormativeData data = new GetSessionsNormativeData
                {
                    All = ages(users),
                    Male = ages(users.Where(u => (u.Gender ?? "").StartsWith("m", StringComparison.OrdinalIgnoreCase)).ToList()),
                    Female = ages(users.Where(u => (u.Gender ?? "").StartsWith("f", StringComparison.OrdinalIgnoreCase)).ToList()),
                };
                return Json.Ok(data);
            }
        }

        private static bool InAgeBand(User user, int min, int max)
        {
            DateTime? dob = Store.ParseDate(user.DOB);
            if (dob == null)
            {
                return false;
            }
            DateTime today = DateTime.UtcNow.Date;
            int age = today.Year - dob.Value.Year - (dob.Value.Date > today.AddYears(-(today.Year - dob.Value.Year)) ? 1 : 0);
            return age >= min && age <= max;
        }

        /// <summary>
        /// Quartiles and mean per session position over users' scored sessions; null without any.
        /// </summary>
        private static GetSessionsNormativeDataValues NormativeValues(Store store, List<User> users)
        {
            List<List<float>> scores = users.Select(u => store.SessionsOf(u.Instance).Select(s => s.Data.fNormAt4).Where(v => v > 0).ToList()).Where(l => l.Count > 0).ToList();
            if (scores.Count == 0)
            {
                return null;
            }
            int length = scores.Max(l => l.Count);
            List<float>[] positions = Enumerable.Range(0, length).Select(i => scores.Where(l => l.Count > i).Select(l => l[i]).OrderBy(v => v).ToList()).ToArray();
            return new GetSessionsNormativeDataValues
            {
                Bottom = positions.Select(p => Quantile(p, 0.25f)).ToArray(),
                Avg = positions.Select(p => p.Average()).ToArray(),
                Top = positions.Select(p => Quantile(p, 0.75f)).ToArray(),
            };
        }

        private static float Quantile(List<float> sorted, float q)
        {
            float position = (sorted.Count - 1) * q;
            int lower = (int)Math.Floor(position);
            int upper = Math.Min(lower + 1, sorted.Count - 1);
            return sorted[lower] + (sorted[upper] - sorted[lower]) * (position - lower);
        }
    }
}
