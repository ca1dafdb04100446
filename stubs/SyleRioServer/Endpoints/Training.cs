// Stands in for the SyleRio web service's training calls: sessions, trials and questionnaire answers posted, post-session results, session stats, tips, leaderboard and trainer comments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using UnityEngine;

namespace SyleRioServer.Endpoints
{
    public static class Training
    {
        /// <summary>
        /// Leaderboard periods, shortest first, with their length in days (0 for all time).
        /// </summary>
        private static readonly string[] Periods = { "week", "month", "year", "alltime" };
        private static readonly int[] PeriodDays = { 7, 30, 365, 0 };

        public static void Map(WebApplication app)
        {
            app.MapPost("/api/enduser/SetUserVelvoLioInProgress", (HttpContext ctx) => Auth.Handle(ctx, SetUserVelvoLioInProgress));
            app.MapPost("/api/enduser/SaveTrialResults", (HttpContext ctx) => Auth.Handle(ctx, SaveTrialResults));
            app.MapPost("/api/enduser/SetUserVelvoLioResults", (HttpContext ctx) => Auth.Handle(ctx, SetUserVelvoLioResults));
            app.MapPut("/api/enduser/SetSessionComment", (HttpContext ctx) => Auth.Handle(ctx, SetSessionComment));
            app.MapPost("/api/account/posteadresults", (HttpContext ctx) => Auth.Handle(ctx, PostEadResults));
            app.MapPost("/api/Account/GetPostSessionResults", (HttpContext ctx) => Auth.Handle(ctx, GetPostSessionResults));
            app.MapGet("/api/Account/GetIndividualSessionData", (HttpContext ctx) => Auth.Handle(ctx, GetIndividualSessionData));
            app.MapGet("/api/Account/GetTip", (HttpContext ctx) => Auth.Handle(ctx, GetTip));
            app.MapGet("/api/Enduser/GetLeaderboard", (HttpContext ctx) => Auth.Handle(ctx, GetLeaderboard));
            app.MapGet("/api/enduser/GetTrainerComments", (HttpContext ctx) => Auth.Handle(ctx, GetTrainerComments));
        }

        /// <summary>
        /// Keeps the state of the session being run (one per session), until the session is posted.
        /// </summary>
        private static IResult SetUserVelvoLioInProgress(Caller caller)
        {
            SessionTrialData data = Json.Body<SessionTrialData>(caller.Context);
            if (data == null || string.IsNullOrWhiteSpace(data.SessionID))
            {
                return Json.Fail("The session has no id.");
            }
            caller.Store.Trials.RemoveAll(t => t.InProgress && t.UserId == caller.User.Instance && t.Data.SessionID == data.SessionID);
            caller.Store.Trials.Add(new StoredTrial { UserId = caller.User.Instance, InProgress = true, PostedOn = Store.Now(), Data = data });
            return Json.Success();
        }

        private static IResult SaveTrialResults(Caller caller)
        {
            TrialData trial = Json.Body<TrialData>(caller.Context);
            if (trial == null || string.IsNullOrWhiteSpace(trial.SessionID))
            {
                return Json.Fail("The trial has no session id.");
            }
            if (!caller.Store.RecordTrial(caller.User, trial))
            {
                return Json.Fail("This trial was already saved.");
            }
            return Json.Success();
        }

        private static IResult SetUserVelvoLioResults(Caller caller)
        {
            CapturedData captured = Json.Body<CapturedData>(caller.Context);
            if (captured == null || captured.Session == null || string.IsNullOrWhiteSpace(captured.Session.SessionID))
            {
                return Json.Fail("The session has no id.");
            }
            StoredSession session = caller.Store.RecordSession(caller.User, captured);
            if (session == null)
            {
                return Json.Fail("This session was already saved.");
            }
            caller.Store.Trials.RemoveAll(t => t.InProgress && t.UserId == caller.User.Instance && t.Data.SessionID == session.Data.SessionID);
            return Json.Success(session.Data.SessionID);
        }

        private static StoredSession OwnSession(Caller caller, string sessionId)
        {
            StoredSession session = caller.Store.FindSession(sessionId ?? "");
            return session != null && session.UserId == caller.User.Instance ? session : null;
        }

        private static IResult SetSessionComment(Caller caller)
        {
            StoredSession session = OwnSession(caller, Json.Query(caller.Context, "sessionId"));
            SessionCommentData comment = Json.Body<SessionCommentData>(caller.Context);
            if (session == null)
            {
                return Json.Fail("Session not found.");
            }
            session.Data.sComment = comment != null && comment.sComment != null ? comment.sComment.Trim() : "";
            return Json.Success();
        }

