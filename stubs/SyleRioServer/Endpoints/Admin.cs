// Stands in for the SyleRio web service's organisation calls: the organisation, its licences, users, trainers, invitations, groups and trainer comments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SyleRioServer.Endpoints
{
    public static class Admin
    {
        public static void Map(WebApplication app)
        {
            // An end user's login reads its organisation too (DataManager.GetLoginEnduserInfo).
            app.MapGet("/api/admin/GetOrgDetails", (HttpContext ctx) => Auth.Handle(ctx, c => Json.Ok(new OrgInfoDataResult { Result = "Success", Data = OrgInfoOf(c) })));
            app.MapGet("/api/admin/GetOrgStats", (HttpContext ctx) => Auth.Handle(ctx, GetOrgStats));
            app.MapGet("/api/admin/GetUserLicensesAvailability", (HttpContext ctx) => Auth.Handle(ctx, c => Json.Ok(new LicenseInfoData { Result = "Success", Data = LicencesOf(c.Store, c.Org) })));
            app.MapGet("/api/admin/GetUserPrograms", (HttpContext ctx) => Auth.HandleAdmin(ctx, GetUserPrograms));

            app.MapPost("/api/admin/CreateUser", (HttpContext ctx) => Auth.HandleAdmin(ctx, CreateUser));
            app.MapPost("/api/admin/InviteUser", (HttpContext ctx) => Auth.HandleAdmin(ctx, InviteUser));
            app.MapPost("/api/admin/InviteB2B2CUser", (HttpContext ctx) => Auth.HandleAdmin(ctx, InviteB2B2CUser));
            app.MapPost("/api/admin/ImportUsers", (HttpContext ctx) => Auth.HandleAdmin(ctx, ImportUsers));
            app.MapPut("/api/admin/UpdateEndUser", (HttpContext ctx) => Auth.HandleAdmin(ctx, UpdateEndUser));
            app.MapPut("/api/admin/UpdateAdminInfo", (HttpContext ctx) => Auth.HandleAdmin(ctx, UpdateAdminInfo));
            app.MapPost("/api/admin/ChangeRoleAndLicense", (HttpContext ctx) => Auth.HandleAdmin(ctx, ChangeRoleAndLicense));
            app.MapPut("/api/admin/UpdateUsersStatus", (HttpContext ctx) => Auth.HandleAdmin(ctx, UpdateUsersStatus));
            app.MapPut("/api/admin/AssignUsersToTrainer", (HttpContext ctx) => Auth.HandleAdmin(ctx, AssignUsersToTrainer));
            app.MapPut("/api/admin/AssignUsersToGroup", (HttpContext ctx) => Auth.HandleAdmin(ctx, AssignUsersToGroup));
            app.MapPut("/api/admin/AssignProgramToUser", (HttpContext ctx) => Auth.HandleAdmin(ctx, AssignProgramToUser));
            app.MapPut("/api/admin/AssignProgramToUsers", (HttpContext ctx) => Auth.HandleAdmin(ctx, AssignProgramToUsers));
            app.MapPut("/api/admin/UpdateProgramCounter", (HttpContext ctx) => Auth.HandleAdmin(ctx, UpdateProgramCounter));
            app.MapDelete("/api/admin/DeleteUsers", (HttpContext ctx) => Auth.HandleAdmin(ctx, c => DeleteUsers(c, Tables.SelectedUsers(c, "users", false).Where(u => u.Role == "END_USER").ToList())));
            app.MapDelete("/api/admin/DeleteAdmins", (HttpContext ctx) => Auth.HandleAdmin(ctx, c => c.IsSuperAdmin
                ? DeleteUsers(c, Tables.SelectedUsers(c, "users", true).Where(u => u.Role == "ORG_ADMIN").ToList())
                : Json.Forbidden()));
            app.MapPost("/api/admin/ResendInviteEmail", (HttpContext ctx) => Auth.HandleAdmin(ctx, c =>
            {
                User invite = c.Store.FindUser(Json.Query(ctx, "invitation"));
                if (invite == null || !invite.IsInvite || !Tables.CanManage(c, invite))
                {
                    return Json.Fail("Invitation not found.");
                }
                invite.RegDate = Store.Now();
                return Json.Success(invite.Email);
            }));
            app.MapDelete("/api/admin/DeleteInvitation", (HttpContext ctx) => Auth.HandleAdmin(ctx, c =>
            {
                User invite = c.Store.FindUser(Json.Query(ctx, "invitation"));
                if (invite == null || !invite.IsInvite || !Tables.CanManage(c, invite))
                {
                    return Json.Fail("Invitation not found.");
                }
                c.Store.Users.Remove(invite);
                return Json.Success();
            }));
            app.MapPost("/api/Admin/GenerateOTP", (HttpContext ctx) => Auth.HandleAdmin(ctx, c => NewPassword(c, false)));
            app.MapPost("/api/Admin/SendNewPasswordByEmail", (HttpContext ctx) => Auth.HandleAdmin(ctx, c => NewPassword(c, true)));
            app.MapPut("/api/Admin/TransferOrgUsers", (HttpContext ctx) => Auth.HandleAdmin(ctx, TransferOrgUsers));

            app.MapPost("/api/admin/CreateGroup", (HttpContext ctx) => Auth.HandleAdmin(ctx, CreateGroup));
            app.MapPut("/api/admin/UpdateGroupInfo", (HttpContext ctx) => Auth.HandleAdmin(ctx, UpdateGroupInfo));
            app.MapDelete("/api/admin/DeleteGroups", (HttpContext ctx) => Auth.HandleAdmin(ctx, DeleteGroups));
            app.MapPut("/api/admin/UpdateOrgInfo", (HttpContext ctx) => Auth.HandleAdmin(ctx, UpdateOrgInfo));
            app.MapPut("/api/admin/SetIsOptInLeaderboard", (HttpContext ctx) => Auth.HandleAdmin(ctx, c =>
            {
                if (!c.IsSuperAdmin)
                {
                    return Json.Forbidden();
                }
                c.Org.IsOptInLeaderboard = Json.QueryBool(ctx, "value");
                return Json.Success();
            }));

            app.MapPut("/api/admin/SetTrainerComment", (HttpContext ctx) => Auth.HandleAdmin(ctx, SetTrainerComment));
            app.MapDelete("/api/admin/DeleteTrainerComment", (HttpContext ctx) => Auth.HandleAdmin(ctx, c =>
            {
                StoredSession session = c.Store.FindSession(Json.Query(ctx, "sessionId"));
                if (session == null || !Tables.CanManage(c, c.Store.FindUser(session.UserId)))
                {
                    return Json.Fail("Session not found.");
                }
                session.Data.TrainerComment = "";
                session.Data.TrainerCommentState = "";
                session.IsTrainerCommentShown = false;
                session.TrainerId = null;
                session.TrainerCommentDate = null;
                return Json.Success();
            }));
        }

        // ----- Organisation -----

        public static OrgInfoData OrgInfoOf(Caller c)
        {
            Store store = c.Store;
            Org org = c.Org;
            Group defaultGroup = store.FindGroup(org.DefaultGroupId);
            List<User> users = store.UsersOf(org.Instance).ToList();
            List<OrgInfoProgram> programs = ProgramsVisibleTo(c).Select(p => new OrgInfoProgram
            {
                Instance = p.Item.Instance,
                sTitle = p.Item.sTitle,
                Category = p.Item.Category ?? "",
            }).ToList();
            return new OrgInfoData
            {
                OrgDetails = new OrgInfoDetails
                {
                    OrgName = org.Name,
                    ReferralId = org.ReferralId ?? "",
                    IconPath = org.IconPath ?? "",
                    DefaultNTpInstance = org.DefaultNTpInstance ?? "",
                    DefaultGroupId = org.DefaultGroupId ?? "",
                    DefaultGroupName = defaultGroup != null ? defaultGroup.Name : "",
                    DefaultTarget = org.DefaultTarget,
                    DefaultThreshold = org.DefaultThreshold,
                    DefaultTrialDuration = org.DefaultTrialDuration,
                    NumUsers = users.Count(u => u.Role == "END_USER" && !u.IsInvite),
                    NumInvites = users.Count(u => u.IsInvite),
                    NumGroups = store.Groups.Count(g => g.OrgId == org.Instance),
                    NumAdmins = users.Count(u => u.Role == "ORG_ADMIN" && !u.IsInvite),
                    NumPrograms = programs.Count,
                    MaxConcurrentLogins = org.MaxConcurrentLogins,
                    IsLocal = org.IsLocal,
                    DefaultDashboardOption = org.DefaultDashboardOption ?? "",
                    DefaultOpenTrainingOption = org.DefaultOpenTrainingOption,
                    IsOptInLeaderboard = org.IsOptInLeaderboard,
                    IsQuestionnaireBuilderEnabled = org.IsQuestionnaireBuilderEnabled,
                    IsGuidedProgram = org.IsGuidedProgram,
                    IsRestrictAdminTraining = org.IsRestrictAdminTraining,
                },
                OrgGroups = store.Groups.Where(g => g.OrgId == org.Instance).Select(g =>
                {
                    User owner = store.FindUser(g.OwnerId);
                    return new OrgInfoGroup { Instance = g.Instance, GroupName = g.Name, Owner = owner != null ? owner.FullName : "" };
                }).ToArray(),
                OrgAdmins = users.Where(u => !u.IsInvite && (u.Role == "ORG_ADMIN" || u.Role == "ORG_SUADMIN"))
                    .Select(u => new OrgInfoAdmin { Instance = u.Instance, FirstName = u.FirstName, LastName = u.LastName, CurStatus = u.CurStatus }).ToArray(),
                OrgPrograms = programs,
            };
        }

        /// <summary>
        /// The programs of the organisation that are not archived; a trainer named in a program's
        /// ExcludedAdmins does not see it.
        /// </summary>
        public static IEnumerable<StoredNTp> ProgramsVisibleTo(Caller c)
        {
            return c.Store.NTpsOf(c.User.OrgId).Where(p => !p.Item.bDeleted
                && (c.IsSuperAdmin || !(p.Item.ExcludedAdmins ?? "").Split(',').Contains(c.User.Instance)));
        }

        public static OrgLicense LicencesOf(Store store, Org org)
        {
            if (org == null)
            {
                return new OrgLicense();
            }
            Func<string, LicenseInfo> info = type =>
            {
                LicencePool pool = store.FindLicence(org, type);
                int left = store.LicencesLeft(org, type);
                return new LicenseInfo
                {
                    Availability = left > 0,
                    Quantity = left == int.MaxValue ? 0 : left,
                    Total = pool != null ? pool.Total : 0,
                    PaymentType = pool != null ? pool.PaymentType ?? "" : "",
                };
            };
            return new OrgLicense
            {
                ExpirationDate = org.LicenseExpirationDate ?? "",
                Full = info("Full"),
                Baseline = info("Baseline"),
                External = info("External"),
                Admin = info("Admin"),
                Enduser = info("Enduser"),
            };
        }

        /// <summary>
        /// The home page counts: users by activity, stat cards and the milestones of the last 30
        /// days, over the users the caller sees.
        /// </summary>
        private static IResult GetOrgStats(Caller c)
        {
            Store store = c.Store;
            List<User> users = store.UsersOf(c.User.OrgId).Where(u => u.Role == "END_USER" && !u.IsInvite && Tables.CanManage(c, u)).ToList();
            List<string> activity = users.Select(u => Tables.ActivityOf(store, u)).ToList();
            DateTime since = DateTime.UtcNow.AddDays(-30);
            List<StoredSession> recent = store.Sessions.Where(s => users.Any(u => u.Instance == s.UserId)
                && Store.ParseDate(s.Data.dDateRun).GetValueOrDefault(DateTime.MinValue) >= since).ToList();
            List<float> improvements = users.Where(u => store.InitialBaseline(u.Instance) > 0).Select(u => store.Improvement(u.Instance)).ToList();

            List<OrgStat> cards = new List<OrgStat>
            {
                new OrgStat { Label = "Sessions in the last 30 days", Value = recent.Count.ToString(CultureInfo.InvariantCulture) },
                new OrgStat { Label = "Organization users", Value = users.Count(u => u.CurStatus == "0").ToString(CultureInfo.InvariantCulture) },
                new OrgStat { Label = "Average improvement", Value = (improvements.Count > 0 ? improvements.Average() : 0f).ToString("0.#", CultureInfo.InvariantCulture) + "%" },
            };
            if (c.Org.Licences.Any(l => l.Type == "External" && l.Total > 0))
            {
                cards.Add(new OrgStat { Label = "Remote users", Value = users.Count(u => Store.UserTypeOf(u) == "external").ToString(CultureInfo.InvariantCulture) });
            }

            // A milestone for each session count reached in the last 30 days.
            int[] marks = { 1, 5, 10, 20, 50, 100 };
            List<CoachMilestone> milestones = recent.Where(s => marks.Contains(s.Data.SessionNumber + 1))
                .GroupBy(s => s.Data.SessionNumber + 1)
                .OrderByDescending(g => g.Max(s => s.Data.dDateRun))
                .Select(g => new CoachMilestone
                {
                    Id = "complete_session",
                    Type = "session",
                    Value = g.Key.ToString(CultureInfo.InvariantCulture),
                    Users = g.Select(s =>
                    {
                        User u = store.FindUser(s.UserId);
                        return new CoachMilestoneUser { Instance = u.Instance, FirstName = u.FirstName, LastName = u.LastName, Date = s.Data.dDateRun };
                    }).ToList(),
                }).ToList();

            return Json.Ok(new GetOrgStatsResponse
            {
                Result = "Success",
                Data = new GetOrgStatsResponseData
                {
                    UsersWithNoSessions = activity.Count(a => a == "0"),
                    ActiveUsers = activity.Count(a => a == "1"),
                    RecentlyActiveUsers = activity.Count(a => a == "2"),
                    RecentlyInactiveUsers = activity.Count(a => a == "3"),
                    InactiveUsers = activity.Count(a => a == "4"),
                    OrgStats = cards.ToArray(),
                    RecentMilestones = milestones.ToArray(),
                },
            });
        }

        private static IResult UpdateOrgInfo(Caller c)
        {
            if (!c.IsSuperAdmin)
            {
                return Json.Forbidden();
            }
            PutOrgInfo body = Json.Body<PutOrgInfo>(c.Context);
            if (body == null || string.IsNullOrWhiteSpace(body.OrgName))
            {
                return Json.Fail("The organisation needs a name.");
            }
            if (!string.IsNullOrEmpty(body.DefaultGroupId) && c.Store.FindGroup(body.DefaultGroupId) == null)
            {
                return Json.Fail("The default group was not found.");
            }
            if (!string.IsNullOrEmpty(body.DefaultNTpInstance) && c.Store.FindNTp(body.DefaultNTpInstance) == null)
            {
                return Json.Fail("The default program was not found.");
            }
            Org org = c.Org;
            org.Name = body.OrgName.Trim();
            org.TargetSetting = body.TargetSetting ?? "";
            org.DefaultGroupId = body.DefaultGroupId ?? "";
            org.DefaultNTpInstance = body.DefaultNTpInstance ?? "";
            org.DefaultDashboardOption = body.DefaultDashboardOption ?? "";
            org.DefaultOpenTrainingOption = body.DefaultOpenTrainingOption;
            org.IsOptInLeaderboard = body.IsOptInLeaderboard;
            org.IsGuidedProgram = body.IsGuidedProgram;
            return Json.Success();
        }

        // ----- Users and trainers -----

        /// <summary>
        /// Refusal text when the organisation has no free licence of the kind user takes, or null.
        /// </summary>
        private static string LicenceRefusal(Store store, Org org, User user, int needed = 1)
        {
            string type = store.LicenceTypeOf(org, user);
            if (type == null || user.CurStatus == "1")
            {
                return null;
            }
            return store.LicencesLeft(org, type) >= needed ? null : "There are no " + type.ToLowerInvariant() + " licences left.";
        }

        private static bool EmailInUse(Store store, string email, User except = null)
        {
            return store.Users.Any(u => u != except && string.Equals(u.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The features a package opens.
        /// </summary>
        private static UserPackageInfo PackageFor(string role, string userPackage, bool openTraining)
        {
            bool isAdmin = Store.IsAdminRole(role);
            bool isBaseline = (userPackage ?? "").Contains("baseline");
            return new UserPackageInfo
            {
                OpenTrainingAccess = isAdmin || openTraining,
                Anaglyph3dAccess = isAdmin,
                Active3dAccess = isAdmin,
                CoachAccess = false,
                GoalSettingAccess = !isBaseline,
                IndividualStatsAccess = !isBaseline,
                HasUpgrade = false,
            };
        }

        /// <summary>
        /// A login for a user created without an e-mail: first.last, numbered when taken.
        /// </summary>
        private static string NewLogin(Store store, string first, string last)
        {
            string stem = new string(((first ?? "") + "." + (last ?? "")).ToLowerInvariant().Where(ch => char.IsLetterOrDigit(ch) || ch == '.').ToArray()).Trim('.');
            if (stem.Length == 0)
            {
                stem = "user";
            }
            string login = stem;
            for (int i = 2; EmailInUse(store, login); i++)
            {
                login = stem + i;
            }
            return login;
        }

        private static string ExpiryAfter(int months)
        {
            return months > 0 ? Store.ToApiDate(DateTime.UtcNow.AddMonths(months)) : "";
        }

        /// <summary>
        /// Checks who may add a user of a role: the organisation's admin anyone, a trainer end users
        /// when allowed to.
        /// </summary>
        private static string RoleRefusal(Caller c, string role)
        {
            if (role != "END_USER" && role != "ORG_ADMIN")
            {
                return "Unknown role.";
            }
            if (role == "ORG_ADMIN" && !c.IsSuperAdmin)
            {
                return "Only the organisation's admin may add trainers.";
            }
            if (!c.IsSuperAdmin && !c.User.IsAbleToAddEndusers)
            {
                return "You are not allowed to add users.";
            }
            return null;
        }

        private static User NewMember(Caller c, string role, string trainerId, string groupId, string programId)
        {
            string trainer = !string.IsNullOrEmpty(trainerId) ? trainerId : (c.IsSuperAdmin ? "" : c.User.Instance);
            string program = !string.IsNullOrEmpty(programId) ? programId : c.Org.DefaultNTpInstance;
            return new User
            {
                Instance = Store.NewId(),
                OrgId = c.Org.Instance,
                Role = role,
                AdminId = trainer,
                GroupId = groupId ?? "",
                RegDate = Store.Now(),
                Programs = string.IsNullOrEmpty(program) || role != "END_USER" ? new List<string>() : new List<string> { program },
                iCurNTp = 1,
                Target = c.Org.DefaultTarget,
                Threshold = c.Org.DefaultThreshold,
                TrialDuration = c.Org.DefaultTrialDuration,
            };
        }

        private static string MemberRefusal(Caller c, string trainerId, string groupId, string programId)
        {
            if (!string.IsNullOrEmpty(trainerId))
            {
                User trainer = c.Store.FindUser(trainerId);
                if (trainer == null || trainer.OrgId != c.Org.Instance || !Store.IsAdminRole(trainer.Role))
                {
                    return "The trainer was not found.";
                }
            }
            if (!string.IsNullOrEmpty(groupId))
            {
                Group group = c.Store.FindGroup(groupId);
                if (group == null || group.OrgId != c.Org.Instance)
                {
                    return "The group was not found.";
                }
            }
            if (!string.IsNullOrEmpty(programId) && c.Store.FindNTp(programId) == null)
            {
                return "The program was not found.";
            }
            return null;
        }

        private static IResult CreateUser(Caller c)
        {
            PutCreateUser body = Json.Body<PutCreateUser>(c.Context);
            if (body == null || string.IsNullOrWhiteSpace(body.Password) || string.IsNullOrWhiteSpace(body.FirstName) || string.IsNullOrWhiteSpace(body.LastName))
            {
                return Json.Ok(new CreatedUserData { Result = "Fail", Message = "First name, last name and password are needed." });
            }
            string refusal = RoleRefusal(c, body.Role) ?? MemberRefusal(c, body.InvitedUserId, body.GroupId, body.ProgramId);
            if (refusal == null && !string.IsNullOrWhiteSpace(body.Email) && EmailInUse(c.Store, body.Email))
            {
                refusal = "This e-mail is already in use.";
            }
            User user = NewMember(c, body.Role, body.InvitedUserId, body.GroupId, body.ProgramId);
            user.Email = string.IsNullOrWhiteSpace(body.Email) ? NewLogin(c.Store, body.FirstName, body.LastName) : body.Email.Trim();
            user.FirstName = body.FirstName.Trim();
            user.LastName = body.LastName.Trim();
            user.Password = body.Password.ToLowerInvariant();
            user.UserPackage = body.UserPackage ?? "";
            user.IsExternal = body.IsExternal;
            user.Target = body.Target > 0 ? body.Target : user.Target;
            user.Threshold = body.Treshold > 0 ? body.Treshold : user.Threshold;
            user.TrialDuration = body.TrialDuration > 0 ? body.TrialDuration : user.TrialDuration;
            user.DashboardMode = body.DashboardMode ?? "";
            user.IsAbleToAddEndusers = body.IsAbleToAddEndusers;
            user.IsAbleToDoOpenTraining = body.IsAbleToDoOpenTraining;
            user.IsEnableLeaderboard = body.IsEnableLeaderboard;
            user.IsGuidedProgram = body.IsGuidedProgram;
            user.ActivateOn = body.ActivateOn ?? "";
            user.LicenseExpirationDate = ExpiryAfter(body.MonthsUntilExpiration);
            user.IsAutoRenew = true;
            user.Package = PackageFor(user.Role, user.UserPackage, user.IsAbleToDoOpenTraining);
            refusal = refusal ?? LicenceRefusal(c.Store, c.Org, user);
            if (refusal != null)
            {
                return Json.Ok(new CreatedUserData { Result = "Fail", Message = refusal });
            }
            c.Store.Users.Add(user);
            return Json.Ok(new CreatedUserData
            {
                Result = "Success",
                Data = new ImportUsersCSV { FirstName = user.FirstName, LastName = user.LastName, UserId = user.Email, Password = "", DownloadUrl = BaseUrl(c.Context) },
            });
        }

        private static string BaseUrl(HttpContext ctx)
        {
            return ctx.Request.Scheme + "://" + ctx.Request.Host + "/";
        }

        private static IResult InviteUser(Caller c)
        {
            PostInviteUser body = Json.Body<PostInviteUser>(c.Context);
            if (body == null || string.IsNullOrWhiteSpace(body.Email) || !body.Email.Contains("@"))
            {
                return Json.Fail("A valid e-mail is needed.");
            }
            string refusal = RoleRefusal(c, body.Role) ?? MemberRefusal(c, body.InvitedUserId, body.GroupId, body.ProgramId);
            if (refusal == null && EmailInUse(c.Store, body.Email))
            {
                refusal = "This e-mail is already in use.";
            }
            User invite = NewMember(c, body.Role, body.InvitedUserId, body.GroupId, body.ProgramId);
            invite.IsInvite = true;
            invite.Email = body.Email.Trim();
            invite.FirstName = "";
            invite.LastName = "";
            invite.UserPackage = body.UserPackage ?? "";
            invite.IsExternal = body.IsExternal;
            invite.Target = body.Target > 0 ? body.Target : invite.Target;
            invite.Threshold = body.Treshold > 0 ? body.Treshold : invite.Threshold;
            invite.TrialDuration = body.TrialDuration > 0 ? body.TrialDuration : invite.TrialDuration;
            invite.DashboardMode = body.DashboardMode ?? "";
            invite.IsAbleToAddEndusers = body.IsAbleToAddEndusers;
            invite.IsAbleToDoOpenTraining = body.IsAbleToDoOpenTraining;
            invite.IsEnableLeaderboard = body.IsEnableLeaderboard;
            invite.IsGuidedProgram = body.IsGuidedProgram;
            invite.LicenseExpirationDate = ExpiryAfter(body.MonthsUntilExpiration);
            invite.IsAutoRenew = true;
            invite.Package = PackageFor(invite.Role, invite.UserPackage, invite.IsAbleToDoOpenTraining);
            refusal = refusal ?? LicenceRefusal(c.Store, c.Org, invite);
            if (refusal != null)
            {
                return Json.Fail(refusal);
            }
            c.Store.Users.Add(invite);
            return Json.Success(invite.Instance, "An invitation was sent to " + invite.Email + ".");
        }

        private static IResult InviteB2B2CUser(Caller c)
        {
            string email = (Json.Query(c.Context, "email") ?? "").Trim();
            if (!email.Contains("@"))
            {
                return Json.Fail("A valid e-mail is needed.");
            }
            string refusal = RoleRefusal(c, "END_USER");
            if (refusal == null && EmailInUse(c.Store, email))
            {
                refusal = "This e-mail is already in use.";
            }
            User invite = NewMember(c, "END_USER", null, c.Org.DefaultGroupId, null);
            invite.IsInvite = true;
            invite.IsB2B2C = true;
            invite.Email = email;
            invite.FirstName = "";
            invite.LastName = "";
            invite.UserPackage = "external";
            invite.Package = PackageFor("END_USER", invite.UserPackage, false);
            refusal = refusal ?? LicenceRefusal(c.Store, c.Org, invite);
            if (refusal != null)
            {
                return Json.Fail(refusal);
            }
            c.Store.Users.Add(invite);
            return Json.Success(invite.Instance, "An invitation was sent to " + email + ".");
        }

        /// <summary>
        /// admin/ImportUsers: the CSV the app checked. With a Password column each row is a user
        /// created at once (Type "CreateUsers", their logins in CSVOutput); otherwise each row's
        /// e-mail is invited (Type "InviteUsers"), as trainers with inviteTrainers=true.
        /// </summary>
        private static IResult ImportUsers(Caller c)
        {
            PostImportUsers body = Json.Body<PostImportUsers>(c.Context);
            string[] lines = (body?.Content ?? "").Replace("\r", "").Split('\n').Where(l => l.Replace(",", "").Trim().Length > 0).ToArray();
            if (lines.Length < 2)
            {
                return Json.Ok(new ImportUsersResponse { Result = "Fail", Message = "The file has no users." });
            }
            string[] headers = lines[0].ToLowerInvariant().Split(',');
            Func<string, int> column = name => Array.FindLastIndex(headers, h => h.Contains(name));
            int first = column("first name");
            int last = column("last name");
            int password = column("password");
            int email = Array.FindLastIndex(headers, h => h.Contains("email") && !h.Contains("password"));
            int status = column("status");
            int userType = column("user type");
            bool create = password >= 0;
            bool trainers = Json.QueryBool(c.Context, "inviteTrainers");
            string role = trainers ? "ORG_ADMIN" : "END_USER";
            string refusal = RoleRefusal(c, role);
            if (refusal != null || (create && trainers) || (create && (first < 0 || last < 0)) || (!create && email < 0) || status < 0)
            {
                return Json.Ok(new ImportUsersResponse { Result = "Fail", Message = refusal ?? "Invalid header format." });
            }

            List<ImportUsersCSV> output = new List<ImportUsersCSV>();
            int notAdded = 0;
            foreach (string line in lines.Skip(1))
            {
                string[] cells = line.Split(',').Select(x => x.Trim()).ToArray();
                Func<int, string> cell = i => i >= 0 && i < cells.Length ? cells[i] : "";
                User user = NewMember(c, role, null, c.Org.DefaultGroupId, null);
                user.CurStatus = cell(status).Equals("Inactive", StringComparison.OrdinalIgnoreCase) ? "1" : "0";
                user.UserPackage = cell(userType).ToLowerInvariant().Contains("baseline") ? "3d_baseline" : "";
                user.Package = PackageFor(role, user.UserPackage, false);
                user.IsAutoRenew = true;
                string mail = cell(email);
                if (create)
                {
                    user.FirstName = cell(first);
                    user.LastName = cell(last);
                    user.Email = mail.Contains("@") ? mail : NewLogin(c.Store, user.FirstName, user.LastName);
                    user.Password = Store.Sha1(cell(password));
                }
                else
                {
                    user.IsInvite = true;
                    user.Email = mail;
                    user.FirstName = cell(first);
                    user.LastName = cell(last);
                }
                if (user.Email.Length == 0 || (create && (user.FirstName.Length == 0 || user.LastName.Length == 0 || cell(password).Length == 0))
                    || (!create && !mail.Contains("@")) || EmailInUse(c.Store, user.Email) || LicenceRefusal(c.Store, c.Org, user) != null)
                {
                    notAdded++;
                    continue;
                }
                c.Store.Users.Add(user);
                if (create)
                {
                    output.Add(new ImportUsersCSV { FirstName = user.FirstName, LastName = user.LastName, UserId = user.Email, Password = cell(password), DownloadUrl = BaseUrl(c.Context) });
                }
            }
            if (create && output.Count == 0)
            {
                return Json.Ok(new ImportUsersResponse { Result = "Fail", Message = "No user could be added: check the e-mails and the licences left." });
            }
            return Json.Ok(new ImportUsersResponse
            {
                Result = "Success",
                Data = new ImportUsersResponseData { Type = create ? "CreateUsers" : "InviteUsers", CSVOutput = output.ToArray(), NbOfUsersNotAdded = notAdded },
            });
        }

        /// <summary>
        /// A user to edit, from the query parameter, if the caller manages them.
        /// </summary>
        private static User Target(Caller c, string parameter)
        {
            User user = c.Store.FindUser(Json.Query(c.Context, parameter));
            return Tables.CanManage(c, user) ? user : null;
        }

        private static IResult UpdateEndUser(Caller c)
        {
            User user = Target(c, "UserId");
            PutUpdateEndUser body = Json.Body<PutUpdateEndUser>(c.Context);
            if (user == null || body == null)
            {
                return Json.Fail("User not found.");
            }
            if (!c.IsSuperAdmin && !c.User.IsAbleToAddEndusers)
            {
                return Json.Fail("You are not allowed to edit users.");
            }
            if (!string.IsNullOrWhiteSpace(body.Email) && EmailInUse(c.Store, body.Email, user))
            {
                return Json.Fail("This e-mail is already in use.");
            }
            string oldStatus = user.CurStatus;
            string oldPackage = user.UserPackage;
            user.CurStatus = body.CurStatus == "1" ? "1" : "0";
            user.UserPackage = body.UserPackage ?? user.UserPackage;
            if (user.CurStatus == "0" && (oldStatus == "1" || c.Store.LicenceTypeOf(c.Org, user) != LicenceTypeOfPackage(c, user, oldPackage)))
            {
                // Taking a licence (again): checked without this user.
                string newStatus = user.CurStatus;
                user.CurStatus = "1";
                string refusal = LicenceRefusal(c.Store, c.Org, new User { Role = user.Role, UserPackage = user.UserPackage, IsExternal = user.IsExternal, CurStatus = "0" });
                user.CurStatus = oldStatus;
                if (refusal != null)
                {
                    user.UserPackage = oldPackage;
                    return Json.Fail(refusal);
                }
                user.CurStatus = newStatus;
            }
            user.FirstName = string.IsNullOrWhiteSpace(body.FirstName) ? user.FirstName : body.FirstName.Trim();
            user.LastName = string.IsNullOrWhiteSpace(body.LastName) ? user.LastName : body.LastName.Trim();
            user.Email = string.IsNullOrWhiteSpace(body.Email) ? user.Email : body.Email.Trim();
            user.IsAutoRenew = body.IsAutoRenew;
            user.LicenseTerminationDate = body.LicenseTerminationDate ?? "";
            user.IsAbleToDoOpenTraining = body.IsAbleToDoOpenTraining;
            user.IsEnableLeaderboard = body.IsEnableLeaderboard;
            user.DashboardMode = body.DashboardMode ?? user.DashboardMode;
            user.Target = body.Target > 0 ? body.Target : user.Target;
            user.TrialDuration = body.TrialDuration > 0 ? body.TrialDuration : user.TrialDuration;
            user.Package = PackageFor(user.Role, user.UserPackage, user.IsAbleToDoOpenTraining);
            return Json.Success();
        }

        private static string LicenceTypeOfPackage(Caller c, User user, string package)
        {
            return c.Store.LicenceTypeOf(c.Org, new User { Role = user.Role, UserPackage = package, IsExternal = user.IsExternal });
        }

        private static IResult UpdateAdminInfo(Caller c)
        {
            User admin = Target(c, "AdminId");
            PutAdminInfo body = Json.Body<PutAdminInfo>(c.Context);
            if (admin == null || body == null || !Store.IsAdminRole(admin.Role))
            {
                return Json.Fail("Trainer not found.");
            }
            if (!c.IsSuperAdmin && admin != c.User)
            {
                return Json.Forbidden();
            }
            if (!string.IsNullOrWhiteSpace(body.Email) && EmailInUse(c.Store, body.Email, admin))
            {
                return Json.Fail("This e-mail is already in use.");
            }
            string status = body.CurStatus == "1" ? "1" : "0";
            if (status == "0" && admin.CurStatus == "1" && LicenceRefusal(c.Store, c.Org, new User { Role = admin.Role, CurStatus = "0" }) != null)
            {
                return Json.Fail("There are no admin licences left.");
            }
            admin.CurStatus = admin.Role == "ORG_SUADMIN" ? "0" : status;
            admin.FirstName = string.IsNullOrWhiteSpace(body.FirstName) ? admin.FirstName : body.FirstName.Trim();
            admin.LastName = string.IsNullOrWhiteSpace(body.LastName) ? admin.LastName : body.LastName.Trim();
            admin.Email = string.IsNullOrWhiteSpace(body.Email) ? admin.Email : body.Email.Trim();
            admin.IsAutoRenew = body.IsAutoRenew;
            admin.LicenseTerminationDate = body.LicenseTerminationDate ?? "";
            admin.IsAbleToAddEndusers = body.IsAbleToAddEndusers;
            admin.IsAbleToDoOpenTraining = body.IsAbleToDoOpenTraining;
            admin.IsEnableLeaderboard = body.IsEnableLeaderboard;
            admin.DashboardMode = body.DashboardMode ?? admin.DashboardMode;
            return Json.Success();
        }

        private static IResult ChangeRoleAndLicense(Caller c)
        {
            User user = Target(c, "userId");
            PostChangeRoleAndLicenseData body = Json.Body<PostChangeRoleAndLicenseData>(c.Context);
            if (user == null || body == null || user.Role == "ORG_SUADMIN")
            {
                return Json.Fail("User not found.");
            }
            if (body.Role != "ORG_ADMIN" && body.Role != "END_USER")
            {
                return Json.Fail("Unknown role.");
            }
            if (body.Role == "ORG_ADMIN" && !c.IsSuperAdmin)
            {
                return Json.Forbidden();
            }
            User changed = new User { Role = body.Role, UserPackage = body.UserPackage ?? "", IsExternal = (body.UserPackage ?? "").Contains("external"), CurStatus = user.CurStatus };
            if (c.Store.LicenceTypeOf(c.Org, changed) != c.Store.LicenceTypeOf(c.Org, user))
            {
                string refusal = LicenceRefusal(c.Store, c.Org, changed);
                if (refusal != null)
                {
                    return Json.Fail(refusal);
                }
            }
            user.Role = changed.Role;
            user.UserPackage = changed.UserPackage;
            user.IsExternal = changed.IsExternal;
            user.Package = PackageFor(user.Role, user.UserPackage, user.IsAbleToDoOpenTraining);
            if (user.Role == "ORG_ADMIN")
            {
                user.AdminId = c.User.Instance;
            }
            return Json.Success();
        }

        private static IResult UpdateUsersStatus(Caller c)
        {
            string status = Json.Query(c.Context, "NewCurStatus") ?? (Json.Body<PutUpdateUserStatus>(c.Context)?.NewCurStatus.ToString(CultureInfo.InvariantCulture));
            if (status != "0" && status != "1")
            {
                return Json.Fail("Unknown status.");
            }
            List<User> users = Tables.SelectedUsers(c, "Users", false).Where(u => !u.IsInvite && u.Role != "ORG_SUADMIN" && u.CurStatus != status).ToList();
            if (status == "0")
            {
                foreach (IGrouping<string, User> kind in users.GroupBy(u => c.Store.LicenceTypeOf(c.Org, u)))
                {
                    if (kind.Key != null && c.Store.LicencesLeft(c.Org, kind.Key) < kind.Count())
                    {
                        return Json.Fail("Not enough " + kind.Key.ToLowerInvariant() + " licences left to activate " + kind.Count() + " users.");
                    }
                }
            }
            foreach (User user in users)
            {
                user.CurStatus = status;
            }
            return Json.Success(users.Count.ToString(CultureInfo.InvariantCulture), users.Count + (status == "0" ? " users activated." : " users deactivated."));
        }

        private static IResult AssignUsersToTrainer(Caller c)
        {
            PutAssignUsersToTrainer body = Json.Body<PutAssignUsersToTrainer>(c.Context);
            if (body == null)
            {
                return Json.Fail("No trainer given.");
            }
            string refusal = MemberRefusal(c, body.Admin, null, null);
            if (refusal != null)
            {
                return Json.Fail(refusal);
            }
            List<User> users = Tables.SelectedUsers(c, "Users", false).Where(u => u.Role == "END_USER").ToList();
            users.ForEach(u => u.AdminId = body.Admin ?? "");
            return Json.Success(users.Count.ToString(CultureInfo.InvariantCulture));
        }

        private static IResult AssignUsersToGroup(Caller c)
        {
            PutAssignUsersToGroup body = Json.Body<PutAssignUsersToGroup>(c.Context);
            if (body == null)
            {
                return Json.Fail("No group given.");
            }
            string refusal = MemberRefusal(c, null, body.Group, null);
            if (refusal != null)
            {
                return Json.Fail(refusal);
            }
            // Users, trainers and the admin themself can be moved to a group.
            List<User> users = Tables.SelectedUsers(c, "Users", false);
            users.ForEach(u => u.GroupId = body.Group ?? "");
            return Json.Success(users.Count.ToString(CultureInfo.InvariantCulture));
        }

        private static IResult GetUserPrograms(Caller c)
        {
            User user = Target(c, "User");
            if (user == null)
            {
                return Json.Ok(new OrgUserPrograms { Result = "Fail", Message = "User not found." });
            }
            List<OrgNTP> ntps = new List<OrgNTP>();
            for (int i = 0; i < user.Programs.Count; i++)
            {
                StoredNTp ntp = c.Store.FindNTp(user.Programs[i]);
                if (ntp != null)
                {
                    ntps.Add(new OrgNTP { NTp = ntp.Item.Instance, Seq = (i + 1).ToString(CultureInfo.InvariantCulture), sTitle = ntp.Item.sTitle, IsGuidedProgram = user.IsGuidedProgram });
                }
            }
            return Json.Ok(new OrgUserPrograms
            {
                Result = "Success",
                Data = new OrgUserProgramsData { NTPs = ntps.ToArray(), iCurNTp = Math.Max(1, user.iCurNTp), IsGuidedProgram = user.IsGuidedProgram },
            });
        }

        /// <summary>
        /// admin/AssignProgramToUser&amp;User=: the queue from the current program on is replaced by
        /// the given sequence; programs already done (sent with an empty Id) stay as they were.
        /// </summary>
        private static IResult AssignProgramToUser(Caller c)
        {
            User user = Target(c, "User");
            PutAssignProgramToUser body = Json.Body<PutAssignProgramToUser>(c.Context);
            if (user == null || body == null || body.ProgramSequence == null)
            {
                return Json.Fail("User not found.");
            }
            List<string> queue = body.ProgramSequence.OrderBy(s => s.Sequence).Where(s => !string.IsNullOrWhiteSpace(s.Id)).Select(s => s.Id.Trim()).ToList();
            if (queue.Any(id => c.Store.FindNTp(id) == null))
            {
                return Json.Fail("A program was not found.");
            }
            int current = Math.Max(1, user.iCurNTp);
            string before = c.Store.CurrentProgram(user)?.Item.Instance;
            user.Programs = user.Programs.Take(current - 1).Concat(queue).ToList();
            user.iCurNTp = current;
            user.IsGuidedProgram = body.IsGuidedProgram;
            if (c.Store.CurrentProgram(user)?.Item.Instance != before)
            {
                user.ProgramSessionsDone = 0;
            }
            return Json.Success();
        }

        /// <summary>
        /// admin/AssignProgramToUsers: the program joins the end of each selected user's queue.
        /// </summary>
        private static IResult AssignProgramToUsers(Caller c)
        {
            PutAssignProgramToUser body = Json.Body<PutAssignProgramToUser>(c.Context);
            PutAssignProgramToUserSequence entry = body?.ProgramSequence?.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s.Id));
            if (entry == null || c.Store.FindNTp(entry.Id.Trim()) == null)
            {
                return Json.Fail("The program was not found.");
            }
            List<User> users = Tables.SelectedUsers(c, "Users", false).Where(u => u.Role == "END_USER" && !u.IsInvite).ToList();
            foreach (User user in users)
            {
                bool hadCurrent = c.Store.CurrentProgram(user) != null;
                user.Programs.Add(entry.Id.Trim());
                if (!hadCurrent)
                {
                    user.iCurNTp = user.Programs.Count;
                    user.ProgramSessionsDone = 0;
                }
            }
            return Json.Success(users.Count.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// admin/UpdateProgramCounter&amp;user=: skips to the next program of the queue.
        /// </summary>
        private static IResult UpdateProgramCounter(Caller c)
        {
            User user = Target(c, "user");
            if (user == null)
            {
                return Json.Fail("User not found.");
            }
            if (Math.Max(1, user.iCurNTp) >= user.Programs.Count)
            {
                return Json.Fail("There is no next program in this user's queue.");
            }
            user.iCurNTp = Math.Max(1, user.iCurNTp) + 1;
            user.ProgramSessionsDone = 0;
            return Json.Success(user.iCurNTp.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Removes users with their sessions, trials, answers and tokens. A trainer's users and
        /// groups go to the caller.
        /// </summary>
        private static IResult DeleteUsers(Caller c, List<User> users)
        {
            Store store = c.Store;
            HashSet<string> ids = new HashSet<string>(users.Where(u => u != c.User).Select(u => u.Instance));
            foreach (User user in store.Users.Where(u => ids.Contains(u.AdminId)))
            {
                user.AdminId = c.User.Instance;
            }
            foreach (Group group in store.Groups.Where(g => ids.Contains(g.OwnerId)))
            {
                group.OwnerId = c.User.Instance;
            }
            store.Users.RemoveAll(u => ids.Contains(u.Instance));
            store.Sessions.RemoveAll(s => ids.Contains(s.UserId));
            store.Trials.RemoveAll(t => ids.Contains(t.UserId));
            store.EadResults.RemoveAll(r => ids.Contains(r.UserId));
            foreach (string token in store.Tokens.Where(t => ids.Contains(t.Value.UserId)).Select(t => t.Key).ToList())
            {
                store.Tokens.Remove(token);
            }
            return Json.Success(ids.Count.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// A new password for a user: a one-time code the admin passes on (GenerateOTP), or one
        /// sent to the user's e-mail. Either way it must be changed at the next login.
        /// </summary>
        private static IResult NewPassword(Caller c, bool byEmail)
        {
            User user = Target(c, "userid");
            if (user == null || user.IsInvite)
            {
                return Json.Fail("User not found.");
            }
            if (byEmail && (user.Email ?? "").IndexOf('@') < 0)
            {
                return Json.Fail("This user has no e-mail address.");
            }
            string code = Random.Shared.Next(100000, 1000000).ToString(CultureInfo.InvariantCulture);
            user.Password = Store.Sha1(code);
            user.ForceChangePassword = true;
            return byEmail ? Json.Success("A new password was sent to " + user.Email + ".") : Json.Success(code);
        }

        private static IResult TransferOrgUsers(Caller c)
        {
            PutTransferOrgUsersData body = Json.Body<PutTransferOrgUsersData>(c.Context);
            if (body == null || body.Users == null || body.Users.Count == 0)
            {
                return Json.Fail("No user given.");
            }
            // Every answer is checked before any is applied, so a refused answer changes nothing.
            if (body.Users.Any(a => c.Org.TransferRequests.All(r => r.Instance != a.Instance)))
            {
                return Json.Fail("Request not found.");
            }
            int accepted = body.Users.Count(a => a.IsTransfer);
            string refusal = accepted > 0 ? LicenceRefusal(c.Store, c.Org, new User { Role = "END_USER", UserPackage = "external", IsB2B2C = true }, accepted) : null;
            if (refusal != null)
            {
                return Json.Fail(refusal);
            }
            foreach (PostTransferOrgUsersUser answer in body.Users)
            {
                B2B2CRequestUser request = c.Org.TransferRequests.First(r => r.Instance == answer.Instance);
                if (answer.IsTransfer)
                {
                    User user = c.Store.FindUser(request.Instance) ?? NewMember(c, "END_USER", null, c.Org.DefaultGroupId, null);
                    user.OrgId = c.Org.Instance;
                    user.Role = "END_USER";
                    user.UserPackage = "external";
                    user.IsB2B2C = true;
                    if (c.Store.FindUser(request.Instance) == null)
                    {
                        user.Instance = request.Instance;
                        user.FirstName = request.FirstName;
                        user.LastName = request.LastName;
                        user.Email = request.Email;
                        user.Package = PackageFor("END_USER", user.UserPackage, false);
                        c.Store.Users.Add(user);
                    }
                }
                c.Org.TransferRequests.Remove(request);
            }
            return Json.Success();
        }

        // ----- Groups -----

        private static IResult CreateGroup(Caller c)
        {
            PutGroupInfo body = Json.Body<PutGroupInfo>(c.Context);
            if (body == null || string.IsNullOrWhiteSpace(body.Name))
            {
                return Json.Fail("The group needs a name.");
            }
            if (c.Store.Groups.Any(g => g.OrgId == c.Org.Instance && string.Equals(g.Name, body.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                return Json.Fail("A group with this name already exists.");
            }
            Group group = new Group { Instance = Store.NewId(), OrgId = c.Org.Instance, Name = body.Name.Trim(), Description = body.Description ?? "", OwnerId = c.User.Instance };
            c.Store.Groups.Add(group);
            return Json.Success(group.Instance);
        }

        private static IResult UpdateGroupInfo(Caller c)
        {
            Group group = Tables.FilterGroups(c).FirstOrDefault(g => g.Instance == Json.Query(c.Context, "Id"));
            PutGroupInfo body = Json.Body<PutGroupInfo>(c.Context);
            if (group == null || body == null)
            {
                return Json.Fail("Group not found.");
            }
            if (string.IsNullOrWhiteSpace(body.Name))
            {
                return Json.Fail("The group needs a name.");
            }
            if (c.Store.Groups.Any(g => g != group && g.OrgId == c.Org.Instance && string.Equals(g.Name, body.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                return Json.Fail("A group with this name already exists.");
            }
            group.Name = body.Name.Trim();
            group.Description = body.Description ?? "";
            return Json.Success();
        }

        private static IResult DeleteGroups(Caller c)
        {
            List<Group> groups = Tables.SelectedGroups(c, "ids");
            HashSet<string> ids = new HashSet<string>(groups.Select(g => g.Instance));
            // The users of a deleted group move to the organisation's default group.
            string defaultGroup = ids.Contains(c.Org.DefaultGroupId) ? "" : c.Org.DefaultGroupId ?? "";
            foreach (User user in c.Store.Users.Where(u => ids.Contains(u.GroupId)))
            {
                user.GroupId = defaultGroup;
            }
            if (ids.Contains(c.Org.DefaultGroupId))
            {
                c.Org.DefaultGroupId = "";
            }
            c.Store.Groups.RemoveAll(g => ids.Contains(g.Instance));
            return Json.Success(ids.Count.ToString(CultureInfo.InvariantCulture), ids.Count + " groups deleted.");
        }

        // ----- Trainer comments -----

        private static IResult SetTrainerComment(Caller c)
        {
            StoredSession session = c.Store.FindSession(Json.Query(c.Context, "sessionId"));
            PutTrainerCommentData body = Json.Body<PutTrainerCommentData>(c.Context);
            if (session == null || body == null || !Tables.CanManage(c, c.Store.FindUser(session.UserId)))
            {
                return Json.Fail("Session not found.");
            }
            if (string.IsNullOrWhiteSpace(body.Comment))
            {
                return Json.Fail("The comment is empty.");
            }
            session.Data.TrainerComment = body.Comment.Trim();
            session.Data.TrainerCommentState = body.IsShownToUser ? "unread" : "hidden";
            session.IsTrainerCommentShown = body.IsShownToUser;
            session.TrainerId = c.User.Instance;
            session.TrainerCommentDate = Store.Now();
            return Json.Success();
        }
    }
}
