// Stands in for the SyleRio web service's account calls: the signed-in user's data, settings, onboarding, sub-accounts and program position.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using SyleRio.Onboarding;

namespace SyleRioServer.Endpoints
{
    public static class Account
    {
        public static void Map(WebApplication app)
        {
            app.MapGet("/api/Account/GetUserInfo", (HttpContext ctx) => Auth.Handle(ctx, c => Json.Ok(new AllUserInfo { Result = "Success", Data = UserInfoOf(c.Store, c.User) })));
            app.MapGet("/api/Account/GetOpenTrainingPrograms", (HttpContext ctx) => Auth.Handle(ctx, GetOpenTrainingPrograms));
            app.MapGet("/api/Account/GetDynamicSequences", (HttpContext ctx) => Auth.Handle(ctx, c => Json.Ok(new DynamicSequenceInfo { Result = "Success" })));
            app.MapGet("/api/Account/GetUserPrograms", (HttpContext ctx) => Auth.Handle(ctx, c => Json.Ok(new UserProgramInfo { Result = "Success", Data = ProgramInfoOf(c.Store, c.User) })));
            app.MapGet("/api/Account/GetCurrentUserProgram", (HttpContext ctx) => Auth.Handle(ctx, c => Json.Ok(NextSessionOf(c.Store, c.User, new List<string>()))));
            app.MapGet("/api/account/GetEAD", (HttpContext ctx) => Auth.Handle(ctx, GetEAD));
            app.MapGet("/api/EndUser/GetUserVelvoLioResults", (HttpContext ctx) => Auth.Handle(ctx, GetUserVelvoLioResults));
            app.MapGet("/api/EndUser/GetAllEADResults", (HttpContext ctx) => Auth.Handle(ctx, GetAllEADResults));
            app.MapGet("/api/Account/GetAnalytics", (HttpContext ctx) => Auth.Handle(ctx, c => Json.Ok(new AllUserStats { Result = "Success", Data = StatsOf(c.Store, c.User) })));

            app.MapDelete("/api/account/ClearActivity", (HttpContext ctx) => Auth.Handle(ctx, ClearActivity));
            app.MapPut("/api/account/RefreshActivity", (HttpContext ctx) => Auth.Handle(ctx, c => Json.Ok(new GenericIntResponse { Result = "Success", Data = ActiveLogins(c.Store, c.User.OrgId) })));
            app.MapPut("/api/admin/UpdateMaxConcurrentLoginsExceeded", (HttpContext ctx) => Auth.HandleAdmin(ctx, c => Json.Ok(new GenericBoolResponse
            {
                Result = "Success",
                Data = c.Org != null && c.Org.MaxConcurrentLogins > 0 && ActiveLogins(c.Store, c.User.OrgId) > c.Org.MaxConcurrentLogins,
            })));
            app.MapPost("/api/Coach/PAPSSOLoginAsync", (HttpContext ctx) => Auth.Handle(ctx, PAPSSOLogin));

            app.MapPut("/api/Account/PutUserInfo", (HttpContext ctx) => Auth.Handle(ctx, PutUserInfo));
            app.MapPut("/api/Account/updatepassword", (HttpContext ctx) => Auth.Handle(ctx, UpdatePassword));
            app.MapPut("/api/account/AcceptTerms", (HttpContext ctx) => Auth.Handle(ctx, c =>
            {
                c.User.AcceptedTerms = Json.QueryBool(ctx, "value");
                return Json.Success();
            }));
            app.MapPut("/api/Enduser/SetAdvancedTrainingPreference", (HttpContext ctx) => Auth.Handle(ctx, SetAdvancedTrainingPreference));
            app.MapPut("/api/Enduser/SetAlternativeTrainingPhase", (HttpContext ctx) => Auth.Handle(ctx, SetAlternativeTrainingPhase));
            app.MapPut("/api/account/SetVoiceRecognitionState", (HttpContext ctx) => Auth.Handle(ctx, c =>
            {
                c.User.IsVoiceRecognitionEnabled = Json.QueryBool(ctx, "state");
                return Json.Success();
            }));
            app.MapPut("/api/account/SetLeaderboardState", (HttpContext ctx) => Auth.Handle(ctx, c =>
            {
                string state = Json.Query(ctx, "state") ?? "";
                if (state != "" && state != "hide" && state != "show_collapse" && state != "show_expand" && state != "disable")
                {
                    return Json.Fail("Unknown leaderboard state.");
                }
                c.User.LeaderboardState = state;
                return Json.Success();
            }));
            app.MapPut("/api/account/SetTargetSetting", (HttpContext ctx) => Auth.Handle(ctx, SetTargetSetting));
            app.MapPut("/api/account/SetDashboardMode", (HttpContext ctx) => Auth.Handle(ctx, SetDashboardMode));
            app.MapPut("/api/Account/PutUserRenderingSettings", (HttpContext ctx) => Auth.Handle(ctx, c =>
            {
                PutUserRenderingSettings body = Json.Body<PutUserRenderingSettings>(ctx);
                if (body == null)
                {
                    return Json.Fail("There was an error while saving your settings.");
                }
                c.User.AnaglyphPreset = body.AnaglyphPreset;
                return Json.Success();
            }));
            app.MapPost("/api/Account/SetOnboardingSequenceAsSeen", (HttpContext ctx) => Auth.Handle(ctx, c =>
            {
                string sequenceId = Json.Query(ctx, "sequenceId");
                if (string.IsNullOrEmpty(sequenceId))
                {
                    return Json.Ok(new OnboardingData { Result = "Fail", Message = "No sequence given." });
                }
                if (!c.User.SeenSequences.Contains(sequenceId))
                {
                    c.User.SeenSequences.Add(sequenceId);
                }
                return Json.Ok(new OnboardingData { Result = "Success", Data = new OnboardingSequences { Sequences = new Sequence[0] } });
            }));
            app.MapPost("/api/Account/ClearAllOnboardingSequences", (HttpContext ctx) => Auth.Handle(ctx, c =>
            {
                c.User.SeenSequences.Clear();
                return Json.Ok(new OnboardingData { Result = "Success", Data = new OnboardingSequences { Sequences = new Sequence[0] } });
            }));
            app.MapPost("/api/Account/SetWeeklyGoalTotal", (HttpContext ctx) => Auth.Handle(ctx, c =>
            {
                int total = Json.QueryInt(ctx, "weeklyGoalTotal", -1);
                if (total < 0)
                {
                    return Json.Fail("The weekly goal must be a number of sessions.");
                }
                c.User.WeeklyGoalTotal = total;
                return Json.Success(total.ToString());
            }));
            app.MapPut("/api/Account/SetLicenseStatus", (HttpContext ctx) => Auth.Handle(ctx, c =>
            {
                PutSetLicenseStatus body = Json.Body<PutSetLicenseStatus>(ctx);
                if (body == null)
                {
                    return Json.Fail("No licence status given.");
                }
                c.User.IsAutoRenew = body.IsAutoRenew;
                c.User.CancelReason = body.IsAutoRenew ? null : body.Reason;
                c.User.CancelFeedback = body.IsAutoRenew ? null : body.Feedback;
                return Json.Success();
            }));

            app.MapPost("/api/Account/InviteSubAccounts", (HttpContext ctx) => Auth.Handle(ctx, InviteSubAccounts));
            app.MapPost("/api/Account/SetSubAccountAutoRenew", (HttpContext ctx) => Auth.Handle(ctx, c =>
            {
                SubAccountData sub = c.User.SubAccountsActive.FirstOrDefault(a => SameEmail(a.Email, Json.Query(ctx, "email")));
                if (sub == null)
                {
                    return Json.Fail("This sub-account was not found.");
                }
                sub.IsAutoRenew = Json.QueryBool(ctx, "isAutoRenew");
                return Json.Success();
            }));
            app.MapPost("/api/Account/ResendSubAccountInvitation", (HttpContext ctx) => Auth.Handle(ctx, c =>
            {
                bool pending = c.User.SubAccountsPending.Any(a => SameEmail(a.Email, Json.Query(ctx, "email")));
                return pending ? Json.Success() : Json.Fail("No pending invitation for this e-mail.");
            }));
            app.MapPost("/api/Account/DeleteSubAccountInvitation", (HttpContext ctx) => Auth.Handle(ctx, c =>
            {
                int removed = c.User.SubAccountsPending.RemoveAll(a => SameEmail(a.Email, Json.Query(ctx, "email")));
                return removed > 0 ? Json.Success() : Json.Fail("No pending invitation for this e-mail.");
            }));
            app.MapPost("/api/Account/SetSubAccountReminderAsSeen", (HttpContext ctx) => Auth.Handle(ctx, c =>
            {
                c.User.SubAccountReminderCount++;
                return Json.Success();
            }));

            app.MapPut("/api/enduser/SetTrainerCommentAsRead", (HttpContext ctx) => Auth.Handle(ctx, c =>
            {
                StoredSession session = c.Store.FindSession(Json.Query(ctx, "sessionId"));
                if (session == null || session.UserId != c.User.Instance)
                {
                    return Json.Fail("Session not found.");
                }
                if (!string.IsNullOrEmpty(session.Data.TrainerComment))
                {
                    session.Data.TrainerCommentState = "read";
                }
                return Json.Success();
            }));
            app.MapPost("/api/EndUser/SetUserVelvoLioSessionEncrypted", (HttpContext ctx) => Auth.Handle(ctx, SetSessionEncrypted));
        }