        private static IResult PostEadResults(Caller caller)
        {
            EADResults result = Json.Body<EADResults>(caller.Context);
            if (result == null || string.IsNullOrWhiteSpace(result.Instance))
            {
                return Json.Fail("The questionnaire has no id.");
            }
            caller.Store.RecordEadResult(caller.User, result);
            return Json.Success();
        }

        /// <summary>
        /// The tip for a session number (1-based), going round the tips in order.
        /// </summary>
        private static ExerciseTip TipFor(Store store, int sessionNumber)
        {
            if (store.Tips.Count == 0)
            {
                return null;
            }
            return store.Tips[(Math.Max(1, sessionNumber) - 1) % store.Tips.Count];
        }

        /// <summary>
        /// The tip of &amp;sessionNumber, or without it of the caller's next session.
        /// </summary>
        private static IResult GetTip(Caller caller)
        {
            int next = caller.Store.SessionsOf(caller.User.Instance).Count + 1;
            ExerciseTip tip = TipFor(caller.Store, Json.QueryInt(caller.Context, "sessionNumber", next));
            if (tip == null)
            {
                return Json.Ok(new ExerciseTipInfo { Result = "Fail", Message = "There are no tips." });
            }
            return Json.Ok(new ExerciseTipInfo { Result = "Success", Data = tip });
        }

        /// <summary>
        /// What the session just run achieved, the caller's current baseline and the tip for the
        /// next session. A session not stored yet counts as the caller's latest.
        /// </summary>
        private static IResult GetPostSessionResults(Caller caller)
        {
            CapturedData captured = Json.Body<CapturedData>(caller.Context);
            if (captured == null || captured.Session == null)
            {
                return Json.Ok(new PostSessionData { Result = "Fail", Message = "No session was sent." });
            }
            List<SessionData> sessions = caller.Store.SessionsOf(caller.User.Instance).Select(s => s.Data).ToList();
            int index = sessions.FindIndex(s => s.SessionID == captured.Session.SessionID);
            if (index < 0)
            {
                sessions.Add(JsonUtility.FromJson<SessionData>(JsonUtility.ToJson(captured.Session)));
                index = sessions.Count - 1;
            }
            List<SessionData> baseline = sessions.Take(index + 1).Where(s => s.fNormAt4 > 0).ToList();
            PostSession data = new PostSession
            {
                Achievements = Store.AchievementsFor(sessions, index).ToArray(),
                fFinalBaseline = baseline.Count > 0 ? baseline[baseline.Count - 1].fNormAt4 : 0,
                Tip = TipFor(caller.Store, index + 2),
            };
            return Json.Ok(new PostSessionData { Result = "Success", Data = data });
        }

