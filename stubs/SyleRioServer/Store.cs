// Stands in for the SyleRio web service's database: an in-memory store loaded from seed.json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace SyleRioServer
{
    /// <summary>
    /// An organisation with its defaults, licence pools and billing state.
    /// </summary>
    [Serializable]
    public class Org
    {
        public string Instance;
        public string Name;
        public string ReferralId;
        public string IconPath;
        public string LogoUrl;
        public string DefaultNTpInstance;
        public string DefaultGroupId;
        public int DefaultTarget;
        public float DefaultThreshold;
        public int DefaultTrialDuration;
        public int MaxConcurrentLogins;
        public bool IsLocal;
        public string DefaultDashboardOption;
        public bool DefaultOpenTrainingOption;
        public bool IsOptInLeaderboard;
        public bool IsQuestionnaireBuilderEnabled;
        public bool IsGuidedProgram;
        public bool IsRestrictAdminTraining;
        public bool IsAdvanced;
        public string TargetSetting;
        /// <summary>
        /// The help page's tiles and support e-mail as JSON ({"email": …, "squares": [{"icon", "url",
        /// "name", "role", "orgPaymentType"}]}), sent to the org's users as UserGuideURL.
        /// </summary>
        public string UserGuide;

        /// <summary>
        /// Licence pools by kind ("Full", "Baseline", "External", "Admin", "Enduser"); how many are
        /// used is counted from the users.
        /// </summary>
        public List<LicencePool> Licences = new List<LicencePool>();
        public string LicenseExpirationDate;
        public string PlanFrequency;
        public string Currency;

        /// <summary>
        /// False until a test sets it through Store.SetPaid; no HTTP route sets it.
        /// </summary>
        public bool IsPaid;
        public string FusebillId;
        public string CardFirstName;
        public string CardLastName;
        public string MaskedCardNumber;
        public int CardExpirationMonth;
        public int CardExpirationYear;
        public InvoiceAddress ShippingAddress;
        public InvoiceAddress BillingAddress;
        public bool IsBillingSameAsShipping;
        public TaxNumbers TaxNumbers;
        public List<InvoiceListInfo> Invoices = new List<InvoiceListInfo>();

        /// <summary>
        /// Users of other accounts asking to move into this organisation (admin/GetOrgUserTransfers).
        /// </summary>
        public List<B2B2CRequestUser> TransferRequests = new List<B2B2CRequestUser>();
    }

    [Serializable]
    public class LicencePool
    {
        public string Type;
        public int Total;
        public string PaymentType;
    }

    /// <summary>
    /// A user of any role: "ORG_SUADMIN" (the organisation's admin), "ORG_ADMIN" (a trainer),
    /// "END_USER", or "SUADMIN". An invitation not yet accepted is a user with IsInvite set.
    /// </summary>
    [Serializable]
    public class User
    {
        public string Instance;
        public string OrgId;
        public string Email;
        public string FirstName;
        public string LastName;
        /// <summary>
        /// The lower-case SHA1 of the password, as the client sends it.
        /// </summary>
        public string Password;
        public string Role;
        public bool IsInvite;

        public string GroupId;
        /// <summary>
        /// The trainer (or admin) the user belongs to.
        /// </summary>
        public string AdminId;
        /// <summary>
        /// "0" active, "1" disabled.
        /// </summary>
        public string CurStatus = "0";
        /// <summary>
        /// "" or "full", "3d_baseline", "external"; the user type is read from it (UserTypeOf).
        /// </summary>
        public string UserPackage = "";
        public bool IsAbleToAddEndusers;
        public bool IsAbleToDoOpenTraining;
        public bool IsEnableLeaderboard;
        public string DashboardMode;
        public int Target;
        public float Threshold;
        public int TrialDuration;
        public bool IsGuidedProgram;
        public bool IsExternal;
        public bool IsB2C;
        public bool IsB2B2C;
        public bool AdvancedAdmin;
        public UserPackageInfo Package;

        public string RegDate;
        public string FirstLoginDate;
        public string LastLoginDate;
        public string LastActivity;
        public string LicenseExpirationDate;
        public string LicenseTerminationDate;
        public bool IsAutoRenew;
        public string ActivateOn;
        public int RenewalDayOfMonth;
        public string CancelReason;
        public string CancelFeedback;

        public string Gender;
        public string DOB;
        public string Purpose;
        public string Cognition;

        public bool AcceptedTerms;
        public bool ForceChangePassword;
        public bool IsVoiceRecognitionEnabled;
        public string LeaderboardState = "";
        public string UserTargetSetting = "";
        public string DashboardModeOrganization = "";
        public string DashboardModeEnduser = "";
        public string AnaglyphPreset;
        public AdvancedTrainingPreference AdvancedTrainingPreference;
        public bool HasAdvancedTrainingPreference;
        public int WeeklyGoalTotal;
        /// <summary>
        /// Under the free plan, when (UTC) the user's next session becomes available; empty when it
        /// already is.
        /// </summary>
        public string NextSessionAvailableOn = "";
        /// <summary>
        /// The page where the user can upgrade their package (shown when Package.HasUpgrade).
        /// </summary>
        public string PackageUpgradeURL = "";

        /// <summary>
        /// Onboarding sequences the user has closed.
        /// </summary>
        public List<string> SeenSequences = new List<string>();

        public List<SubAccountData> SubAccountsActive = new List<SubAccountData>();
        public List<SubAccountData> SubAccountsPending = new List<SubAccountData>();
        public int SubAccountSeats;
        public int SubAccountReminderCount;

        /// <summary>
        /// The user's program queue (NTp instances, in order) and the index of the current one.
        /// </summary>
        public List<string> Programs = new List<string>();
        public int iCurNTp;
        /// <summary>
        /// Sessions done in the current program; reset when the queue moves on.
        /// </summary>
        public int ProgramSessionsDone;
        /// <summary>
        /// Phases left out of the next session by the advanced-training popup.
        /// </summary>
        public List<string> ExcludedPhases = new List<string>();

        public string FullName
        {
            get { return (FirstName + " " + LastName).Trim(); }
        }
    }

    [Serializable]
    public class Group
    {
        public string Instance;
        public string OrgId;
        public string Name;
        public string Description;
        /// <summary>
        /// The admin or trainer who created the group.
        /// </summary>
        public string OwnerId;
    }

    /// <summary>
    /// A program (NTp). OrgId is empty for the default programs every organisation sees.
    /// </summary>
    [Serializable]
    public class StoredNTp
    {
        public string OrgId;
        public string OwnerId;
        public GetOrgProgramsResponseNTP Item;
    }

    /// <summary>
    /// A program phase (NTPPh). IsPreset marks the phases offered as presets in the builder.
    /// </summary>
    [Serializable]
    public class StoredPhase
    {
        public string OrgId;
        public bool IsPreset;
        public GetOrgProgramsResponseNTPPh Item;
    }

    /// <summary>
    /// A session template (NTe).
    /// </summary>
    [Serializable]
    public class StoredNTe
    {
        public string OrgId;
        public bool IsPreset;
        public GetOrgProgramsResponseNTe Item;
    }

    /// <summary>
    /// A questionnaire (EAD). Items are the builder's pages; the pages shown before a session are
    /// Preitems and those after it Postitems.
    /// </summary>
    [Serializable]
    public class StoredEAD
    {
        public string OrgId;
        public bool IsPreset;
        public GetOrgProgramsResponseEAD Item;
        public EADItem[] Preitems;
        public EADItem[] Postitems;
    }

    /// <summary>
    /// A session posted by a user, with the trainer's comment on it.
    /// </summary>
    [Serializable]
    public class StoredSession
    {
        public string UserId;
        public SessionData Data;
        public CapturedData Captured;
        public bool IsTrainerCommentShown;
        public string TrainerId;
        public string TrainerCommentDate;
    }

    /// <summary>
    /// A trial posted during a session (enduser/SaveTrialResults), or the in-progress state of a
    /// session (enduser/SetUserVelvoLioInProgress) when InProgress is set.
    /// </summary>
    [Serializable]
    public class StoredTrial
    {
        public string UserId;
        public bool InProgress;
        public string PostedOn;
        public SessionTrialData Data;
    }

    [Serializable]
    public class StoredEadResult
    {
        public string UserId;
        public EADResults Data;
    }

    /// <summary>
    /// An issued access token. AdminUserId is set when an admin acts as an end user.
    /// </summary>
    public class TokenRecord
    {
        public string AccessToken;
        public string RefreshToken;
        public string UserId;
        public string AdminUserId;
        public DateTime Issued;
        public DateTime Expires;
        public DateTime LastActivity;
    }

    /// <summary>
    /// The whole in-memory model. Every read or change of it is done inside lock (store.Lock).
    /// Public fields are the seed file's keys.
    /// </summary>
    [Serializable]
    public partial class Store
    {
        public const string DateFormat = "yyyy-MM-ddTHH:mm:ss";

        public List<Org> Orgs = new List<Org>();
        public List<User> Users = new List<User>();
        public List<Group> Groups = new List<Group>();
        public List<StoredNTp> NTps = new List<StoredNTp>();
        public List<StoredPhase> Phases = new List<StoredPhase>();
        public List<StoredNTe> NTes = new List<StoredNTe>();
        public List<StoredEAD> EADs = new List<StoredEAD>();
        public List<GetOrgProgramsResponsePurposes> Purposes = new List<GetOrgProgramsResponsePurposes>();
        public List<DualTask> DualTasks = new List<DualTask>();
        public List<TargetSetting> TargetSettings = new List<TargetSetting>();
        public List<ExerciseTip> Tips = new List<ExerciseTip>();

        public List<StoredSession> Sessions = new List<StoredSession>();
        public List<StoredTrial> Trials = new List<StoredTrial>();
        public List<StoredEadResult> EadResults = new List<StoredEadResult>();

        private readonly object _lock = new object();
        private readonly Dictionary<string, TokenRecord> _tokens = new Dictionary<string, TokenRecord>();

        public object Lock
        {
            get { return _lock; }
        }

        public Dictionary<string, TokenRecord> Tokens
        {
            get { return _tokens; }
        }

        /// <summary>
        /// Reads the seed file (Unity JSON rules, as the app's classes expect).
        /// </summary>
        public static Store Load(string path)
        {
            Store store = JsonUtility.FromJson<Store>(File.ReadAllText(path));
            return store ?? new Store();
        }

        public static string NewId()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 16);
        }

        public static string Now()
        {
            return DateTime.UtcNow.ToString(DateFormat, CultureInfo.InvariantCulture);
        }

        public static string ToApiDate(DateTime date)
        {
            return date.ToString(DateFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// An API date string as UTC, or null when it is empty or unreadable.
        /// </summary>
        public static DateTime? ParseDate(string text)
        {
            DateTime result;
            if (!string.IsNullOrEmpty(text) && DateTime.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result))
            {
                return result;
            }
            return null;
        }

        public static string Sha1(string text)
        {
            byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(text));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        public Org FindOrg(string orgId)
        {
            return Orgs.FirstOrDefault(o => o.Instance == orgId);
        }

        public User FindUser(string userId)
        {
            return Users.FirstOrDefault(u => u.Instance == userId);
        }

        public User FindUserByEmail(string email)
        {
            return Users.FirstOrDefault(u => !u.IsInvite && string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
        }

        public Group FindGroup(string groupId)
        {
            return Groups.FirstOrDefault(g => g.Instance == groupId);
        }

        public IEnumerable<User> UsersOf(string orgId)
        {
            return Users.Where(u => u.OrgId == orgId);
        }

        public static bool IsAdminRole(string role)
        {
            return role == "ORG_SUADMIN" || role == "ORG_ADMIN" || role == "SUADMIN";
        }

        public static bool IsSuperAdminRole(string role)
        {
            return role == "ORG_SUADMIN" || role == "SUADMIN";
        }

        /// <summary>
        /// The programs, phases, templates and questionnaires an organisation sees: its own and the
        /// defaults (OrgId empty).
        /// </summary>
        public IEnumerable<StoredNTp> NTpsOf(string orgId)
        {
            return NTps.Where(p => string.IsNullOrEmpty(p.OrgId) || p.OrgId == orgId);
        }

        public IEnumerable<StoredPhase> PhasesOf(string orgId)
        {
            return Phases.Where(p => string.IsNullOrEmpty(p.OrgId) || p.OrgId == orgId);
        }

        public IEnumerable<StoredNTe> NTesOf(string orgId)
        {
            return NTes.Where(p => string.IsNullOrEmpty(p.OrgId) || p.OrgId == orgId);
        }

        public IEnumerable<StoredEAD> EADsOf(string orgId)
        {
            return EADs.Where(p => string.IsNullOrEmpty(p.OrgId) || p.OrgId == orgId);
        }

        public StoredNTp FindNTp(string instance)
        {
            return NTps.FirstOrDefault(p => p.Item.Instance == instance);
        }

        public StoredPhase FindPhase(string instance)
        {
            return Phases.FirstOrDefault(p => p.Item.Instance == instance);
        }

        public StoredNTe FindNTe(string instance)
        {
            return NTes.FirstOrDefault(p => p.Item.Instance == instance);
        }

        public StoredEAD FindEAD(string instance)
        {
            return EADs.FirstOrDefault(p => p.Item.Instance == instance);
        }

        /// <summary>
        /// A user's posted sessions in the order they were run.
        /// </summary>
        public List<StoredSession> SessionsOf(string userId)
        {
            return Sessions.Where(s => s.UserId == userId).OrderBy(s => s.Data.SessionNumber).ToList();
        }

        public StoredSession FindSession(string sessionId)
        {
            return Sessions.FirstOrDefault(s => s.Data.SessionID == sessionId);
        }

        /// <summary>
        /// Licences of a kind in use: active users and pending invitations of the organisation
        /// holding one (LicenceTypeOf).
        /// </summary>
        public int LicencesUsed(string orgId, string type)
        {
            Org org = FindOrg(orgId);
            return UsersOf(orgId).Count(u => u.CurStatus != "1" && org != null && string.Equals(LicenceTypeOf(org, u), type, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The licence pool a user takes: "Admin" for a trainer, "Enduser" for an end user of an
        /// organisation on a restriction plan, otherwise the user type ("Full", "Baseline",
        /// "External"); null for the organisation's admin.
        /// </summary>
        public string LicenceTypeOf(Org org, User user)
        {
            if (user.Role == "ORG_ADMIN")
            {
                return "Admin";
            }
            if (user.Role != "END_USER")
            {
                return null;
            }
            LicencePool full = FindLicence(org, "Full");
            if (full != null && (full.PaymentType ?? "").Contains("restriction"))
            {
                return "Enduser";
            }
            string type = UserTypeOf(user);
            return char.ToUpperInvariant(type[0]) + type.Substring(1);
        }

        /// <summary>
        /// Licences of a kind still free; int.MaxValue on a pay-as-you-go pool.
        /// </summary>
        public int LicencesLeft(Org org, string type)
        {
            LicencePool pool = FindLicence(org, type);
            if (pool == null)
            {
                return 0;
            }
            if (pool.PaymentType == "pay-as-you-go")
            {
                return int.MaxValue;
            }
            return Math.Max(0, pool.Total - LicencesUsed(org.Instance, type));
        }

        /// <summary>
        /// "baseline", "external" or "full", from the user's package.
        /// </summary>
        public static string UserTypeOf(User user)
        {
            string package = (user.UserPackage ?? "").ToLowerInvariant();
            if (package.Contains("baseline"))
            {
                return "baseline";
            }
            return package.Contains("external") || user.IsExternal ? "external" : "full";
        }

        public LicencePool FindLicence(Org org, string type)
        {
            return org.Licences.FirstOrDefault(l => string.Equals(l.Type, type, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Stores a finished session posted by user (enduser/SetUserVelvoLioResults, or the
        /// encrypted upload) and moves the user along the program. Returns null when a session
        /// with the same SessionID was already stored.
        /// </summary>
        public StoredSession RecordSession(User user, CapturedData captured)
        {
            SessionTrialData posted = captured.Session ?? new SessionTrialData();
            if (!string.IsNullOrEmpty(posted.SessionID) && FindSession(posted.SessionID) != null)
            {
                return null;
            }

            SessionData data = new SessionData();
            foreach (FieldInfo field in typeof(SessionData).GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                FieldInfo source = typeof(SessionTrialData).GetField(field.Name, BindingFlags.Instance | BindingFlags.Public);
                if (source != null && source.FieldType == field.FieldType)
                {
                    field.SetValue(data, source.GetValue(posted));
                }
            }
            data.fScore = (float)posted.fScore;
            data.SessionID = string.IsNullOrEmpty(posted.SessionID) ? NewId() : posted.SessionID;
            // Numbered from 0, as the app reads SessionData.SessionNumber (it shows number + 1).
            data.SessionNumber = Sessions.Count(s => s.UserId == user.Instance);
            data.dDateRun = string.IsNullOrEmpty(posted.dDateRun) ? Now() : posted.dDateRun;
            data.sDateRunTimezone = string.IsNullOrEmpty(posted.sDateRunTimezone) ? "UTC" : posted.sDateRunTimezone;
            data.sDateRunUTCOffset = "+00:00";
            data.NTeTemplate = captured.NTeTemplate;
            StoredNTp ntp = FindNTp(posted.sNTP);
            StoredPhase phase = FindPhase(posted.sNTPPh);
            StoredNTe nte = FindNTe(posted.sNTe);
            data.sNTPTitle = ntp != null ? ntp.Item.sTitle : "";
            data.sNTPPhTitle = phase != null ? phase.Item.sTitle : "";
            data.sNTeTitle = nte != null ? nte.Item.sTitle : "";
            data.TrainerComment = "";
            data.TrainerCommentState = "";

            StoredSession session = new StoredSession { UserId = user.Instance, Data = data, Captured = captured };
            Sessions.Add(session);
            if (!posted.bOpenTraining)
            {
                CountProgramSession(user);
            }
            return session;
        }

        /// <summary>
        /// Stores a trial posted during a session. Returns false when that trial of that session
        /// was already stored.
        /// </summary>
        public bool RecordTrial(User user, TrialData trial)
        {
            if (Trials.Any(t => !t.InProgress && t.UserId == user.Instance && t.Data.SessionID == trial.SessionID && t.Data.iTrialIndex == trial.iTrialIndex))
            {
                return false;
            }
            Trials.Add(new StoredTrial { UserId = user.Instance, PostedOn = Now(), Data = new SessionTrialData(trial) });
            return true;
        }

        /// <summary>
        /// Stores a questionnaire answered by user; a second copy for the same questionnaire,
        /// session and trial replaces the first.
        /// </summary>
        public void RecordEadResult(User user, EADResults result)
        {
            EadResults.RemoveAll(r => r.UserId == user.Instance && r.Data.Instance == result.Instance && r.Data.SessionId == result.SessionId && r.Data.TrialId == result.TrialId && r.Data.DataType == result.DataType);
            EadResults.Add(new StoredEadResult { UserId = user.Instance, Data = result });
        }

        /// <summary>
        /// The program the user is in (1-based iCurNTp into the queue), or null.
        /// </summary>
        public StoredNTp CurrentProgram(User user)
        {
            int index = Math.Max(1, user.iCurNTp) - 1;
            return index < user.Programs.Count ? FindNTp(user.Programs[index]) : null;
        }

        /// <summary>
        /// Total sessions of a program: the sessions of every group of every phase.
        /// </summary>
        public int ProgramSessionCount(StoredNTp ntp)
        {
            return PhasesOfProgram(ntp).Sum(p => (p.Item.SessionGroups ?? new GetOrgProgramsResponseNTPPhGroups[0]).Sum(g => g.NumSessions));
        }

        public List<StoredPhase> PhasesOfProgram(StoredNTp ntp)
        {
            if (ntp == null || ntp.Item.NTPPh == null)
            {
                return new List<StoredPhase>();
            }
            return ntp.Item.NTPPh.Select(FindPhase).Where(p => p != null).ToList();
        }

        /// <summary>
        /// Counts a program session; once the program is done the user moves to the next program
        /// of the queue (the last one repeats its last group).
        /// </summary>
        public void CountProgramSession(User user)
        {
            StoredNTp ntp = CurrentProgram(user);
            if (ntp == null)
            {
                return;
            }
            user.ProgramSessionsDone++;
            if (user.ProgramSessionsDone >= ProgramSessionCount(ntp) && Math.Max(1, user.iCurNTp) < user.Programs.Count)
            {
                user.iCurNTp = Math.Max(1, user.iCurNTp) + 1;
                user.ProgramSessionsDone = 0;
            }
        }

        /// <summary>
        /// The user's initial baseline: the fNormAt4 score of the first session that has one.
        /// </summary>
        public float InitialBaseline(string userId)
        {
            StoredSession first = SessionsOf(userId).FirstOrDefault(s => s.Data.fNormAt4 > 0);
            return first != null ? first.Data.fNormAt4 : 0f;
        }

        /// <summary>
        /// The user's final (current) baseline: the fNormAt4 score of the last session that has one.
        /// </summary>
        public float FinalBaseline(string userId)
        {
            StoredSession last = SessionsOf(userId).LastOrDefault(s => s.Data.fNormAt4 > 0);
            return last != null ? last.Data.fNormAt4 : 0f;
        }

        /// <summary>
        /// Improvement of the final over the initial baseline, in percent (0 without a baseline).
        /// </summary>
        public float Improvement(string userId)
        {
            float initial = InitialBaseline(userId);
            return initial > 0 ? (FinalBaseline(userId) - initial) / initial * 100f : 0f;
        }

        /// <summary>
        /// The date of the user's last session, or null.
        /// </summary>
        public string LastSessionDate(string userId)
        {
            StoredSession last = SessionsOf(userId).LastOrDefault();
            return last != null ? last.Data.dDateRun : null;
        }

        /// <summary>
        /// For tests only: marks an organisation as paid. No HTTP route reaches this.
        /// </summary>
        public void SetPaid(string orgId, bool paid)
        {
            lock (_lock)
            {
                Org org = FindOrg(orgId);
                if (org != null)
                {
                    org.IsPaid = paid;
                }
            }
        }
    }
}