        private static bool SameEmail(string a, string b)
        {
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The account as Account/GetUserInfo answers it.
        /// </summary>
        public static UserInfo UserInfoOf(Store store, User user)
        {
            Org org = store.FindOrg(user.OrgId) ?? new Org();
            Group group = store.FindGroup(user.GroupId);
            StoredNTp ntp = store.CurrentProgram(user);
            return new UserInfo
            {
                Instance = user.Instance,
                sEmail = user.Email,
                sFirstName = user.FirstName,
                sLastName = user.LastName,
                sOrgId = user.OrgId,
                CreatedOn = user.RegDate,
                IsolatedMediaURL = "",
                OrgLogoUrl = org.LogoUrl ?? "",
                bCurStatus = user.CurStatus,
                LicenseIsAutoRenew = user.IsAutoRenew,
                LicenseTerminationDate = user.LicenseTerminationDate ?? "",
                IsExternal = Store.UserTypeOf(user) == "external",
                IsB2C = user.IsB2C,
                bAcceptedTerms = user.AcceptedTerms,
                ForceChangePassword = user.ForceChangePassword,
                AdvancedAdmin = user.AdvancedAdmin,
                OrgIsAdvanced = org.IsAdvanced,
                IsAbleToAddEndusers = user.IsAbleToAddEndusers,
                UserPackage = user.Package ?? new UserPackageInfo(),
                PackageUpgradeURL = user.PackageUpgradeURL ?? "",
                SubAccountInfo = new SubAccountInfo
                {
                    Active = user.SubAccountsActive,
                    Pending = user.SubAccountsPending,
                    UnassignedAccounts = Math.Max(0, user.SubAccountSeats - user.SubAccountsActive.Count - user.SubAccountsPending.Count),
                    SubAccountReminderCount = user.SubAccountReminderCount,
                },
                DualTaskOptions = store.DualTasks,
                ExerciseTargetSettingOptions = store.TargetSettings,
                UserTargetSettingOptions = store.TargetSettings,
                UserTargetSetting = user.UserTargetSetting ?? "",
                OrgTargetSetting = org.TargetSetting ?? "",
                AdvancedTrainingPreference = user.AdvancedTrainingPreference ?? new AdvancedTrainingPreference
                {
                    Varied = new AdvancedTrainingPreferenceData { Exclude = new List<AdvancedTrainingExcludedItem>() },
                    DualTask = new AdvancedTrainingPreferenceData { Exclude = new List<AdvancedTrainingExcludedItem>() },
                },
                HasAdvancedTrainingPreference = user.HasAdvancedTrainingPreference,
                AnaglyphPreset = user.AnaglyphPreset ?? "",
                IsVoiceRecognitionEnabled = user.IsVoiceRecognitionEnabled,
                DashboardMode = new DashboardModeInfo { organization = user.DashboardModeOrganization ?? "", enduser = user.DashboardModeEnduser ?? "" },
                LeaderboardState = user.LeaderboardState ?? "",
                CalvalorBusinessSiteAddress = store.BusinessAddresses.Where(a => a.UserId == user.Instance).Select(a => a.Address).FirstOrDefault() ?? "",
                CoachReferralLink = store.ReferralLink(user),
                LastSessionDate = store.LastSessionDate(user.Instance) ?? "",
                FirstLoginDate = user.FirstLoginDate ?? "",
                SessionNumber = store.SessionsOf(user.Instance).Count,
                sCurrentNTp = ntp != null ? ntp.Item.Instance : "",
                iCurNTp = Math.Max(1, user.iCurNTp),
                GroupId = user.GroupId ?? "",
                GroupName = group != null ? group.Name : "",
                fInitialBaseline = store.InitialBaseline(user.Instance),
                WeeklyGoalCurrent = SessionsThisWeek(store, user),
                WeeklyGoalTotal = user.WeeklyGoalTotal,
                WeeklyGoalStreak = WeeklyGoalStreak(store, user),
                WeeklyGoalStreakDate = WeeklyGoalStreakDate(store, user),
                Gender = user.Gender ?? "",
                DOB = user.DOB ?? "",
                Purpose = user.Purpose ?? "",
                Cognition = user.Cognition ?? "",
                UserGuideURL = org.UserGuide ?? "",
            };
        }

        private static DateTime WeekStart(DateTime day)
        {
            int offset = ((int)day.DayOfWeek + 6) % 7;
            return day.Date.AddDays(-offset);
        }

        private static int SessionsInWeek(Store store, User user, DateTime weekStart)
        {
            return store.SessionsOf(user.Instance).Count(s =>
            {
                DateTime? run = Store.ParseDate(s.Data.dDateRun);
                return run.HasValue && run.Value >= weekStart && run.Value < weekStart.AddDays(7);
            });
        }

        private static int SessionsThisWeek(Store store, User user)
        {
            return SessionsInWeek(store, user, WeekStart(DateTime.UtcNow));
        }

        /// <summary>
        /// Weeks in a row, before this one, in which the weekly goal was met.
        /// </summary>
        private static int WeeklyGoalStreak(Store store, User user)
        {
            if (user.WeeklyGoalTotal <= 0)
            {
                return 0;
            }
            int streak = 0;
            DateTime week = WeekStart(DateTime.UtcNow).AddDays(-7);
            while (SessionsInWeek(store, user, week) >= user.WeeklyGoalTotal)
            {
                streak++;
                week = week.AddDays(-7);
            }
            return streak + (SessionsThisWeek(store, user) >= user.WeeklyGoalTotal ? 1 : 0);
        }

        /// <summary>
        /// When the weekly goal was last met: the last session of the latest week that met it
        /// (this week or the one before), or "" without a streak.
        /// </summary>
        private static string WeeklyGoalStreakDate(Store store, User user)
        {
            if (WeeklyGoalStreak(store, user) == 0)
            {
                return "";
            }
            DateTime week = WeekStart(DateTime.UtcNow);
            if (SessionsInWeek(store, user, week) < user.WeeklyGoalTotal)
            {
                week = week.AddDays(-7);
            }
            DateTime last = store.SessionsOf(user.Instance).Select(s => Store.ParseDate(s.Data.dDateRun))
                .Where(d => d.HasValue && d.Value >= week && d.Value < week.AddDays(7)).Max(d => d.Value);
            return Store.ToApiDate(last);
        }

        private static IResult GetOpenTrainingPrograms(Caller c)
        {
            List<StoredNTe> ntes = c.Store.NTesOf(c.User.OrgId).Where(n => n.Item.bDeleted != "true" && !n.Item.IsHiddenInBuilder).ToList();
            return Json.Ok(new OpenTrainingInfo
            {
                Result = "Success",
                Data = new OpenTrainingData
                {
                    DefaultExercises = ntes.Where(n => string.IsNullOrEmpty(n.OrgId)).Select(n => (NTe)n.Item).ToArray(),
                    CustomExercises = ntes.Where(n => !string.IsNullOrEmpty(n.OrgId)).Select(n => (NTe)n.Item).ToArray(),
                    Organization = new OpenTrainingCustomInput[0],
                },
            });
        }

        /// <summary>
        /// The user's program queue with the progress in each program and phase.
        /// </summary>
        public static ProgramInfo ProgramInfoOf(Store store, User user)
        {
            StoredNTp current = store.CurrentProgram(user);
            int curIndex = Math.Max(1, user.iCurNTp);
            ProgramInfo info = new ProgramInfo
            {
                sCurrentNTp = current != null ? current.Item.Instance : "",
                iCurNTp = curIndex,
                Programs = new List<Program>(),
            };
            for (int i = 0; i < user.Programs.Count; i++)
            {
                StoredNTp ntp = store.FindNTp(user.Programs[i]);
                if (ntp == null)
                {
                    continue;
                }
                int total = store.ProgramSessionCount(ntp);
                int done = i + 1 < curIndex ? total : (i + 1 == curIndex ? Math.Min(total, user.ProgramSessionsDone) : 0);
                Program program = new Program
                {
                    iSequence = i + 1,
                    Instance = ntp.Item.Instance,
                    sTitle = ntp.Item.sTitle,
                    sSDesc = ntp.Item.sLDesc,
                    sLDesc = ntp.Item.sLDesc,
                    sIconPath = "",
                    iNumSessions = total,
                    fPercentage = total > 0 ? done * 100f / total : 0f,
                    Phases = new List<Phase>(),
                };
                int before = 0;
                foreach (StoredPhase phase in store.PhasesOfProgram(ntp))
                {
                    int phaseTotal = (phase.Item.SessionGroups ?? new GetOrgProgramsResponseNTPPhGroups[0]).Sum(g => g.NumSessions);
                    program.Phases.Add(new Phase
                    {
                        iSequence = program.Phases.Count + 1,
                        Instance = phase.Item.Instance,
                        sTitle = phase.Item.sTitle,
                        sSDesc = phase.Item.sLDesc,
                        sLDesc = phase.Item.sLDesc,
                        sIconPath = "",
                        iSessionsTotal = phaseTotal,
                        iSessionsComplete = Math.Max(0, Math.Min(phaseTotal, done - before)),
                        SessionGroups = (phase.Item.SessionGroups ?? new GetOrgProgramsResponseNTPPhGroups[0]).Select(g => new SessionGroup()).ToArray(),
                    });
                    before += phaseTotal;
                }
                program.iNumPhases = program.Phases.Count;
                info.Programs.Add(program);
            }
            return info;
        }

        /// <summary>
        /// The user's next session: where the session count stands in the current program, with
        /// the exercises its session group offers. Phases in excluded (and those the user asked
        /// never to be offered) are passed over.
        /// </summary>
        public static NextSessionInfo NextSessionOf(Store store, User user, List<string> excluded)
        {
            Org org = store.FindOrg(user.OrgId) ?? new Org();
            StoredNTp ntp = store.CurrentProgram(user);
            if (ntp == null)
            {
                return new NextSessionInfo { Result = "Fail", Message = "No program is assigned to this user.", Data = new CurrentSessionInfo() };
            }

            List<StoredPhase> phases = store.PhasesOfProgram(ntp);
            int done = user.ProgramSessionsDone;
            int phaseIndex = -1;
            int groupIndex = -1;
            int inPhase = 0;
            for (int p = 0; p < phases.Count && phaseIndex < 0; p++)
            {
                GetOrgProgramsResponseNTPPhGroups[] groups = (phases[p].Item.SessionGroups ?? new GetOrgProgramsResponseNTPPhGroups[0]).OrderBy(g => g.Seq).ToArray();
                int phaseStart = done;
                for (int g = 0; g < groups.Length; g++)
                {
                    if (done < groups[g].NumSessions)
                    {
                        phaseIndex = p;
                        groupIndex = g;
                        inPhase = groups.Take(g).Sum(x => x.NumSessions) + done;
                        break;
                    }
                    done -= groups[g].NumSessions;
                }
            }
            if (phaseIndex < 0 && phases.Count > 0)
            {
                // Past the end of the last program: its last group repeats.
                phaseIndex = phases.Count - 1;
                groupIndex = Math.Max(0, (phases[phaseIndex].Item.SessionGroups ?? new GetOrgProgramsResponseNTPPhGroups[0]).Length - 1);
                inPhase = Math.Max(0, (phases[phaseIndex].Item.SessionGroups ?? new GetOrgProgramsResponseNTPPhGroups[0]).Sum(g => g.NumSessions) - 1);
            }
            List<string> skip = excluded.Concat(user.ExcludedPhases).ToList();
            // With dual tasks turned off in the advanced-training preference, dual-task phases are
            // passed over as well.
            bool isDualTaskOff = user.AdvancedTrainingPreference != null && user.AdvancedTrainingPreference.DualTask != null && user.AdvancedTrainingPreference.DualTask.IsDisable;
            int start = phaseIndex;
            while (phaseIndex >= 0 && (skip.Contains(phases[phaseIndex].Item.Instance) || (isDualTaskOff && IsDualTaskPhase(store, phases[phaseIndex]))))
            {
                phaseIndex = (phaseIndex + 1) % phases.Count;
                groupIndex = 0;
                inPhase = 0;
                if (phaseIndex == start)
                {
                    break;
                }
            }
            if (phaseIndex < 0)
            {
                return new NextSessionInfo { Result = "Fail", Message = "The program has no sessions.", Data = new CurrentSessionInfo() };
            }

            StoredPhase phase = phases[phaseIndex];
            GetOrgProgramsResponseNTPPhGroups[] phaseGroups = (phase.Item.SessionGroups ?? new GetOrgProgramsResponseNTPPhGroups[0]).OrderBy(g => g.Seq).ToArray();
            GetOrgProgramsResponseNTPPhGroups group = phaseGroups.Length > 0 ? phaseGroups[Math.Min(groupIndex, phaseGroups.Length - 1)] : new GetOrgProgramsResponseNTPPhGroups();
            NTe[] options = new[] { group.Option1, group.Option2, group.Option3 }
                .Where(o => !string.IsNullOrEmpty(o))
                .Select(o => store.FindNTe(o))
                .Where(n => n != null)
                .Select(n => (NTe)n.Item)
                .ToArray();
            bool isAssessment = store.SessionsOf(user.Instance).Count == 0;

            CurrentProgramInfo program = new CurrentProgramInfo
            {
                // Programs keep no questionnaire of their own: the group's are given with the
                // group below, so the client does not ask them twice.
                sEADId = "",
                sEADIdPre = "",
                sEADIdPost = "",
                sCurrentNTP = ntp.Item.Instance,
                sCurrentNTPPh = phase.Item.Instance,
                sCurrentNTSG = phase.Item.Instance + "-" + group.Seq,
                iCurrentNTP = Math.Max(1, user.iCurNTp),
                iCurrentNTPPh = phaseIndex + 1,
                iCurrentSession = inPhase + 1,
                iCurrentNTPPhNumSessions = phaseGroups.Sum(g => g.NumSessions),
                sNTPPhTitle = phase.Item.sTitle,
                sNTPPhDesc = phase.Item.sLDesc,
                iNTarg = user.Target > 0 ? user.Target : org.DefaultTarget,
                fNThreshold = user.Threshold > 0 ? user.Threshold : org.DefaultThreshold,
                iNsecs = user.TrialDuration > 0 ? user.TrialDuration : org.DefaultTrialDuration,
                fCurrentBaseline = store.FinalBaseline(user.Instance),
                IsAssessment = isAssessment,
                IsGuidedProgram = user.IsGuidedProgram,
                GuidedProgramStage = "",
                GuidedProgramPhaseType = IsDualTaskPhase(store, phase) ? "dual_task" : "",
                TargetSetting = string.IsNullOrEmpty(user.UserTargetSetting) ? (org.TargetSetting ?? "") : user.UserTargetSetting,
            };
            CurrentSessionGroup sessionGroup = new CurrentSessionGroup
            {
                sEADId = "",
                sEADIdPre = group.sEADIdPre ?? "",
                sEADIdPost = group.sEADIdPost ?? "",
                sNTPPh = phase.Item.Instance,
                aNTe = options,
            };
            return new NextSessionInfo
            {
                Result = "Success",
                Data = new CurrentSessionInfo { CurrentProgramInfo = program, TimeUntilNextSession = SecondsUntil(user.NextSessionAvailableOn), CurrentSessionGroup = new[] { sessionGroup } },
            };
        }

        /// <summary>
        /// Whole seconds from now to a stored UTC date; 0 when it is empty or past.
        /// </summary>
        private static int SecondsUntil(string date)
        {
            DateTime? until = Store.ParseDate(date);
            return until == null ? 0 : Math.Max(0, (int)Math.Ceiling((until.Value - DateTime.UtcNow).TotalSeconds));
        }

        /// <summary>
        /// A dual-task phase: every session option of its groups runs with a dual task.
        /// </summary>
        private static bool IsDualTaskPhase(Store store, StoredPhase phase)
        {
            List<StoredNTe> options = (phase.Item.SessionGroups ?? new GetOrgProgramsResponseNTPPhGroups[0])
                .SelectMany(g => new[] { g.Option1, g.Option2, g.Option3 })
                .Where(o => !string.IsNullOrEmpty(o)).Select(store.FindNTe).Where(n => n != null).ToList();
            return options.Count > 0 && options.All(n => !string.IsNullOrEmpty(n.Item.sDualTask));
        }

        /// <summary>
        /// account/GetEAD&amp;Instance=&amp;type=none|pre|post: the questionnaire's pages as the pages
        /// shown before (pre) or after (post) a session; none gives both as stored.
        /// </summary>
        private static IResult GetEAD(Caller c)
        {
            StoredEAD ead = c.Store.FindEAD(Json.Query(c.Context, "Instance"));
            if (ead == null || (!string.IsNullOrEmpty(ead.OrgId) && ead.OrgId != c.User.OrgId))
            {
                return Json.Ok(new NextEADInfo { Result = "Fail", Message = "Questionnaire not found." });
            }
            EADItem[] items = (ead.Item.Items ?? new List<EADItem>()).ToArray();
            string type = (Json.Query(c.Context, "type") ?? "none").ToLowerInvariant();
            EAD data = new EAD { Instance = ead.Item.Instance, Title = ead.Item.Title };
            if (type == "pre")
            {
                data.Preitems = items;
            }
            else if (type == "post")
            {
                data.Postitems = items;
            }
            else
            {
                data.Preitems = ead.Preitems ?? items;
                data.Postitems = ead.Postitems;
            }
            return Json.Ok(new NextEADInfo { Result = "Success", Data = data });
        }

        private static IResult GetUserVelvoLioResults(Caller c)
        {
            List<StoredSession> sessions = c.Store.SessionsOf(c.User.Instance);
            StoredSession first = sessions.FirstOrDefault();
            return Json.Ok(new AllSessionsData
            {
                Sessions = sessions.Select(s => s.Data).ToArray(),
                Assessment = first == null ? null : new AssessmentData
                {
                    Speed = (float)first.Data.fDifficultySpeed,
                    Target = first.Data.iTargets,
                    Duration = first.Data.fTrialDuration,
                },
            });
        }

        /// <summary>
        /// Every question the user answered, with its definition from the questionnaires, and per
        /// session the answers given.
        /// </summary>
        private static IResult GetAllEADResults(Caller c)
        {
            List<StoredEadResult> results = c.Store.EadResults.Where(r => r.UserId == c.User.Instance).ToList();
            Dictionary<string, List<EADResultQuestionItem>> bySession = new Dictionary<string, List<EADResultQuestionItem>>();
            Dictionary<string, EADResultQuestion> questions = new Dictionary<string, EADResultQuestion>();
            Dictionary<string, List<float>> numbers = new Dictionary<string, List<float>>();
            foreach (StoredEadResult result in results)
            {
                JObject answers;
                try
                {
                    answers = JObject.Parse(string.IsNullOrEmpty(result.Data.Answers) ? "{}" : result.Data.Answers);
                }
                catch (Newtonsoft.Json.JsonException)
                {
                    continue;
                }
                string sessionId = result.Data.SessionId ?? "";
                if (!bySession.ContainsKey(sessionId))
                {
                    bySession[sessionId] = new List<EADResultQuestionItem>();
                }
                StoredEAD ead = c.Store.FindEAD(result.Data.Instance);
                foreach (JProperty answer in answers.Properties())
                {
                    string value = answer.Value.Type == JTokenType.String ? (string)answer.Value : answer.Value.ToString(Newtonsoft.Json.Formatting.None);
                    bySession[sessionId].RemoveAll(q => q.Instance == answer.Name);
                    bySession[sessionId].Add(new EADResultQuestionItem { Instance = answer.Name, Answer = value });
                    if (!questions.ContainsKey(answer.Name))
                    {
                        questions[answer.Name] = QuestionOf(c.Store, ead, answer.Name);
                        numbers[answer.Name] = new List<float>();
                    }
                    float number;
                    if (float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number))
                    {
                        numbers[answer.Name].Add(number);
                    }
                }
            }
            foreach (KeyValuePair<string, EADResultQuestion> question in questions)
            {
                List<float> values = numbers[question.Key];
                question.Value.IsCalculateAverage = values.Count > 0 && (question.Value.Type ?? "").StartsWith("range");
                question.Value.Average = values.Count > 0 ? values.Average() : 0f;
            }
            return Json.Ok(new AllEadResultData
            {
                Result = "Success",
                Data = new EADResultCollection
                {
                    Questions = questions.Values.ToArray(),
                    Sessions = bySession.Select(s => new EADResultSession { Instance = s.Key, Questions = s.Value.ToArray() }).ToArray(),
                },
            });
        }