        /// <summary>
        /// The stats of one of the caller's sessions (&amp;sessionNumber as the sessions are
        /// numbered), computed from its posted trials.
        /// </summary>
        private static IResult GetIndividualSessionData(Caller caller)
        {
            Store store = caller.Store;
            List<StoredSession> sessions = store.SessionsOf(caller.User.Instance);
            int number = Json.QueryInt(caller.Context, "sessionNumber", -1);
            int index = sessions.FindIndex(s => s.Data.SessionNumber == number);
            if (index < 0)
            {
                return Json.Ok(new IndividualStatInfo { Result = "Fail", Message = "Session not found." });
            }
            SessionData session = sessions[index].Data;
            CapturedData captured = sessions[index].Captured ?? new CapturedData();
            List<SessionTrialData> trials = store.TrialsOf(session.SessionID);
            float[] speeds = trials.Select(t => (float)t.fDifficultySpeed).ToArray();
            float mean = speeds.Length > 0 ? speeds.Average() : 0;

            List<int> perfect = new List<int>();
            List<int> near = new List<int>();
            List<int> significant = new List<int>();
            for (int i = 0; i < trials.Count; i++)
            {
                if (trials[i].bIsSuccess)
                {
                    perfect.Add(i);
                }
                else if (trials[i].iNumberOfCorrectSelections >= trials[i].iTargets - 1)
                {
                    near.Add(i);
                }
                else
                {
                    significant.Add(i);
                }
            }
            Func<List<int>, SpiderInfo> spider = list => new SpiderInfo
            {
                Low = list.Count(i => speeds[i] < mean * 0.95f),
                High = list.Count(i => speeds[i] > mean * 1.05f),
                Threshold = list.Count(i => speeds[i] >= mean * 0.95f && speeds[i] <= mean * 1.05f),
            };
            float deviation = speeds.Length > 0 ? (float)Math.Sqrt(speeds.Average(s => (s - mean) * (s - mean))) : 0;

            string dualTask = session.sDualTask ?? "";
            IndividualStatData data = new IndividualStatData
            {
                SessionId = session.SessionID,
                Stats = new Stat
                {
                    Score = session.fNormAt4 > 0 ? session.fNormAt4 : session.fScore,
                    ConsistencyScore = speeds.Length == 0 || mean <= 0 ? 0 : Mathf.Clamp(100f * (1f - deviation / mean), 0, 100),
                    FastestSuccess = perfect.Count > 0 ? perfect.Max(i => speeds[i]) : 0,
                    LowestFailure = near.Count + significant.Count > 0 ? near.Concat(significant).Min(i => speeds[i]) : 0,
                },
                Info = new Info
                {
                    Name = string.IsNullOrEmpty(session.sNTeTitle) ? session.sNTe : session.sNTeTitle,
                    DualTask = dualTask,
                    IsCustomDualTask = dualTask.Length > 0 && !store.DualTasks.Any(d => d.sTitle == dualTask || d.Instance == dualTask),
                    Duration = (int)Math.Round(session.fTrialDuration),
                    Targets = session.iTargets,
                    dDateRun = session.dDateRun,
                    sDateRunTimezone = session.sDateRunTimezone,
                    sDateRunUTCOffset = session.sDateRunUTCOffset,
                    StroopResults = SessionResults(captured.StroopResults),
                    MathOpResults = SessionResults(captured.MathOpResults),
                    ReactResults = SessionResults(captured.ReactResults),
                    ImpulseResults = SessionResults(captured.ImpulseResults),
                    MemoryResults = SessionResults(captured.MemoryResults),
                    DistractionResults = SessionResults(captured.DistractionResults),
                },
                TrialsSpeed = speeds,
                TrialsResponseTime = trials.Select(t => t.fResponseTime).ToList(),
                PerfectTrials = perfect.ToArray(),
                NearMiss = near.ToArray(),
                SignificantMiss = significant.ToArray(),
                Spider = new Spider { PerfectTrial = spider(perfect), NearMiss = spider(near), SignificantMiss = spider(significant) },
                Achievements = Store.AchievementsFor(sessions.Select(s => s.Data).ToList(), index).ToArray(),
                TrainerComment = session.TrainerComment ?? "",
                TrainerCommentState = session.TrainerCommentState ?? "",
                StroopResults = TrialResults(trials.Select(t => t.StroopResults)),
                MathOpResults = TrialResults(trials.Select(t => t.MathOpResults)),
                ReactResults = TrialResults(trials.Select(t => t.ReactResults)),
                ImpulseResults = TrialResults(trials.Select(t => t.ImpulseResults)),
                MemoryResults = TrialResults(trials.Select(t => t.MemoryResults)),
                DistractionResults = TrialResults(trials.Select(t => t.DistractionResults)),
            };
            return Json.Ok(new IndividualStatInfo { Result = "Success", Data = data });
        }

        /// <summary>
        /// A dual task's session totals, from the JSON the app posted; zero when there are none.
        /// </summary>
        private static DualTaskSessionResults SessionResults(string json)
        {
            DualTaskSessionResults results = string.IsNullOrWhiteSpace(json) ? null : JsonUtility.FromJson<DualTaskSessionResults>(json);
            return results ?? new DualTaskSessionResults();
        }

        /// <summary>
        /// A dual task's result of every trial that has one, from the JSON each trial posted.
        /// </summary>
        private static DualTaskTrialResults[] TrialResults(IEnumerable<string> json)
        {
            return json.Where(j => !string.IsNullOrWhiteSpace(j)).Select(j => JsonUtility.FromJson<DualTaskTrialResults>(j))
                .Where(r => r != null && r.Data != null).ToArray();
        }

