// Stands in for the SyleRio web service's organisation tables: users, trainers and groups, filtered, sorted and paged as the query says.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SyleRioServer.Endpoints
{
    public static class Tables
    {
        public static void Map(WebApplication app)
        {
            app.MapGet("/api/admin/GetUsers", (HttpContext ctx) => Auth.HandleAdmin(ctx, c =>
            {
                List<OrgUser> rows = FilterUsers(c, false).Select(u => UserRow(c.Store, u)).ToList();
                PaginationData page;
                OrgUser[] items = Page(c.Context, Sort(c.Context, rows), out page);
                return Json.Ok(new OrgUsersDataResult { Result = "Success", Data = new OrgUsersData { Pagination = page, Users = items } });
            }));
            app.MapGet("/api/admin/GetAdmins", (HttpContext ctx) => Auth.HandleAdmin(ctx, c =>
            {
                List<OrgAdmin> rows = FilterUsers(c, true).Select(u => AdminRow(c.Store, u)).ToList();
                PaginationData page;
                OrgAdmin[] items = Page(c.Context, Sort(c.Context, rows), out page);
                return Json.Ok(new OrgAdminsDataResult { Result = "Success", Data = new OrgAdminsData { Pagination = page, Users = items } });
            }));
            app.MapGet("/api/admin/GetGroups", (HttpContext ctx) => Auth.HandleAdmin(ctx, c =>
            {
                List<OrgGroup> rows = FilterGroups(c).Select(g => GroupRow(c.Store, g)).ToList();
                PaginationData page;
                OrgGroup[] items = Page(c.Context, Sort(c.Context, rows), out page);
                return Json.Ok(new OrgGroupsDataResult { Result = "Success", Data = new OrgGroupsData { Pagination = page, Groups = items } });
            }));
        }

        /// <summary>
        /// "0" pending (no session yet), "1" active (a session in the last 7 days), "2" recently
        /// active (30 days), "3" recently inactive (90 days), "4" inactive (older).
        /// </summary>
        public static string ActivityOf(Store store, User user)
        {
            DateTime? last = Store.ParseDate(store.LastSessionDate(user.Instance));
            if (!last.HasValue)
            {
                return "0";
            }
            double days = (DateTime.UtcNow - last.Value).TotalDays;
            return days <= 7 ? "1" : days <= 30 ? "2" : days <= 90 ? "3" : "4";
        }

        /// <summary>
        /// The status the tables show: "0" active, "1" disabled, "2" awaiting registration.
        /// </summary>
        public static string StatusOf(User user)
        {
            return user.IsInvite ? "2" : user.CurStatus;
        }

        public static OrgUser UserRow(Store store, User user)
        {
            OrgUser row = new OrgUser();
            FillRow(store, user, row);
            return row;
        }

        public static OrgAdmin AdminRow(Store store, User user)
        {
            OrgAdmin row = new OrgAdmin();
            FillRow(store, user, row);
            row.NumGroups = store.Groups.Count(g => g.OwnerId == user.Instance).ToString(CultureInfo.InvariantCulture);
            row.NumUsers = store.Users.Count(u => u.AdminId == user.Instance && u.Role == "END_USER").ToString(CultureInfo.InvariantCulture);
            row.IsAbleToAddEndusers = user.IsAbleToAddEndusers;
            return row;
        }

        private static void FillRow(Store store, User user, OrgUser row)
        {
            User admin = store.FindUser(user.AdminId);
            Group group = store.FindGroup(user.GroupId);
            StoredNTp ntp = store.CurrentProgram(user);
            row.Instance = user.Instance;
            row.FirstName = user.FirstName ?? "";
            row.LastName = user.LastName ?? "";
            row.Email = user.Email ?? "";
            row.Role = user.Role;
            row.AdminName = admin != null ? admin.FullName : "";
            row.GroupName = group != null ? group.Name : "";
            row.sCurrentNTp = ntp != null ? ntp.Item.Instance : "";
            row.CurStatus = StatusOf(user);
            row.InvitedUserId = user.AdminId ?? "";
            row.IsB2B2C = user.IsB2B2C;
            row.IsInvite = user.IsInvite;
            row.IsAbleToDoOpenTraining = user.IsAbleToDoOpenTraining;
            row.IsEnableLeaderboard = user.IsEnableLeaderboard;
            row.DashboardMode = user.DashboardMode ?? "";
            row.RegDate = user.RegDate ?? "";
            row.LastSessionDate = store.LastSessionDate(user.Instance) ?? "";
            row.LicenseExpirationDate = user.LicenseExpirationDate ?? "";
            row.LicenseTerminationDate = user.LicenseTerminationDate ?? "";
            row.ActivateOn = user.ActivateOn ?? "";
            row.IsAutoRenew = user.IsAutoRenew;
            row.RenewalDayOfMonth = user.RenewalDayOfMonth;
            row.UserPackage = user.UserPackage ?? "";
            row.UserType = Store.UserTypeOf(user);
            row.Target = user.Target;
            row.TrialDuration = user.TrialDuration;
            // One more than the sessions done, as the tables show SessionNumber - 1.
            row.SessionNumber = user.IsInvite ? 0 : store.SessionsOf(user.Instance).Count + 1;
            row.IsGuidedProgram = user.IsGuidedProgram;
            // The queue of an accepted member billed by the organisation can be changed; a
            // baseline package only holds its baseline.
            row.HasCustomizableProgram = !user.IsInvite && !user.IsB2B2C && !(user.UserPackage ?? "").Contains("baseline");
        }

        public static OrgGroup GroupRow(Store store, Group group)
        {
            User owner = store.FindUser(group.OwnerId);
            return new OrgGroup
            {
                Instance = group.Instance,
                GroupName = group.Name ?? "",
                Description = group.Description ?? "",
                Owner = owner != null ? owner.FullName : "",
                NumUsers = store.Users.Count(u => u.GroupId == group.Instance && u.Role == "END_USER"),
            };
        }

        /// <summary>
        /// The end users (or, with admins, the trainers) the caller may see, narrowed by the query's
        /// filters: Groups, Admins, Programs, Activity, LastSessionDate, UserType, CurStatus,
        /// SessionNumber, Name and ShowPending.
        /// </summary>
        public static IEnumerable<User> FilterUsers(Caller c, bool admins)
        {
            HttpContext ctx = c.Context;
            Store store = c.Store;
            IEnumerable<User> users = store.UsersOf(c.User.OrgId).Where(u => admins ? u.Role == "ORG_ADMIN" : u.Role == "END_USER");
            if (!c.IsSuperAdmin)
            {
                // A trainer sees the users given to them or in a group they own, and only
                // themself among the trainers.
                users = admins
                    ? users.Where(u => u.Instance == c.User.Instance)
                    : users.Where(u => u.AdminId == c.User.Instance || store.Groups.Any(g => g.Instance == u.GroupId && g.OwnerId == c.User.Instance));
            }

            string[] groups = Json.QueryList(ctx, "Groups");
            if (groups.Length > 0)
            {
                users = admins
                    ? users.Where(u => groups.Contains(u.GroupId) || store.Groups.Any(g => g.OwnerId == u.Instance && groups.Contains(g.Instance)))
                    : users.Where(u => groups.Contains(u.GroupId));
            }
            string[] trainers = Json.QueryList(ctx, "Admins");
            if (trainers.Length > 0)
            {
                users = users.Where(u => trainers.Contains(u.AdminId));
            }
            string[] programs = Json.QueryList(ctx, "Programs");
            if (programs.Length > 0)
            {
                users = users.Where(u =>
                {
                    StoredNTp ntp = store.CurrentProgram(u);
                    return ntp != null && programs.Contains(ntp.Item.Instance);
                });
            }
            string[] activity = Json.QueryList(ctx, "Activity");
            if (activity.Length > 0)
            {
                users = users.Where(u => !u.IsInvite && activity.Contains(ActivityOf(store, u)));
            }
            string[] lastSession = Json.QueryList(ctx, "LastSessionDate");
            if (lastSession.Length > 0)
            {
                users = users.Where(u =>
                {
                    DateTime? last = Store.ParseDate(store.LastSessionDate(u.Instance));
                    return last.HasValue && lastSession.Any(f => Compare(last.Value.Date, f, s => Store.ParseDate(s).GetValueOrDefault(DateTime.MaxValue).Date));
                });
            }
            string[] userTypes = Json.QueryList(ctx, "UserType");
            if (userTypes.Length > 0)
            {
                users = users.Where(u => userTypes.Contains(Store.UserTypeOf(u), StringComparer.OrdinalIgnoreCase));
            }
            string[] status = Json.QueryList(ctx, "CurStatus");
            if (status.Length > 0)
            {
                users = users.Where(u => status.Contains(StatusOf(u)));
            }
            string[] sessionNumber = Json.QueryList(ctx, "SessionNumber");
            if (sessionNumber.Length > 0)
            {
                users = users.Where(u =>
                {
                    int number = store.SessionsOf(u.Instance).Count + 1;
                    return sessionNumber.Any(f => Compare(number, f, s => int.Parse(s, CultureInfo.InvariantCulture)));
                });
            }
            string name = Json.Query(ctx, "Name");
            if (!string.IsNullOrWhiteSpace(name))
            {
                string search = name.Trim().ToLowerInvariant();
                users = users.Where(u => (u.FullName + " " + u.Email).ToLowerInvariant().Contains(search));
            }
            if (Json.Query(ctx, "ShowPending") == "0")
            {
                users = users.Where(u => !u.IsInvite);
            }
            return users.ToList();
        }

        /// <summary>
        /// Groups of the caller's organisation (a trainer's own), narrowed by AdminID (owners) and
        /// GroupName.
        /// </summary>
        public static IEnumerable<Group> FilterGroups(Caller c)
        {
            IEnumerable<Group> groups = c.Store.Groups.Where(g => g.OrgId == c.User.OrgId);
            if (!c.IsSuperAdmin)
            {
                groups = groups.Where(g => g.OwnerId == c.User.Instance);
            }
            string[] owners = Json.QueryList(c.Context, "AdminID");
            if (owners.Length > 0)
            {
                groups = groups.Where(g => owners.Contains(g.OwnerId));
            }
            string name = Json.Query(c.Context, "GroupName");
            if (!string.IsNullOrWhiteSpace(name))
            {
                groups = groups.Where(g => (g.Name ?? "").ToLowerInvariant().Contains(name.Trim().ToLowerInvariant()));
            }
            return groups.ToList();
        }

        /// <summary>
        /// The rows a bulk action applies to: the ids listed in the query parameter, or with
        /// exclude=true every row the filters match except those listed.
        /// </summary>
        public static List<User> SelectedUsers(Caller c, string listParameter, bool admins)
        {
            string[] ids = Json.QueryList(c.Context, listParameter);
            if (Json.QueryBool(c.Context, "exclude"))
            {
                return FilterUsers(c, admins).Where(u => !ids.Contains(u.Instance)).ToList();
            }
            return c.Store.UsersOf(c.User.OrgId).Where(u => ids.Contains(u.Instance) && CanManage(c, u)).ToList();
        }

        /// <summary>
        /// An organisation's admin manages every user of it; a trainer the users given to them or
        /// in a group they own.
        /// </summary>
        public static bool CanManage(Caller c, User user)
        {
            if (user == null || user.OrgId != c.User.OrgId)
            {
                return false;
            }
            return c.IsSuperAdmin || user.Instance == c.User.Instance || user.AdminId == c.User.Instance
                || c.Store.Groups.Any(g => g.Instance == user.GroupId && g.OwnerId == c.User.Instance);
        }

        public static List<Group> SelectedGroups(Caller c, string listParameter)
        {
            string[] ids = Json.QueryList(c.Context, listParameter);
            bool exclude = Json.QueryBool(c.Context, "exclude");
            return FilterGroups(c).Where(g => exclude != ids.Contains(g.Instance)).ToList();
        }

        /// <summary>
        /// A filter such as "=2024-01-31", ">=6" or "&lt;=21" applied to value.
        /// </summary>
        private static bool Compare<T>(T value, string filter, Func<string, T> parse) where T : IComparable<T>
        {
            try
            {
                if (filter.StartsWith(">="))
                {
                    return value.CompareTo(parse(filter.Substring(2))) >= 0;
                }
                if (filter.StartsWith("<="))
                {
                    return value.CompareTo(parse(filter.Substring(2))) <= 0;
                }
                return value.CompareTo(parse(filter.TrimStart('='))) == 0;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Sorts by Sort_by=asc(Column)|desc(Column): Column names a field of the row ("Name" is
        /// the full name, "Status" the status, "Program" the current program, "Group" the group).
        /// </summary>
        public static List<T> Sort<T>(HttpContext ctx, List<T> rows)
        {
            string sortBy = Json.Query(ctx, "Sort_by") ?? Json.Query(ctx, "Order") ?? "";
            bool descending = sortBy.StartsWith("desc", StringComparison.OrdinalIgnoreCase);
            int open = sortBy.IndexOf('(');
            string column = open >= 0 ? sortBy.Substring(open + 1).TrimEnd(')') : sortBy;
            Func<T, object> key = KeyOf<T>(column);
            IOrderedEnumerable<T> sorted = descending
                ? rows.OrderByDescending(key, RowComparer.Instance)
                : rows.OrderBy(key, RowComparer.Instance);
            return sorted.ToList();
        }

        private static Func<T, object> KeyOf<T>(string column)
        {
            Dictionary<string, string> aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Status", "CurStatus" }, { "Program", "sCurrentNTp" }, { "Group", "GroupName" },
                { "Admin", "AdminName" }, { "Trainer", "AdminName" }, { "Sessions", "SessionNumber" }, { "SessionCount", "SessionNumber" },
            };
            string name;
            if (aliases.TryGetValue(column, out name))
            {
                column = name;
            }
            FieldInfo field = typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(f => string.Equals(f.Name, column, StringComparison.OrdinalIgnoreCase));
            if (field != null)
            {
                return row => field.GetValue(row);
            }
            FieldInfo first = typeof(T).GetField("FirstName") ?? typeof(T).GetField("GroupName");
            FieldInfo last = typeof(T).GetField("LastName");
            return row => ((first != null ? first.GetValue(row) : "") + " " + (last != null ? last.GetValue(row) : "")).Trim();
        }

        /// <summary>
        /// Orders numbers as numbers, dates as dates and text without regard to case.
        /// </summary>
        private class RowComparer : IComparer<object>
        {
            public static readonly RowComparer Instance = new RowComparer();

            public int Compare(object a, object b)
            {
                string sa = Convert.ToString(a, CultureInfo.InvariantCulture) ?? "";
                string sb = Convert.ToString(b, CultureInfo.InvariantCulture) ?? "";
                double da;
                double db;
                if (double.TryParse(sa, NumberStyles.Float, CultureInfo.InvariantCulture, out da) && double.TryParse(sb, NumberStyles.Float, CultureInfo.InvariantCulture, out db))
                {
                    return da.CompareTo(db);
                }
                return string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The page PageNum (1-based) of NumRows rows; without NumRows every row is one page.
        /// </summary>
        public static T[] Page<T>(HttpContext ctx, List<T> rows, out PaginationData pagination)
        {
            int numRows = Json.QueryInt(ctx, "NumRows", 0);
            if (numRows <= 0)
            {
                numRows = Math.Max(1, rows.Count);
            }
            int numPages = Math.Max(1, (rows.Count + numRows - 1) / numRows);
            int pageNum = Math.Min(Math.Max(1, Json.QueryInt(ctx, "PageNum", 1)), numPages);
            pagination = new PaginationData { NumRows = numRows, NumPages = numPages, PageNum = pageNum, Total = rows.Count };
            return rows.Skip((pageNum - 1) * numRows).Take(numRows).ToArray();
        }
    }
}