        /// <summary>
        /// A question's definition, looked up in the questionnaire the answer came from (or any).
        /// </summary>
        private static EADResultQuestion QuestionOf(Store store, StoredEAD ead, string instance)
        {
            foreach (StoredEAD candidate in (ead != null ? new[] { ead } : new StoredEAD[0]).Concat(store.EADs))
            {
                IEnumerable<EADItem> pages = (candidate.Item.Items ?? new List<EADItem>())
                    .Concat(candidate.Preitems ?? new EADItem[0]).Concat(candidate.Postitems ?? new EADItem[0]);
                foreach (EADItem page in pages)
                {
                    foreach (EADSubItem section in page.Items ?? new List<EADSubItem>())
                    {
                        EADQuestion q = (section.Items ?? new List<EADQuestion>()).FirstOrDefault(x => x.Instance == instance);
                        if (q == null)
                        {
                            continue;
                        }
                        AnswerTemplateKey key = q.AnswerTemplateKey ?? new AnswerTemplateKey();
                        int min;
                        int max;
                        return new EADResultQuestion
                        {
                            Instance = instance,
                            Type = key.Type,
                            Min = key.TryGetMin(out min) ? min : 0,
                            Max = key.TryGetMax(out max) ? max : 0,
                            Items = (key.Items ?? new List<AnswerItem>()).ToArray(),
                            Title = q.Title,
                            TitleShort = q.Title,
                            TitleSecondary = q.TitleSecondary,
                            EadTitle = candidate.Item.Title,
                            Unit = new MultiLanguageText(),
                            UnitShort = new MultiLanguageText(),
                        };
                    }
                }
            }
            return new EADResultQuestion
            {
                Instance = instance,
                Type = "text",
                Items = new AnswerItem[0],
                Title = new MultiLanguageText(instance),
                TitleShort = new MultiLanguageText(instance),
                TitleSecondary = new MultiLanguageText(),
                EadTitle = new MultiLanguageText(),
                Unit = new MultiLanguageText(),
                UnitShort = new MultiLanguageText(),
            };
        }

