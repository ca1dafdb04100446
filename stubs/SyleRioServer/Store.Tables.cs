// Stands in for the SyleRio web service's tables and computations behind the stats, training, coach, onboarding, content and file endpoints.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SyleRio.Onboarding;
using UnityEngine;

namespace SyleRioServer
{
    /// <summary>
    /// An onboarding sequence and when it is offered: its trigger, the "name" parameter it answers
    /// (empty for any) and the audience ("admin", "enduser" or empty for both).
    /// </summary>
    [Serializable]
    public class OnboardingSequenceEntry
    {
        public string Trigger;
        public string Name;
        public string Audience;
        public Sequence Sequence;
    }

    /// <summary>
    /// A news article and who reads it: "admin" (organisation dashboard) or "coach".
    /// </summary>
    [Serializable]
    public class NewsArticleEntry
    {
        public string Audience;
        public NewsArticleInfo Article;
    }

    /// <summary>
    /// A file of the protected media storage (EndUser/GetS3File), its bytes in base64.
    /// </summary>
    [Serializable]
    public class StoredFile
    {
        public string Path;
        public string ContentType;
        public string Base64;
    }

    [Serializable]
    public class LoggedEvent
    {
        public string UserId;
        public string Type;
        public string Data;
        public string Date;
    }

    /// <summary>
    /// A support request (Account/SubmitContactForm).
    /// </summary>
    [Serializable]
    public class ContactRequest
    {
        public string UserId;
        public string FirstName;
        public string LastName;
        public string Email;
        public string Type;
        public string Description;
        public int PlatformId;
        public int OS;
        public string PurchaseOption;
        public string Quantity;
        public string Date;
    }

    /// <summary>
    /// An e-mail the service sent (the outbox): its kind, its recipient and the link it carries.
    /// </summary>
    [Serializable]
    public class SentEmail
    {
        public string UserId;
        public string Kind;
        public string To;
        public string Link;
        public string Date;
    }

    [Serializable]
    public class BusinessAddress
    {
        public string UserId;
        public string Address;
    }

    /// <summary>
    /// A signed link to a stored file, valid until Expires.
    /// </summary>
    public class FileGrant
    {
        public string Path;
        public DateTime Expires;
    }

    public partial class Store
    {
        public List<OnboardingSequenceEntry> OnboardingSequences = new List<OnboardingSequenceEntry>();
        public List<NewsArticleEntry> NewsArticles = new List<NewsArticleEntry>();
        public List<StoredFile> Files = new List<StoredFile>();
        public string TermsText = "";

        public List<LoggedEvent> LoggedEvents = new List<LoggedEvent>();
        public List<ContactRequest> ContactRequests = new List<ContactRequest>();
        public List<SentEmail> SentEmails = new List<SentEmail>();
        public List<BusinessAddress> BusinessAddresses = new List<BusinessAddress>();

        private readonly Dictionary<string, FileGrant> _fileGrants = new Dictionary<string, FileGrant>();

        public Dictionary<string, FileGrant> FileGrants
        {
            get { return _fileGrants; }
        }

        /// <summary>
        /// Fills the content tables (onboarding sequences, news, files, terms) from a second seed
        /// file where the main seed left them empty.
        /// </summary>
        public void LoadContentSeed(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }
            Store seed = JsonUtility.FromJson<Store>(File.ReadAllText(path));
            lock (_lock)
            {
                if (OnboardingSequences.Count == 0)
                {
                    OnboardingSequences = seed.OnboardingSequences;
                }
                if (NewsArticles.Count == 0)
                {
                    NewsArticles = seed.NewsArticles;
                }
                if (Files.Count == 0)
                {
                    Files = seed.Files;
                }
                if (string.IsNullOrEmpty(TermsText))
                {
                    TermsText = seed.TermsText;
                }
            }
        }

        /// <summary>
        /// The end users an admin or trainer follows: all of the organisation's for its admin, and
        /// for a trainer those assigned to them or in a group they own. Invitations are left out.
        /// </summary>
        public List<User> FollowedEndUsers(User caller)
        {
            IEnumerable<User> users = UsersOf(caller.OrgId).Where(u => u.Role == "END_USER" && !u.IsInvite);
            if (!IsSuperAdminRole(caller.Role))
            {
                HashSet<string> groups = new HashSet<string>(Groups.Where(g => g.OwnerId == caller.Instance).Select(g => g.Instance));
                users = users.Where(u => u.AdminId == caller.Instance || (u.GroupId != null && groups.Contains(u.GroupId)));
            }
            return users.ToList();
        }

        /// <summary>
        /// The link a coach shares to have people sign up under them.
        /// </summary>
        public string ReferralLink(User user)
        {
            Org org = FindOrg(user.OrgId);
            return "https://signup.example/referral/" + (org != null && !string.IsNullOrEmpty(org.ReferralId) ? org.ReferralId + "/" : "") + user.Instance;
        }

        /// <summary>
        /// The posted trials of a session, in trial order.
        /// </summary>
        public List<SessionTrialData> TrialsOf(string sessionId)
        {
            return Trials.Where(t => !t.InProgress && t.Data.SessionID == sessionId).Select(t => t.Data).OrderBy(t => t.iTrialIndex).ToList();
        }

        private static readonly int[] SessionMilestones = { 1, 5, 10, 25, 50, 100 };