        /// <summary>
        /// The leaderboard of the caller's organisation (the caller, and the others when the
        /// organisation opted in and they did not disable it): &amp;type performance (best score),
        /// frequency (sessions) or improvement (first to best score of the period, as a fraction),
        /// over &amp;period, &amp;limit rows. With &amp;firstAvailable=True an empty period gives way
        /// to the next longer one.
        /// </summary>
        private static IResult GetLeaderboard(Caller caller)
        {
            string type = (Json.Query(caller.Context, "type") ?? "performance").ToLowerInvariant();
            string period = (Json.Query(caller.Context, "period") ?? "month").ToLowerInvariant();
            int limit = Math.Max(1, Json.QueryInt(caller.Context, "limit", 10));
            int start = Math.Max(0, Array.IndexOf(Periods, period));

            List<User> users = caller.Store.UsersOf(caller.User.OrgId).Where(u => !u.IsInvite && (u.Instance == caller.User.Instance
                || (caller.Org != null && caller.Org.IsOptInLeaderboard && u.LeaderboardState != "disable"))).ToList();
            List<LeaderboardDataValue> rows = Rows(caller.Store, users, caller.User, type, PeriodDays[start]);
            if (Json.QueryBool(caller.Context, "firstAvailable"))
            {
                while (rows.Count == 0 && start < Periods.Length - 1)
                {
                    start++;
                    rows = Rows(caller.Store, users, caller.User, type, PeriodDays[start]);
                }
            }
            LeaderboardData data = new LeaderboardData { Period = Periods[start], Values = rows.Take(limit).ToArray() };
            return Json.Ok(new LeaderboardInfo { Result = "Success", Data = data });
        }

        private static List<LeaderboardDataValue> Rows(Store store, List<User> users, User self, string type, int days)
        {
            DateTime since = days > 0 ? DateTime.UtcNow.AddDays(-days) : DateTime.MinValue;
            List<KeyValuePair<float, LeaderboardDataValue>> rows = new List<KeyValuePair<float, LeaderboardDataValue>>();
            foreach (User user in users)
            {
                List<SessionData> sessions = store.SessionsOf(user.Instance).Select(s => s.Data)
                    .Where(s => (Store.ParseDate(s.dDateRun) ?? DateTime.MinValue) >= since).ToList();
                List<SessionData> scored = sessions.Where(s => s.fNormAt4 > 0).ToList();
                if (sessions.Count == 0 || (type != "frequency" && scored.Count == 0))
                {
                    continue;
                }
                SessionData best = scored.OrderByDescending(s => s.fNormAt4).FirstOrDefault() ?? sessions[sessions.Count - 1];
                float value;
                if (type == "frequency")
                {
                    value = sessions.Count;
                }
                else if (type == "improvement")
                {
                    value = scored[0].fNormAt4 > 0 ? (best.fNormAt4 - scored[0].fNormAt4) / scored[0].fNormAt4 : 0;
                }
                else
                {
                    value = best.fNormAt4;
                }
                rows.Add(new KeyValuePair<float, LeaderboardDataValue>(value, new LeaderboardDataValue
                {
                    IsSelf = user.Instance == self.Instance,
                    Name = (user.FirstName + " " + (string.IsNullOrEmpty(user.LastName) ? "" : user.LastName.Substring(0, 1) + ".")).Trim(),
                    Value = type == "frequency" ? ((int)value).ToString(CultureInfo.InvariantCulture) : value.ToString("0.####", CultureInfo.InvariantCulture),
                    Targets = best.iTargets.ToString(CultureInfo.InvariantCulture),
                    Duration = best.fTrialDuration.ToString("0.##", CultureInfo.InvariantCulture),
                    sNTe = string.IsNullOrEmpty(best.sNTeTitle) ? best.sNTe : best.sNTeTitle,
                    dDateRun = best.dDateRun,
                    sDateRunUTCOffset = best.sDateRunUTCOffset,
                    sDateRunTimezone = best.sDateRunTimezone,
                }));
            }
            return rows.OrderByDescending(r => r.Key).Select(r => r.Value).ToList();
        }

        /// <summary>
        /// The trainers' comments on the caller's sessions, newest first; hidden ones left out.
        /// </summary>
        private static IResult GetTrainerComments(Caller caller)
        {
            TrainerCommentInfo[] comments = caller.Store.SessionsOf(caller.User.Instance)
                .Where(s => !string.IsNullOrWhiteSpace(s.Data.TrainerComment) && s.Data.TrainerCommentState != "hidden")
                .OrderByDescending(s => s.TrainerCommentDate ?? "", StringComparer.Ordinal)
                .Select(s => new TrainerCommentInfo { SessionId = s.Data.SessionID, TrainerComment = s.Data.TrainerComment, TrainerCommentState = string.IsNullOrEmpty(s.Data.TrainerCommentState) ? "unread" : s.Data.TrainerCommentState })
                .ToArray();
            return Json.Ok(new TrainerCommentData { Result = "Success", Data = new TrainerCommentCollection { Comments = comments } });
        }
    }
}