        /// <summary>
        /// The user's summary computed from the posted sessions.
        /// </summary>
        public static UserStats StatsOf(Store store, User user)
        {
            List<SessionData> sessions = store.SessionsOf(user.Instance).Select(s => s.Data).ToList();
            UserStats stats = new UserStats
            {
                iSessionsCompleted = sessions.Count,
                fInitialBaseline = store.InitialBaseline(user.Instance),
                fFinalBaseline = store.FinalBaseline(user.Instance),
                fUserImprovement = store.Improvement(user.Instance),
                fLearningRateGoal = 0f,
                dBestScoreDate = "",
                dHighestSpeedDate = "",
            };
            if (sessions.Count == 0)
            {
                return stats;
            }
            SessionData best = sessions.OrderByDescending(s => s.fScore).First();
            SessionData fastest = sessions.OrderByDescending(s => s.fDifficultySpeed).First();
            stats.fBestScore = best.fScore;
            stats.dBestScoreDate = best.dDateRun;
            stats.fHighestSpeed = (float)fastest.fDifficultySpeed;
            stats.dHighestSpeedDate = fastest.dDateRun;
            stats.fLatestScore = sessions[sessions.Count - 1].fScore;

            // Learning rate: the rise of the fNormAt4 score from one session to the next.
            List<float> norms = sessions.Where(s => s.fNormAt4 > 0).Select(s => s.fNormAt4).ToList();
            List<float> rates = new List<float>();
            for (int i = 1; i < norms.Count; i++)
            {
                rates.Add(norms[i] - norms[i - 1]);
            }
            stats.fAvgLearningRate = rates.Count > 0 ? rates.Average() : 0f;
            stats.fBestLearningRate = rates.Count > 0 ? rates.Max() : 0f;
            return stats;
        }