        /// <summary>
        /// What the session at index of a user's sessions achieved against the ones before it:
        /// a personal best, a perfect session, a session-count milestone; IsNear marks one that was
        /// nearly reached.
        /// </summary>
        public static List<Achievement> AchievementsFor(List<SessionData> sessions, int index)
        {
            List<Achievement> achievements = new List<Achievement>();
            SessionData session = sessions[index];
            List<float> earlier = sessions.Take(index).Where(s => s.fNormAt4 > 0).Select(s => s.fNormAt4).ToList();
            if (session.fNormAt4 > 0 && earlier.Count > 0)
            {
                float best = earlier.Max();
                if (session.fNormAt4 > best)
                {
                    achievements.Add(new Achievement { Name = "Personal Best", Description = "New best score: " + session.fNormAt4.ToString("0.00", CultureInfo.InvariantCulture) + " (previous " + best.ToString("0.00", CultureInfo.InvariantCulture) + ").", Icon = "personal_best" });
                }
                else if (session.fNormAt4 >= best * 0.95f)
                {
                    achievements.Add(new Achievement { Name = "Personal Best", Description = "Within 5% of your best score of " + best.ToString("0.00", CultureInfo.InvariantCulture) + ".", Icon = "personal_best", IsNear = true });
                }
            }

            int possible = session.iTargets * session.iTrials;
            if (possible > 0)
            {
                if (session.iNumberOfCorrectSelections >= possible)
                {
                    achievements.Add(new Achievement { Name = "Perfect Session", Description = "Every target of every trial found.", Icon = "perfect_session" });
                }
                else if (session.iNumberOfCorrectSelections >= possible * 0.9f)
                {
                    achievements.Add(new Achievement { Name = "Perfect Session", Description = "Targets missed: " + (possible - session.iNumberOfCorrectSelections) + ".", Icon = "perfect_session", IsNear = true });
                }
            }

            int count = index + 1;
            if (SessionMilestones.Contains(count))
            {
                achievements.Add(new Achievement { Name = count == 1 ? "First Session" : count + " Sessions", Description = count == 1 ? "Your first session is done." : count + " sessions completed.", Icon = "sessions" });
            }
            else if (SessionMilestones.Contains(count + 1))
            {
                achievements.Add(new Achievement { Name = (count + 1) + " Sessions", Description = "One session to go.", Icon = "sessions", IsNear = true });
            }
            return achievements;
        }

        private static readonly int[] ImprovementSteps = { 10, 25, 50, 100 };

        /// <summary>
        /// The milestones a user reached, from their account and sessions: signing up, session
        /// counts, weekly streaks (3 or more sessions in a week), improvement rates and inactivity.
        /// </summary>
        public List<CoachUserMilestone> MilestonesOf(User user, DateTime now)
        {
            List<CoachUserMilestone> milestones = new List<CoachUserMilestone>();
            if (!string.IsNullOrEmpty(user.RegDate))
            {
                milestones.Add(new CoachUserMilestone { Id = UserTypeOf(user) == "baseline" ? "new_signup_baseline" : "new_signup", Type = "positive", Value = "", Date = user.RegDate });
            }

            List<SessionData> sessions = SessionsOf(user.Instance).Select(s => s.Data).ToList();
            for (int i = 0; i < sessions.Count; i++)
            {
                if (SessionMilestones.Contains(i + 1))
                {
                    milestones.Add(new CoachUserMilestone { Id = "complete_session", Type = "positive", Value = (i + 1).ToString(), Date = sessions[i].dDateRun });
                }
            }

            foreach (IGrouping<DateTime, SessionData> week in sessions.Where(s => ParseDate(s.dDateRun) != null)
                .GroupBy(s => WeekStart(ParseDate(s.dDateRun).Value)))
            {
                if (week.Count() >= 3)
                {
                    milestones.Add(new CoachUserMilestone { Id = "weekly_session_streak", Type = "positive", Value = week.Count().ToString(), Date = week.Last().dDateRun });
                }
            }

            List<SessionData> baseline = sessions.Where(s => s.fNormAt4 > 0).ToList();
            int step = 0;
            for (int i = 1; i < baseline.Count && step < ImprovementSteps.Length; i++)
            {
                while (step < ImprovementSteps.Length && (baseline[i].fNormAt4 - baseline[0].fNormAt4) / baseline[0].fNormAt4 * 100f >= ImprovementSteps[step] - 0.01f)
                {
                    milestones.Add(new CoachUserMilestone { Id = "improvement_rate", Type = "positive", Value = ImprovementSteps[step].ToString(), Date = baseline[i].dDateRun });
                    step++;
                }
            }

            DateTime? last = sessions.Count > 0 ? ParseDate(sessions[sessions.Count - 1].dDateRun) : null;
            if (last != null && (now - last.Value).TotalDays >= 7)
            {
                int days = (int)(now - last.Value).TotalDays;
                string value = days < 30 ? days + ",day" : (days / 30) + ",month";
                milestones.Add(new CoachUserMilestone { Id = "session_inactivity", Type = "negative", Value = value, Date = ToApiDate(last.Value.AddDays(7)) });
            }
            return milestones;
        }

        private static DateTime WeekStart(DateTime date)
        {
            return date.Date.AddDays(-(((int)date.DayOfWeek + 6) % 7));
        }
    }
}
