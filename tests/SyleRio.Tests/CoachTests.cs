/*
 * Drives the sub-account invite popup, the seats page and the coach page through their UI
 * components, and checks both the on-screen text and the records in a test server store that the
 * tests read and write directly. Each test seeds that store under Server.Store.Lock through Eve or
 * Member, then logs in and builds the screen with SceneBuilder. It pumps frames with RunUntilIdle
 * or FrameLoop so that asynchronous API calls finish before the assertions run. Edits made to the
 * store after a screen is shown make the server's state move on between display and submit. The
 * private helpers at the end build each screen with the prefabs and data its component needs, and
 * read rows, fields and milestones back out of their containers.
 */
using System;
using System.IO;
using System.Linq;
using SyleRioServer;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace SyleRio.Tests
{
    /// <summary>
    /// Family Pack sub-accounts and the coach page (J126–J131), run as the end user
    /// user@example.com: the invitation popup, the seats page, the referral links, partner sign-on,
    /// the network table and its milestone rows.
    /// </summary>
    public class CoachTests : AppTest
    {
        /// <summary>
        /// Generic error text that the client shows when the service refuses a request without a
        /// specific message. The tests compare against it where seats or coach access have run out.
        /// </summary>
        private const string Oops = "Oops, something went wrong. Please try again later.";

        [Fact]
        public void J126_TheFamilyPopupInvitesTheEnteredEmailsAndMarksTheReminderSeen()
        {
            // Three seats bought. The popup's description count and its number of invite fields
            // both follow this value.
            User eve = Eve(u => u.SubAccountSeats = 3);
            DataManager data = Login("user@example.com");
            PopupSubAccounts popup = FamilyPopup();
            // Passes the unassigned count that the login fetched, so there is one field per free
            // seat. The true flag selects the set-up title; false gives the reminder wording seen
            // in the Later test.
            popup.ShowPopup(data.AllUserInfo.Data.SubAccountInfo.UnassignedAccounts, true);

            Assert.Equal("Get Your Family Set-Up", SceneBuilder.Text(popup, "_title"));
            Assert.Equal("With the Family Pack you can invite 3 other users to train.", SceneBuilder.Text(popup, "_description"));
            SubAccountField[] fields = Fields(popup);
            Assert.Equal(new[] { "Invite User #1:", "Invite User #2:", "Invite User #3:" }, fields.Select(f => SceneBuilder.Text(f, "_label")));
            // The surrounding spaces are typed on purpose: the pending email checked below is
            // stored trimmed.
            Type(fields[0].EmailInput, " kid@example.com ");
            // The second field is left empty and only filled fields are sent, so exactly two
            // invitations result.
            Type(fields[2].EmailInput, "partner@example.com");
            Click(popup.SubmitButton);
            RunUntilIdle();

            Assert.Equal("The invitation(s) have been sent.", LastNotification(NotificationType.SUCCESS));
            Assert.False(popup.gameObject.activeSelf);
            Assert.Equal(new[] { "kid@example.com", "partner@example.com" }, eve.SubAccountsPending.Select(s => s.Email));
            // Submitting counts as having seen the reminder, just as confirming Later does.
            Assert.Equal(1, eve.SubAccountReminderCount);
            SubAccountInfo info = data.AllUserInfo.Data.SubAccountInfo;
            Assert.Equal(new[] { "kid@example.com", "partner@example.com" }, info.Pending.Select(s => s.Email));
            // Three seats minus two pending leaves one unassigned. The client's own user info
            // shows this, so it took up the new counts after the invite.
            Assert.Equal(1, info.UnassignedAccounts);
            AssertNoException();
        }

        [Fact]
        public void J126_AnAddressWithAPlusSignIsInvitedAsTyped()
        {
            User eve = Eve(u => u.SubAccountSeats = 1);
            Login("user@example.com");
            PopupSubAccounts popup = FamilyPopup();
            // Here the seat count is given directly rather than read from the login data.
            popup.ShowPopup(1, true);

            // The plus sign must survive validation and reach the store unchanged.
            Type(Fields(popup)[0].EmailInput, "kid+1@example.com");
            Click(popup.SubmitButton);
            RunUntilIdle();

            Assert.Equal("The invitation(s) have been sent.", LastNotification(NotificationType.SUCCESS));
            Assert.Equal(new[] { "kid+1@example.com" }, eve.SubAccountsPending.Select(s => s.Email));
        }

        [Fact]
        public void J126_LaterAsksFirstThenClosesAndMarksTheReminderSeen()
        {
            User eve = Eve(u => u.SubAccountSeats = 1);
            Login("user@example.com");
            PopupSubAccounts popup = FamilyPopup();
            // Reminder mode, with one seat: the description switches to the singular "user".
            popup.ShowPopup(1, false);
            Assert.Equal("You Have Unassigned Licenses!", SceneBuilder.Text(popup, "_title"));
            Assert.Equal("With the Family Pack you can invite 1 other user to train.", SceneBuilder.Text(popup, "_description"));
            PopupConfirm confirm = SceneBuilder.Get<PopupConfirm>(popup, "_popupConfirm");
            Button later = SceneBuilder.Get<Button>(popup, "_buttonLater");

            Click(later);
            Assert.Equal("Are you sure you want to send the invitations later?", confirm.MessageText.text);
            // Cancelling the confirmation keeps the popup open and sends nothing, so the reminder
            // count stays at zero.
            Click(confirm.CancelButton);
            RunUntilIdle();
            Assert.True(popup.gameObject.activeSelf);
            Assert.Equal(0, eve.SubAccountReminderCount);

            Click(later);
            // Confirming closes the popup and marks the reminder seen without inviting anyone.
            Click(confirm.SubmitButton);
            RunUntilIdle();
            Assert.False(popup.gameObject.activeSelf);
            Assert.Equal(1, eve.SubAccountReminderCount);
            Assert.Empty(eve.SubAccountsPending);
        }

        [Fact]
        public void J126_EmptyMalformedTakenAndSeatlessInvitationsAreRefused()
        {
            User eve = Eve(u => u.SubAccountSeats = 2);
            Login("user@example.com");
            PopupSubAccounts popup = FamilyPopup();
            popup.ShowPopup(2, true);
            SubAccountField[] fields = Fields(popup);

            // Every field is empty, so the refusal happens locally.
            Click(popup.SubmitButton);
            Assert.Equal("Please enter one or more emails", LastNotification(NotificationType.ERROR));
            // An address without a dot in its domain is refused, and one bad address rejects the
            // whole batch even though the second address is valid.
            Type(fields[0].EmailInput, "kid@example");
            Type(fields[1].EmailInput, "partner@example.com");
            Click(popup.SubmitButton);
            Assert.Equal("One or more emails are invalid", LastNotification(NotificationType.ERROR));
            // Neither refusal made a request: no API call is running.
            Assert.Equal(0, APIUtils.RunningAPICalls);

            // The store already holds an account with this address, so the service names it back
            // in the error text.
            Type(fields[0].EmailInput, "trainer@example.com");
            Click(popup.SubmitButton);
            RunUntilIdle();
            Assert.Equal("The following email(s) are already in use: trainer@example.com", LastNotification(NotificationType.ERROR));

            // The seats bought ran down to one since the popup was shown: the service refuses two.
            lock (Server.Store.Lock)
            {
                eve.SubAccountSeats = 1;
            }
            // The fields now hold two valid, unused addresses, one more than the single seat left,
            // so the service refuses the batch with the generic error.
            Type(fields[0].EmailInput, "kid@example.com");
            Click(popup.SubmitButton);
            RunUntilIdle();
            Assert.Equal(Oops, LastNotification(NotificationType.ERROR));
            Assert.Empty(eve.SubAccountsPending);
            // After the failure the popup stays open with submit enabled, so the user can retry.
            Assert.True(popup.gameObject.activeSelf && popup.SubmitButton.interactable);
        }

        [Fact]
        public void J126_ShownAgainTheTabOrderHoldsOnlyTheNewFieldsThenSubmit()
        {
            Login("user@example.com");
            PopupSubAccounts popup = FamilyPopup();
            // Shown twice, first with two fields and then with one. The fields from the first
            // showing must not remain in the tab order.
            popup.ShowPopup(2, true);
            popup.ShowPopup(1, false);
            // One frame is run before the tab list and the fields are read.
            FrameLoop.Run(1);
            TabNavigation tabs = SceneBuilder.Get<TabNavigation>(popup, "_tabNavigation");
            SubAccountField field = Fields(popup).Single();

            Assert.Equal(new Selectable[] { field.EmailInput, popup.SubmitButton }, tabs.selectables);
            field.EmailInput.Select();
            // Tab moves from the only field to submit. The Shift+Tab below moves back again.
            Input.PressKey(KeyCode.Tab);
            FrameLoop.Run(1);
            Assert.Same(popup.SubmitButton.gameObject, EventSystem.current.currentSelectedGameObject);
            // Shift is pressed before Tab so that the step goes backwards.
            Input.PressKey(KeyCode.LeftShift);
            Input.PressKey(KeyCode.Tab);
            FrameLoop.Run(1);
            Assert.Same(field.EmailInput.gameObject, EventSystem.current.currentSelectedGameObject);
        }

        [Fact]
        public void J127_TheSeatsPageListsEachSeatAndInvitesIntoAFreeOne()
        {
            User eve = Eve(u =>
            {
                // Three seats: one active, one pending, and one left free.
                u.SubAccountSeats = 3;
                u.SubAccountsActive.Add(new SubAccountData { Email = "kid@example.com", IsAutoRenew = true });
                u.SubAccountsPending.Add(new SubAccountData { Email = "partner@example.com", IsAutoRenew = true });
            });
            Login("user@example.com");
            SubAccountPage page = SeatsPage();
            SubAccount[] rows = page._subAccountsContainer.GetComponentsInChildren<SubAccount>();

            // Rows come in the order active, pending, then free seats, and are labelled from 1.
            Assert.Equal(new[] { "User 1", "User 2", "User 3" }, rows.Select(r => SceneBuilder.Text(r, "_label")));
            Assert.Equal(new[] { "Active", "Pending", "Available" }, rows.Select(r => SceneBuilder.Text(r, "_statusText")));
            // Only the free seat has an empty, editable email field; the taken seats show their
            // address read-only.
            Assert.Equal(new[] { "kid@example.com", "partner@example.com", "" }, rows.Select(r => Email(r).text));
            Assert.Equal(new[] { "Cancel auto-renew", "Cancel Invitation", "Send Invitation" }, rows.Select(r => SceneBuilder.Text(r, "_buttonOneText")));
            // Only the pending row shows the second button, which the next test uses to resend.
            Assert.Equal(new[] { false, true, false }, rows.Select(r => Button(r, "_buttonTwo").gameObject.activeSelf));
            Assert.Equal(new[] { false, false, true }, rows.Select(r => Email(r).interactable));

            Type(Email(rows[2]), "grandpa@example.com");
            Click(Button(rows[2], "_buttonOne"));
            // The loader and blocker are checked before RunUntilIdle lets the request finish, so
            // they must cover the page while it is in flight.
            Assert.True(page._subAccountLoader.activeSelf && page._subAccountBlocker.activeSelf);
            RunUntilIdle();
            Assert.Equal("The invitation has been sent.", LastNotification(NotificationType.SUCCESS));
            Assert.False(page._subAccountLoader.activeSelf || page._subAccountBlocker.activeSelf);
            // The same row object updates in place to Pending and locks its email field.
            Assert.Equal("Pending", SceneBuilder.Text(rows[2], "_statusText"));
            Assert.False(Email(rows[2]).interactable);
            // The new invite is appended after the pending one that already existed.
            Assert.Equal(new[] { "partner@example.com", "grandpa@example.com" }, eve.SubAccountsPending.Select(s => s.Email));
            AssertNoException();
        }

        [Fact]
        public void J127_APendingInviteIsResentThenCancelledBackToAFreeSeat()
        {
            User eve = Eve(u =>
            {
                u.SubAccountSeats = 1;
                u.SubAccountsPending.Add(new SubAccountData { Email = "partner@example.com", IsAutoRenew = true });
            });
            Login("user@example.com");
            SubAccount row = SeatsPage()._subAccountsContainer.GetComponentInChildren<SubAccount>();

            // The second button on a pending row resends the invitation, and the success message
            // is the same as for a new invite.
            Click(Button(row, "_buttonTwo"));
            RunUntilIdle();
            Assert.Equal("The invitation has been sent.", LastNotification(NotificationType.SUCCESS));
            // The first button on a pending row cancels it. The row then reverts to a free seat
            // with an empty, editable email field and no second button.
            Click(Button(row, "_buttonOne"));
            RunUntilIdle();
            Assert.Equal("The invitation has cancelled.", LastNotification(NotificationType.SUCCESS));
            Assert.Empty(eve.SubAccountsPending);
            Assert.Equal("Available", SceneBuilder.Text(row, "_statusText"));
            Assert.Equal("", Email(row).text);
            Assert.True(Email(row).interactable);
            Assert.False(Button(row, "_buttonTwo").gameObject.activeSelf);
        }

        [Fact]
        public void J127_AutoRenewTurnsOffWithTheDisableDateFromTheAccountDayThenBackOn()
        {
            User eve = Eve(u =>
            {
                u.SubAccountSeats = 1;
                // The disable date asserted below uses the 10th as the day of the month, the same
                // day as this registration date.
                u.RegDate = "2024-01-10T09:00:00";
                u.SubAccountsActive.Add(new SubAccountData { Email = "kid@example.com", IsAutoRenew = true });
            });
            Login("user@example.com");
            SubAccount row = SeatsPage()._subAccountsContainer.GetComponentInChildren<SubAccount>();
            TMP_Text cancelText = SceneBuilder.Get<TMP_Text>(row, "_cancelText");
            // The cancel notice stays hidden while auto-renew is on.
            Assert.False(cancelText.gameObject.activeSelf);

            Click(Button(row, "_buttonOne"));
            RunUntilIdle();
            Assert.Equal("The user will not auto-renew.", LastNotification(NotificationType.SUCCESS));
            Assert.False(eve.SubAccountsActive[0].IsAutoRenew);
            DateTime today = DateTime.Today;
            // The expected date is the next 10th, counting today. On the 10th or earlier it is
            // this month's 10th. On the 11th or later, AddMonths(1) gives next month's 10th,
            // rolling into the new year from December; on the 25th, for example, it names the
            // following month's 10th.
            DateTime tenth = new DateTime(today.Year, today.Month, 10).AddMonths(today.Day <= 10 ? 0 : 1);
            // "MMMM d" formats with the current culture's full month name and an unpadded day, so
            // the client must format the same way.
            Assert.Equal("Will be disabled on " + tenth.ToString("MMMM d"), cancelText.text);
            Assert.True(cancelText.gameObject.activeSelf);
            Assert.Equal("Enable auto-renew", SceneBuilder.Text(row, "_buttonOneText"));

            // Pressing the same button again turns auto-renew back on, hides the notice and
            // restores the button text.
            Click(Button(row, "_buttonOne"));
            RunUntilIdle();
            Assert.Equal("The user will auto-renew.", LastNotification(NotificationType.SUCCESS));
            Assert.True(eve.SubAccountsActive[0].IsAutoRenew);
            Assert.False(cancelText.gameObject.activeSelf);
            Assert.Equal("Cancel auto-renew", SceneBuilder.Text(row, "_buttonOneText"));
        }

        [Fact]
        public void J127_AMalformedTakenOrSeatlessInviteIsRefusedAndThePageUnblocked()
        {
            // A single seat, shown as one Available row.
            User eve = Eve(u => u.SubAccountSeats = 1);
            Login("user@example.com");
            SubAccountPage page = SeatsPage();
            SubAccount row = page._subAccountsContainer.GetComponentInChildren<SubAccount>();
            Button invite = Button(row, "_buttonOne");

            // The malformed address is refused locally, so the loader never appears.
            Type(Email(row), "grandpa@");
            Click(invite);
            Assert.Equal("Please enter a valid email", LastNotification(NotificationType.ERROR));
            Assert.False(page._subAccountLoader.activeSelf);
            // A taken address gets a different message from the batch popup: singular, with no
            // list of emails.
            Type(Email(row), "trainer@example.com");
            Click(invite);
            RunUntilIdle();
            Assert.Equal("The email is already in use.", LastNotification(NotificationType.ERROR));

            lock (Server.Store.Lock)
            {
                // With no seats left, the service refuses even a valid, unused address.
                eve.SubAccountSeats = 0;
            }
            Type(Email(row), "grandpa@example.com");
            Click(invite);
            RunUntilIdle();
            Assert.Equal(Oops, LastNotification(NotificationType.ERROR));
            // After the failed request both overlays are cleared and the row is still a free seat.
            Assert.False(page._subAccountLoader.activeSelf || page._subAccountBlocker.activeSelf);
            Assert.Equal("Available", SceneBuilder.Text(row, "_statusText"));
            Assert.Empty(eve.SubAccountsPending);
        }

        [Fact]
        public void J128_TheCoachPageCopiesAndSendsTheReferralLinkAndShowsNewsAndNetwork()
        {
            // Coach access lets the page load its network table and, in the sign-on test, the
            // partner link.
            User eve = Eve(u => u.Package.CoachAccess = true);
            // One network member who registered 3 days ago and trained 2 days ago, so the table is
            // not empty.
            Member("Ann", "Active", 3, 2);
            Login("user@example.com");
            Coach coach = CoachPage();
            RunUntilIdle();

            // The user's org is not the kind set up in the business-address test, so the regular
            // referral form is shown instead of the other one.
            Assert.True(SceneBuilder.Get<GameObject>(coach, "_formRegular").activeSelf);
            Assert.False(SceneBuilder.Get<GameObject>(coach, "_formCalvalor").activeSelf);
            Assert.Equal("Grow your network", SceneBuilder.Text(SceneBuilder.Get<WhatsNewArticles>(coach, "_whatsNewArticles"), "_articleTitle"));
            Assert.Equal(new[] { "Ann Active" }, UserRows(SceneBuilder.Get<TableCoachUsers>(coach, "_tableCoachUsers")));

            Click(SceneBuilder.Get<Button>(coach, "_referralCopy"));
            // The clipboard holds exactly the link that the store derives for this user.
            Assert.Equal(Server.Store.ReferralLink(eve), ClipboardHelper.Text);
            Assert.StartsWith("https://signup.example/referral/", ClipboardHelper.Text);
            Assert.Equal("Your referral link has been copied to the clipboard", LastNotification(NotificationType.SUCCESS));

            TMP_InputField email = SceneBuilder.Get<TMP_InputField>(coach, "_referralEmail");
            Button send = SceneBuilder.Get<Button>(coach, "_referralEmailSend");
            // Spaces around the address are trimmed before sending, as the recipient recorded
            // below shows.
            Type(email, " friend@example.com ");
            Click(send);
            // The field and the button are both disabled while the request is in flight, and both
            // are re-enabled once it finishes.
            Assert.False(email.interactable || send.interactable);
            RunUntilIdle();
            Assert.Equal("An email has been sent.", LastNotification(NotificationType.SUCCESS));
            Assert.True(email.interactable && send.interactable);
            SentEmail sent = Server.Store.SentEmails.Single();
            // The store records exactly one email, with its kind, its trimmed recipient and the
            // referral link.
            Assert.Equal(("referral", "friend@example.com", Server.Store.ReferralLink(eve)), (sent.Kind, sent.To, sent.Link));
            AssertNoException();
        }

        [Fact]
        public void J128_AnInvalidReferralEmailIsRefusedWithoutARequest()
        {
            Eve(u => u.Package.CoachAccess = true);
            Login("user@example.com");
            Coach coach = CoachPage();
            RunUntilIdle();
            TMP_InputField email = SceneBuilder.Get<TMP_InputField>(coach, "_referralEmail");
            Button send = SceneBuilder.Get<Button>(coach, "_referralEmailSend");

            // Missing domain: this is refused before any request is made.
            Type(email, "friend@");
            Click(send);
            Assert.Equal("Please enter a valid email.", LastNotification(NotificationType.ERROR));
            Assert.True(email.interactable && send.interactable);
            // The refusal made no request and recorded no email.
            Assert.Equal(0, APIUtils.RunningAPICalls);
            Assert.Empty(Server.Store.SentEmails);
        }

        [Fact]
        public void J128_ACalvalorCoachChangesTheBusinessAddressAndCopiesItsLink()
        {
            User eve = Eve(u =>
            {
                u.Package.CoachAccess = true;
                // Copies the user's org through a JSON round trip, so that an org with a different
                // Instance can be added without changing the original. The user is then pointed at
                // the copy.
                Org org = JsonUtility.FromJson<Org>(JsonUtility.ToJson(Server.Store.FindOrg(u.OrgId)));
                org.Instance = "CALVALOR-east";
                Server.Store.Orgs.Add(org);
                u.OrgId = org.Instance;
                // The stored business address becomes the first part of the link's host name.
                Server.Store.BusinessAddresses.Add(new BusinessAddress { UserId = u.Instance, Address = "eve-shop" });
            });
            Login("user@example.com");
            Coach coach = CoachPage();
            RunUntilIdle();
            TextMeshProUGUI link = SceneBuilder.Get<TextMeshProUGUI>(coach, "_ogfLink");
            string[] parts = { "_ogfBack", "_ogfLink", "_ogfLinkField", "_ogfChange", "_ogfSubmit", "_ogfCopyLink" };
            // Each part may be held as a component or as a GameObject. The pattern match reads
            // activeSelf from whichever it is.
            Func<bool[]> shown = () => parts.Select(p => SceneBuilder.Get<object>(coach, p) is Component c ? c.gameObject.activeSelf : SceneBuilder.Get<GameObject>(coach, p).activeSelf).ToArray();

            Assert.True(SceneBuilder.Get<GameObject>(coach, "_formCalvalor").activeSelf);
            Assert.False(SceneBuilder.Get<GameObject>(coach, "_formRegular").activeSelf);
            Assert.Equal("https://eve-shop.myobnonor.com/en/cts-90/", link.text);
            // View mode shows the link, the change button and the copy button. Edit mode shows
            // exactly the other three.
            Assert.Equal(new[] { false, true, false, true, false, true }, shown());

            Click(SceneBuilder.Get<Button>(coach, "_ogfChange"));
            Assert.Equal(new[] { true, false, true, false, true, false }, shown());
            TMP_InputField address = SceneBuilder.Get<TMP_InputField>(coach, "_ogfBusinessAddress");
            // Both an empty address and a 51-character one are refused with the same message, and
            // nothing is saved.
            foreach (string refused in new[] { "", new string('a', 51) })
            {
                Type(address, refused);
                Click(SceneBuilder.Get<Button>(coach, "_ogfSubmit"));
                Assert.Equal("Please enter a valid Business Site Address.", LastNotification(NotificationType.ERROR));
            }
            // A 10-character address is accepted.
            Type(address, "eve-studio");
            Click(SceneBuilder.Get<Button>(coach, "_ogfSubmit"));
            // The save is sent without waiting for its answer, so it is not counted as running.
            Assert.True(FrameLoop.RunUntil(() => Server.Store.BusinessAddresses.Any(a => a.Address == "eve-studio"), 10));
            // After saving, the page returns to view mode and rebuilds the link from the new
            // address.
            Assert.Equal(new[] { false, true, false, true, false, true }, shown());
            Assert.Equal("https://eve-studio.myobnonor.com/en/cts-90/", link.text);
            // The save replaces the user's one entry rather than adding a second.
            Assert.Equal("eve-studio", Server.Store.BusinessAddresses.Single(a => a.UserId == eve.Instance).Address);

            Click(SceneBuilder.Get<Button>(coach, "_ogfCopyLink"));
            Assert.Equal("https://eve-studio.myobnonor.com/en/cts-90/", ClipboardHelper.Text);
        }

        [Fact]
        public void J129_PartnerSignOnIsRefusedWithoutCoachAccessThenOpensTheReturnedURL()
        {
            // No coach access yet, so the first sign-on request fails.
            User eve = Eve();
            Login("user@example.com");
            Coach coach = CoachPage();
            RunUntilIdle();
            Button sso = SceneBuilder.Get<Button>(coach, "_papSignOn");
            // Baseline count, so the failure check can show that no URL was opened.
            int opened = Application.OpenedURLs.Count;

            Click(sso);
            // The button is disabled while the request runs and is enabled again whether it
            // succeeds or fails.
            Assert.False(sso.interactable);
            RunUntilIdle();
            Assert.Equal(Oops, LastNotification(NotificationType.ERROR));
            Assert.Equal(opened, Application.OpenedURLs.Count);
            Assert.True(sso.interactable);

            lock (Server.Store.Lock)
            {
                // Access is granted under the lock while the page stays open, so the second click
                // succeeds without reloading.
                eve.Package.CoachAccess = true;
            }
            Click(sso);
            RunUntilIdle();
            // The test server answers with its own base URL, normalised to a single trailing
            // slash, and the client opens exactly that URL.
            Assert.Equal(Server.Url.TrimEnd('/') + "/", Application.OpenedURLs.Last());
            Assert.True(sso.interactable);
        }

        [Fact]
        public void J130_TheNetworkShowsActivityAndRecentMilestonesAndFiltersByOne()
        {
            // Four members; the helper's own comment describes each one's activity.
            Network();
            Login("user@example.com");
            TableCoachUsers table = CoachTable();
            RunUntilIdle();

            // Dee appears only in the milestones, not as a table row, because her package is the
            // free test only.
            Assert.Equal(new[] { "Ann Active", "Bob Idle", "Cid New" }, UserRows(table));
            // The status texts come from the UserActivity list that NetworkTable supplies.
            Assert.Equal(new[] { "Active", "Idle", "Deleted" }, RowItems(table).Select(r => SceneBuilder.Text(r, "_statusText")));
            Assert.Equal("Recent Milestones", SceneBuilder.Text(table, "_milestoneTitle"));
            // The two multi-user milestones come first. The single-user ones that follow wrap the
            // name in colour and bold tags.
            Assert.Equal(new[] { "users have completed their 1st session", "users have signed up using your referral link!", "<color=#FF5C47><b>Bob Idle</b></color> has been inactive for 12 days", "<color=#6EF2AB><b>Dee Base</b></color> has signed up for a free attention test using your referral link!" },
                Milestones(table).Select(m => SceneBuilder.Text(m, "_label")));

            // The second milestone is referral sign-ups. Ann and Cid registered 3 and 6 days ago,
            // and Bob 40 days ago, so only the first two qualify. The status column then shows
            // time since sign-up.
            Click(Milestones(table)[1].Toggle);
            Assert.Equal(new[] { "Ann Active", "Cid New" }, UserRows(table));
            Assert.Equal(new[] { "3 days ago", "6 days ago" }, RowItems(table).Select(r => SceneBuilder.Text(r, "_statusText")));
            Assert.Equal("users have signed up using your referral link!", SceneBuilder.Text(table, "_statusFilter"));
            Button clear = SceneBuilder.Get<Button>(table, "_clearMilestoneFilterButton");
            // Clearing restores every row and the "Status" header, and hides the clear button.
            Click(clear);
            Assert.Equal(new[] { "Ann Active", "Bob Idle", "Cid New" }, UserRows(table));
            Assert.Equal("Status", SceneBuilder.Text(table, "_statusFilter"));
            Assert.False(clear.gameObject.activeSelf);

            // Selecting Bob's row switches the panel to his own milestones, with his name in plain
            // text.
            Click(RowItems(table)[1].Toggle);
            Assert.Equal("Bob Idle's Milestones", SceneBuilder.Text(table, "_milestoneTitle"));
            Assert.Equal(new[] { "Bob Idle has been inactive for 12 days", "Bob Idle has completed their 1st session", "Bob Idle has signed up using your referral link!" },
                Milestones(table).Select(m => SceneBuilder.Text(m, "_label")));
            Click(SceneBuilder.Get<Button>(table, "_milestoneBackButton"));
            Assert.Equal("Recent Milestones", SceneBuilder.Text(table, "_milestoneTitle"));
            AssertNoException();
        }

        [Fact]
        public void J130_TheLastPartialPageIsReachableAndTheSearchNarrowsTheNetwork()
        {
            // Twelve members named N01 to N12 through the "00" format, all registered 40 days ago
            // and none with a session.
            for (int i = 1; i <= 12; i++)
            {
                Member("User", "N" + i.ToString("00"), 40);
            }
            Login("user@example.com");
            TableCoachUsers table = CoachTable();
            RunUntilIdle();

            // Twelve rows over two pages, with N11 and N12 alone on the second, so each page holds
            // ten rows.
            Assert.Equal("1 / 2", table.Pagination.PageText.text);
            Click(table.Pagination.NextButton);
            Assert.Equal(new[] { "User N11", "User N12" }, UserRows(table));
            Assert.Equal("2 / 2", table.Pagination.PageText.text);

            // A lower-case search still finds "N03", so matching ignores case, and the page count
            // resets to one page.
            Type(table.SearchField, "n03");
            Assert.Equal(new[] { "User N03" }, UserRows(table));
            Assert.Equal("1 / 1", table.Pagination.PageText.text);
            // When no name matches, the table is empty and shows the no-users placeholder.
            Type(table.SearchField, "nobody");
            Assert.Empty(UserRows(table));
            Assert.True(SceneBuilder.Get<GameObject>(table, "_noUsers").activeSelf);
        }

        [Fact]
        public void J130_AnEmptyNetworkSaysSoAndAFailedFetchIsReported()
        {
            // No members are seeded, so the network is empty.
            Login("user@example.com");
            TableCoachUsers table = CoachTable();
            RunUntilIdle();
            Assert.Empty(UserRows(table));
            Assert.True(SceneBuilder.Get<GameObject>(table, "_noUsers").activeSelf);
            Assert.Equal("No milestones have been reached recently.", SceneBuilder.Text(table, "_noMilestones"));
            // Even an empty table reports one page.
            Assert.Equal("1 / 1", table.Pagination.PageText.text);

            // Once the server stops, a newly built table's fetch fails. The error is reported and
            // the table stays empty.
            Server.Stop();
            TableCoachUsers failed = CoachTable();
            RunUntilIdle();
            Assert.Equal("Error fetching list of users", LastNotification(NotificationType.ERROR));
            Assert.Empty(UserRows(failed));
        }

        [Fact]
        public void J131_OneUserRowsShowNameAndDateAndManyUserRowsToggleAsAFilter()
        {
            Network();
            Login("user@example.com");
            TableCoachUsers table = CoachTable();
            RunUntilIdle();
            CoachMilestoneItem[] items = Milestones(table);

            // First session: Ann and Bob make 2. Referral sign-ups: Ann and Cid make 2. The
            // single-user rows each count 1.
            Assert.Equal(new[] { "2", "2", "1", "1" }, items.Select(m => SceneBuilder.Text(m, "_multiUserCount")));
            // Only the multi-user milestones can be toggled as filters.
            Assert.Equal(new[] { true, true, false, false }, items.Select(m => m.Toggle.interactable));
            // Past a week the date itself is shown.
            string eightDaysAgo = DateTime.UtcNow.AddDays(-8).ToString("MMM dd, yyyy", System.Globalization.CultureInfo.InvariantCulture);
            // Multi-user rows show no date. Dee's sign-up, 8 days ago, falls past the one-week
            // cut-off, so the date itself is shown.
            Assert.Equal(new[] { "", "", "5 days ago", eightDaysAgo }, items.Select(m => SceneBuilder.Text(m, "_date")));
            Color positive = TableCoachUsers.MultiUserMilestoneTypes["positive"];
            Assert.Equal(positive, SceneBuilder.Get<TMP_Text>(items[0], "_multiUserCount").color);

            // Selecting a milestone highlights its own border, clears the other's border and fades
            // the other's count to half alpha.
            Click(items[0].Toggle);
            Assert.Equal(positive, SceneBuilder.Get<Image>(items[0], "_multiUserBorder").color);
            Assert.Equal(Color.clear, SceneBuilder.Get<Image>(items[1], "_multiUserBorder").color);
            Assert.Equal(new Color(1f, 1f, 1f, 0.5f), SceneBuilder.Get<TMP_Text>(items[1], "_multiUserCount").color);
            // While a filter is on, a single-user label keeps the bold name but drops the colour
            // tag.
            Assert.Equal("<b>Bob Idle</b> has been inactive for 12 days", SceneBuilder.Text(items[2], "_label"));
            // The first-session filter leaves Ann and Bob, the two members who have trained.
            Assert.Equal(new[] { "Ann Active", "Bob Idle" }, UserRows(table));
            // Clicking the selected milestone again removes the filter.
            Click(items[0].Toggle);
            Assert.Equal(new[] { "Ann Active", "Bob Idle", "Cid New" }, UserRows(table));

            // On Bob's own list, the inactivity milestone uses the single-user view, cannot be
            // toggled, and takes its type image from the "negative" entry.
            Click(RowItems(table)[1].Toggle);
            CoachMilestoneItem inactive = Milestones(table)[0];
            Assert.True(SceneBuilder.Get<GameObject>(inactive, "_singleUserView").activeSelf);
            Assert.False(SceneBuilder.Get<GameObject>(inactive, "_multiUserView").activeSelf);
            Assert.False(inactive.Toggle.interactable);
            Assert.Equal("5 days ago", SceneBuilder.Text(inactive, "_date"));
            Image type = SceneBuilder.Get<Image>(inactive, "_singleUserTypeImage");
            Assert.Equal(TableCoachUsers.SingleUserMilestoneTypes["negative"].Color, type.color);
            // Compared to three decimal places.
            Assert.Equal(315f, type.transform.localEulerAngles.z, 3);
        }

        /// <summary>
        /// Finds the seeded test account and applies setup under the store lock, the same lock the
        /// tests take for later edits. It returns the live store object, so tests can read its
        /// lists after requests.
        /// </summary>
        private User Eve(Action<User> setup = null)
        {
            User eve = Server.Store.FindUserByEmail("user@example.com");
            lock (Server.Store.Lock)
            {
                setup?.Invoke(eve);
            }
            return eve;
        }

        /// <summary>
        /// A user of the coach's network (referred by Eve), registered regDaysAgo, with a session on
        /// each of sessionDaysAgo.
        /// </summary>
        private User Member(string firstName, string lastName, int regDaysAgo, params int[] sessionDaysAgo)
        {
            // The email is built from both names in lower case, and the registration date uses the
            // store's API date format.
            User user = new User
            {
                Instance = Store.NewId(), OrgId = "org-1", Email = (firstName + lastName).ToLowerInvariant() + "@example.com",
                FirstName = firstName, LastName = lastName, Role = "END_USER", AdminId = "user-end", UserPackage = "full",
                RegDate = Store.ToApiDate(DateTime.UtcNow.AddDays(-regDaysAgo)),
            };
            lock (Server.Store.Lock)
            {
                Server.Store.Users.Add(user);
                // Session numbers run from 1 in the order the days are given.
                for (int i = 0; i < sessionDaysAgo.Length; i++)
                {
                    SessionData session = new SessionData { SessionNumber = i + 1, SessionID = Store.NewId(), dDateRun = Store.ToApiDate(DateTime.UtcNow.AddDays(-sessionDaysAgo[i])) };
                    Server.Store.Sessions.Add(new StoredSession { UserId = user.Instance, Data = session });
                }
            }
            return user;
        }

        /// <summary>
        /// Ann trained 2 days ago, Bob 12 days ago (inactive since 5 days), Cid signed up 6 days ago
        /// and has not trained, Dee took only the free attention test.
        /// </summary>
        private void Network()
        {
            Member("Ann", "Active", 3, 2);
            Member("Bob", "Idle", 40, 12);
            Member("Cid", "New", 6);
            // The package is changed after the member is added, which makes Dee a free-test-only
            // user who appears in milestones but not in table rows.
            Member("Dee", "Base", 8).UserPackage = "baseline";
        }

        private PopupSubAccounts FamilyPopup()
        {
            GameObject popups = new GameObject("Popups", typeof(RectTransform));
            // The field prefab is built under the popup itself and set as its private prefab field
            // before the popup is used.
            PopupSubAccounts popup = SceneBuilder.Screen<PopupSubAccounts>(p => SceneBuilder.Set(p, "_subAccountFieldPrefab", SceneBuilder.Prefab<SubAccountField>(p.transform)), popups.transform);
            // One frame is run before the popup is returned, as SeatsPage does too.
            FrameLoop.Run(1);
            return popup;
        }

        private static SubAccountField[] Fields(PopupSubAccounts popup)
        {
            // The fields are read in child order, which is the order of their labels.
            return SceneBuilder.Get<Transform>(popup, "_subAccountFieldsContainer").GetComponentsInChildren<SubAccountField>();
        }

        private SubAccountPage SeatsPage()
        {
            SubAccountPage page = SceneBuilder.Screen<SubAccountPage>(p =>
            {
                p._subAccountPrefab = SceneBuilder.Prefab<SubAccount>(p.transform);
                // The loader and blocker start hidden, so the tests can see them switch on during
                // a request and off after it.
                p._subAccountLoader.SetActive(false);
                p._subAccountBlocker.SetActive(false);
            });
            FrameLoop.Run(1);
            return page;
        }

        private static TMP_InputField Email(SubAccount row)
        {
            return SceneBuilder.Get<TMP_InputField>(row, "_email");
        }

        private static Button Button(Component owner, string field)
        {
            return SceneBuilder.Get<Button>(owner, field);
        }

        /// <summary>
        /// The coach page as its scene holds it, its network table set up as CoachTable does.
        /// </summary>
        private static Coach CoachPage()
        {
            // The page's own network table is set up the same way as a standalone one, but Init is
            // left to the page.
            return SceneBuilder.Screen<Coach>(c => NetworkTable(SceneBuilder.Get<TableCoachUsers>(c, "_tableCoachUsers")));
        }

        /// <summary>
        /// The network table with its row and milestone templates and the activity list, then Init,
        /// as Coach.Start calls it.
        /// </summary>
        private static TableCoachUsers CoachTable()
        {
            TableCoachUsers table = SceneBuilder.Screen<TableCoachUsers>(NetworkTable);
            // Init is called explicitly because this table is built alone, without a Coach page to
            // call it.
            table.Init();
            return table;
        }

        private static void NetworkTable(TableCoachUsers table)
        {
            // The templates are hidden until pooled.
            SceneBuilder.Screen<TablePopulateItemCoachUsers>(null, table.TableContent).gameObject.SetActive(false);
            // The milestone template lives in the milestone container and is hidden as well.
            SceneBuilder.Screen<CoachMilestoneItem>(null, SceneBuilder.Get<Transform>(table, "_milestonesContainer")).gameObject.SetActive(false);
            // The rows carry their own toggles: the scene gives this table no select column.
            table.TableColumnSelect = null;
            table.UserActivity = ScriptableObject.CreateInstance<UserActivity>();
            // Five activity states, each with a red channel of i/4 (0, 0.25, 0.5, 0.75, 1), so
            // every state gets a distinct colour.
            table.UserActivity.Data = new[] { "Active", "Idle", "Inactive", "Churned", "Deleted" }
                .Select((t, i) => new UserActivityData { Text = t, Color = new Color(i / 4f, 1f, 1f) }).ToArray();
        }

        private static TablePopulateItemCoachUsers[] RowItems(TableCoachUsers table)
        {
            // GetComponentsInChildren skips inactive objects by default, so the hidden row
            // template is never counted.
            return table.TableContent.GetComponentsInChildren<TablePopulateItemCoachUsers>();
        }

        private static string[] UserRows(TableCoachUsers table)
        {
            return RowItems(table).Select(r => SceneBuilder.Text(r, "_userName")).ToArray();
        }

        private static CoachMilestoneItem[] Milestones(TableCoachUsers table)
        {
            // Inactive children are skipped here as well, so the hidden milestone template is left
            // out.
            return SceneBuilder.Get<Transform>(table, "_milestonesContainer").GetComponentsInChildren<CoachMilestoneItem>();
        }



        private static void Type(TMP_InputField input, string text)
        {
            // Assigns the text directly, with no key events. The search test depends on the
            // field's value-changed handling reacting to this assignment.
            input.text = text;
        }



        private void AssertNoException()
        {
            // Two more frames run before exceptions are checked, so errors raised during the final
            // updates are logged and counted.
            FrameLoop.Run(2);
            Assert.Empty(LoggedExceptions());
        }
    }
}