        /// <summary>
        /// Logins of the organisation active in the last 15 minutes.
        /// </summary>
        public static int ActiveLogins(Store store, string orgId)
        {
            DateTime since = DateTime.UtcNow.AddMinutes(-15);
            HashSet<string> orgUsers = new HashSet<string>(store.UsersOf(orgId).Select(u => u.Instance));
            return store.Tokens.Values.Count(t => t.AdminUserId == null && orgUsers.Contains(t.UserId) && t.LastActivity >= since);
        }

        private static IResult ClearActivity(Caller c)
        {
            c.Token.LastActivity = DateTime.MinValue;
            return Json.Success();
        }

        private static IResult PAPSSOLogin(Caller c)
        {
            if (c.User.Package == null || !c.User.Package.CoachAccess)
            {
                return Json.Fail("Coach access is not part of this account.");
            }
            HttpRequest request = c.Context.Request;
            return Json.Success(request.Scheme + "://" + request.Host + "/");
        }

        private static IResult PutUserInfo(Caller c)
        {
            PutUserInfo body = Json.Body<PutUserInfo>(c.Context);
            if (body == null)
            {
                return Json.Fail("No user information given.");
            }
            if (!string.IsNullOrWhiteSpace(body.Email) && !SameEmail(body.Email, c.User.Email))
            {
                if (c.Store.FindUserByEmail(body.Email.Trim()) != null)
                {
                    return Json.Fail("This e-mail is already in use.");
                }
                c.User.Email = body.Email.Trim();
            }
            c.User.FirstName = body.FirstName ?? c.User.FirstName;
            c.User.LastName = body.LastName ?? c.User.LastName;
            c.User.Gender = body.Gender ?? c.User.Gender;
            c.User.DOB = body.DOB ?? c.User.DOB;
            c.User.Purpose = body.Purpose ?? c.User.Purpose;
            c.User.Cognition = body.Cognition ?? c.User.Cognition;
            return Json.Success();
        }

        private static IResult UpdatePassword(Caller c)
        {
            UpdatePassword body = Json.Body<UpdatePassword>(c.Context);
            if (body == null || string.IsNullOrWhiteSpace(body.Password))
            {
                return Json.Fail("No new password given.");
            }
            if (body.CheckCurrentPassword && (body.OldPassword ?? "").ToLowerInvariant() != c.User.Password)
            {
                return Json.Fail("The current password is incorrect.");
            }
            c.User.Password = body.Password.ToLowerInvariant();
            c.User.ForceChangePassword = false;
            return Json.Success();
        }

        private static IResult SetAdvancedTrainingPreference(Caller c)
        {
            PutAdvancedTrainingPreference body = Json.Body<PutAdvancedTrainingPreference>(c.Context);
            if (body == null)
            {
                return Json.Fail("No preference given.");
            }
            AdvancedTrainingPreference pref = c.User.AdvancedTrainingPreference ?? new AdvancedTrainingPreference();
            pref.Varied = pref.Varied ?? new AdvancedTrainingPreferenceData { Exclude = new List<AdvancedTrainingExcludedItem>() };
            pref.Varied.IsDisable = body.IsDisableVaried;
            pref.DualTask = new AdvancedTrainingPreferenceData
            {
                IsDisable = body.IsDisableDualTask,
                Exclude = (body.ExcludeDualTasks ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(id => new AdvancedTrainingExcludedItem
                    {
                        Instance = id.Trim(),
                        sTitle = c.Store.DualTasks.Where(d => d.Instance == id.Trim()).Select(d => d.sTitle).FirstOrDefault() ?? id.Trim(),
                    }).ToList(),
            };
            c.User.AdvancedTrainingPreference = pref;
            c.User.HasAdvancedTrainingPreference = true;
            return Json.Success();
        }

        /// <summary>
        /// Enduser/SetAlternativeTrainingPhase: the next session passes over the phases named once,
        /// and the phase named always is left out of every later session too.
        /// </summary>
        private static IResult SetAlternativeTrainingPhase(Caller c)
        {
            List<string> once = Json.QueryList(c.Context, "excludedOncePhaseIds").ToList();
            string always = Json.Query(c.Context, "excludedAlwaysPhaseId");
            if (!string.IsNullOrWhiteSpace(always) && !c.User.ExcludedPhases.Contains(always.Trim()))
            {
                StoredPhase phase = c.Store.FindPhase(always.Trim());
                if (phase == null)
                {
                    return Json.Ok(new NextSessionInfo { Result = "Fail", Message = "Phase not found.", Data = new CurrentSessionInfo() });
                }
                c.User.ExcludedPhases.Add(phase.Item.Instance);
                AdvancedTrainingPreference pref = c.User.AdvancedTrainingPreference ?? new AdvancedTrainingPreference();
                // Kept with the dual-task exclusions, as PreAdvancedTrainingPopup records it.
                pref.DualTask = pref.DualTask ?? new AdvancedTrainingPreferenceData();
                pref.DualTask.Exclude = pref.DualTask.Exclude ?? new List<AdvancedTrainingExcludedItem>();
                pref.DualTask.Exclude.Add(new AdvancedTrainingExcludedItem { Instance = phase.Item.Instance, sTitle = phase.Item.sTitle });
                c.User.AdvancedTrainingPreference = pref;
            }
            return Json.Ok(NextSessionOf(c.Store, c.User, once));
        }

        private static IResult SetTargetSetting(Caller c)
        {
            string setting = Json.Query(c.Context, "targetSetting") ?? "";
            if (setting != "" && setting != "default" && !c.Store.TargetSettings.Any(t => t.Instance == setting))
            {
                return Json.Fail("Unknown theme.");
            }
            c.User.UserTargetSetting = setting;
            return Json.Success();
        }

        /// <summary>
        /// account/SetDashboardMode&amp;page=organization|enduser&amp;mode=standard|lite|"" — sent with
        /// the admin's token while an admin views a user, so it is the token's user that changes.
        /// </summary>
        private static IResult SetDashboardMode(Caller c)
        {
            string page = (Json.Query(c.Context, "page") ?? "").ToLowerInvariant();
            string mode = Json.Query(c.Context, "mode") ?? "";
            if (mode != "" && mode != "standard" && mode != "lite")
            {
                return Json.Fail("Unknown dashboard mode.");
            }
            if (page == "organization")
            {
                c.User.DashboardModeOrganization = mode;
            }
            else if (page == "enduser")
            {
                c.User.DashboardModeEnduser = mode;
            }
            else
            {
                return Json.Fail("Unknown dashboard page.");
            }
            return Json.Success();
        }

        /// <summary>
        /// Account/InviteSubAccounts&amp;emails=a,b: pending invitations within the free seats. An
        /// e-mail already used by an account or a sub-account is refused, named in "(…)".
        /// </summary>
        private static IResult InviteSubAccounts(Caller c)
        {
            string[] emails = Json.QueryList(c.Context, "emails");
            if (emails.Length == 0)
            {
                return Json.Fail("No e-mail given.");
            }
            List<string> inUse = emails.Where(e => c.Store.FindUserByEmail(e) != null
                || c.User.SubAccountsActive.Any(a => SameEmail(a.Email, e)) || c.User.SubAccountsPending.Any(a => SameEmail(a.Email, e))).ToList();
            if (inUse.Count > 0)
            {
                return Json.Fail("These e-mails are already in use (" + string.Join(",", inUse) + ")");
            }
            int free = c.User.SubAccountSeats - c.User.SubAccountsActive.Count - c.User.SubAccountsPending.Count;
            if (emails.Length > free)
            {
                return Json.Fail("Not enough sub-accounts left: " + Math.Max(0, free) + " available.");
            }
            foreach (string email in emails)
            {
                c.User.SubAccountsPending.Add(new SubAccountData { Email = email, IsAutoRenew = true });
            }
            return Json.Success("invited");
        }

        /// <summary>
        /// A session saved on the device while offline, uploaded later: AES-256-CBC with the key
        /// the app's LocalSessionManager uses, IV first, Base64.
        /// </summary>
        private static IResult SetSessionEncrypted(Caller c)
        {
            PostEncryptedSessionData body = Json.Body<PostEncryptedSessionData>(c.Context);
            LocalSessionData data;
            try
            {
                byte[] all = Convert.FromBase64String(body?.EncryptedSessionData ?? "");
                using (System.Security.Cryptography.Aes aes = System.Security.Cryptography.Aes.Create())
                {
                    aes.Key = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(LocalSessionKey));
                    byte[] iv = all.Take(16).ToArray();
                    byte[] plain = aes.DecryptCbc(all.Skip(16).ToArray(), iv, System.Security.Cryptography.PaddingMode.PKCS7);
                    data = UnityEngine.JsonUtility.FromJson<LocalSessionData>(System.Text.Encoding.UTF8.GetString(plain));
                }
            }
            catch (Exception)
            {
                return Json.Fail("The session data could not be read.");
            }
            if (data == null || data.CapturedData == null)
            {
                return Json.Fail("The session data is empty.");
            }
            if (!string.IsNullOrEmpty(data.UserId) && data.UserId != c.User.Instance)
            {
                return Json.Fail("The session belongs to another user.");
            }
            StoredSession session = c.Store.RecordSession(c.User, data.CapturedData);
            if (session == null)
            {
                return Json.Fail("This session was already uploaded.");
            }
            foreach (TrialData trial in data.Trials ?? new List<TrialData>())
            {
                c.Store.RecordTrial(c.User, trial);
            }
            foreach (EADResults result in (data.EADResults ?? new List<EADResults>()).Concat(data.ExerciseEAD != null ? new[] { data.ExerciseEAD } : new EADResults[0]))
            {
                c.Store.RecordEadResult(c.User, result);
            }
            return Json.Success(session.Data.SessionID);
        }

        /// <summary>
        /// The key text of the app's LocalSessionManager (its first commit's value).
        /// </summary>
        private const string LocalSessionKey = "ENCRYPTION_KEY_PLACEHOLDER";
    }
}
