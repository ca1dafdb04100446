/*
 * Runs the organisation dashboard's admin flows end to end against the in-process server store.
 * Each test logs in first and then calls OpenOrgSection, which builds a canvas holding one shared
 * confirm popup, the users, trainers and groups tables wired to one another, and the two edit
 * popups, and then loads the tables. Tests act through the scene: they set private fields found by
 * name, click buttons, confirm the shared popup and pump frames with RunUntilIdle. They then
 * assert on the last notification, the store's records and the text of table cells. Link points
 * every screen's references at the section's shared tables and confirm popup, so every dialog goes
 * through the same instances. Login must come before OpenOrgSection, and OpenOrgSection before any
 * popup or action-button helper, because those helpers read the private fields it sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ProgramManager;
using SyleRio.Tooltip;
using SyleRioServer;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace SyleRio.Tests
{
    /// <summary>
    /// Org administration (J18–J29): the organisation dashboard's org section as its scene holds it
    /// (the users, trainers and groups tables with their ten row slots, the shared confirm popup,
    /// the add and edit popups), driven as the admin drives it.
    /// </summary>
    public class OrgUsersTests : AppTest
    {
        /// <summary>
        /// Row slots built per column, and also the page size of each table. In J29 the seeded end
        /// user plus 11 added ones make 12, so the pager reads "1 / 2" and page two fills rows 0
        /// and 1 only.
        /// </summary>
        private const int Rows = 10;
        /// <summary>
        /// DeclaredOnly makes the walks up the base types in BuildTable and Link see each class's
        /// own fields once. That includes private fields of base classes, which a single GetFields
        /// call on the derived type would not return.
        /// </summary>
        private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Parent of every popup. Popup&lt;T&gt; places new popups here, so OpenOrgSection must run
        /// before any popup is built.
        /// </summary>
        private Transform _popups;
        /// <summary>
        /// The one confirm popup that the tables, action buttons and edit popups share, so tests
        /// read every prompt from its MessageText.
        /// </summary>
        private PopupConfirm _confirm;
        /// <summary>
        /// The three tables stay null until OpenOrgSection builds them. Link hands them to any
        /// field of the matching type.
        /// </summary>
        private TableUsers _users;
        private TableAdmins _admins;
        private TableGroups _groups;
        /// <summary>
        /// A program builder added on an inactive page. It exists only so that Link can fill fields
        /// of its type.
        /// </summary>
        private ProgramCreationManager _programs;
        /// <summary>
        /// Built through EditUserForm and set as the users table's row-button target, so a row's
        /// Settings button opens it.
        /// </summary>
        private PopupEditUser _editUser;
        /// <summary>
        /// Shares EditUserForm with the user popup and is set in the trainers table's button column
        /// under the same private field name.
        /// </summary>
        private PopupEditTrainer _editTrainer;

        // ----- J18: create or invite one end user -----

        [Fact]
        public void J18_AdminCreatesAnEndUserAfterTheBillingNoticeAndTheLicenceCheck()
        {
            // The seeded organisation is local, so the create form hides the password field
            // (asserted below).
            Login("admin@example.com");
            OpenOrgSection();
            PopupCreateEnduser popup = OpenCreateEnduser();

            // Tab items are chosen by clicking the Button inside them, as a pointer would.
            Click(SceneBuilder.Get<TabActionItem>(popup, "_methodCreate").GetComponentInChildren<Button>());
            Field(popup, "_firstNameInput").text = "Nina";
            Field(popup, "_lastNameInput").text = "New";
            Field(popup, "_emailInput").text = "nina@example.com";
            // A local organisation's full users get the default password: no password field.
            Assert.False(Field(popup, "_passwordInput").gameObject.activeInHierarchy);
            // Switches the expiry input to months before a value is typed.
            Click(SceneBuilder.Get<Button>(popup, "_expirationMonthsButton"));
            // EndEdit deselects after typing. The popup commits the value on end edit and caps it,
            // so 150 becomes the 99 asserted next.
            EndEdit(Field(popup, "_expirationInput"), "150");
            Assert.Equal("99", Field(popup, "_expirationInput").text);
            // Submitting only opens the billing notice. Nothing is sent until the confirm popup's
            // submit is clicked.
            Click(popup.SubmitButton);
            Assert.Equal("Please note that one user will be added to your billing and you must send them their login information and link to download the application.", _confirm.MessageText.text);
            Click(_confirm.SubmitButton);
            // Lets the request reach the store and the response update the popup, notifications
            // and tables.
            RunUntilIdle();

            Assert.Equal("User was added successfully", LastNotification());
            Assert.False(popup.gameObject.activeSelf);
            User created = Server.Store.FindUserByEmail("nina@example.com");
            Assert.Equal("Nina New", created.FullName);
            // No password was typed, so the stored hash must equal Store.Sha1 of the default
            // password.
            Assert.Equal(Store.Sha1("Password123"), created.Password);
            // The new user lands in the admin's default group, with the admin as its trainer,
            // holding a single program and the end-user role.
            Assert.Equal(("group-1", "user-admin", "ntp-foundations", "END_USER"), (created.GroupId, created.AdminId, created.Programs.Single(), created.Role));
            // Compared by date only, so the time of day at creation does not matter. The 99 months
            // come from the capped input above.
            Assert.Equal(DateTime.UtcNow.AddMonths(99).Date, Store.ParseDate(created.LicenseExpirationDate).Value.Date);
            // The new user shows in the second row, below the seeded end user.
            Assert.Equal("Nina New", Cell(_users, "TableColumnName", 1));
        }

        [Fact]
        public void J18_InvitingABaselineUserSendsItsTargetsDurationAndExpiry()
        {
            Login("admin@example.com");
            OpenOrgSection();
            PopupCreateEnduser popup = OpenCreateEnduser();

            // Baseline is the third user-type tab. Choosing it before the method changes which
            // fields the form shows.
            Click(SceneBuilder.Get<TabActionItem>(popup, "_userTypeBaseline").GetComponentInChildren<Button>());
            Click(SceneBuilder.Get<TabActionItem>(popup, "_methodInvite").GetComponentInChildren<Button>());
            // A baseline user takes targets and a duration in place of a program and an expiry.
            Assert.False(SceneBuilder.Get<DropdownCategory>(popup, "_programDropdown").gameObject.activeInHierarchy);
            // The invite method drops the name fields and keeps only the e-mail.
            Assert.False(Field(popup, "_firstNameInput").gameObject.activeInHierarchy);
            Field(popup, "_emailInput").text = "bea@example.com";
            // Option index 2 of the target list "2","3","4","5" is "4". Index 2 of the duration
            // list "6","8","10" is "10". The invite below stores exactly (4, 10).
            SceneBuilder.Get<TMP_Dropdown>(popup, "_targetDropdown").value = 2;
            SceneBuilder.Get<TMP_Dropdown>(popup, "_durationDropdown").value = 2;
            Click(popup.SubmitButton);
            // This invite notice differs from the create notice in J18, because billing starts
            // only when the invitee signs up.
            Assert.Equal("Please note that the user will receive an email to sign up and when they do, one user will be added to your billing.", _confirm.MessageText.text);
            Click(_confirm.SubmitButton);
            RunUntilIdle();

            Assert.Equal("User was added successfully", LastNotification());
            // Looks up the pending invite, not a user record, since Invite filters on IsInvite.
            User invite = Invite("bea@example.com");
            Assert.True(invite.IsInvite);
            Assert.Equal(("3d_baseline", 4, 10), (invite.UserPackage, invite.Target, invite.TrialDuration));
        }

        [Fact]
        public void J18_AUserIsRefusedWithoutAFreeLicenceABadEmailOrAnEmailInUse()
        {
            // Lowers the organisation's full-licence total to 1, so one more full user exceeds it.
            Server.Store.FindLicence(Server.Store.FindOrg("org-1"), "Full").Total = 1;
            Login("admin@example.com");
            OpenOrgSection();
            PopupCreateEnduser popup = OpenCreateEnduser();
            Click(SceneBuilder.Get<TabActionItem>(popup, "_methodCreate").GetComponentInChildren<Button>());
            Field(popup, "_firstNameInput").text = "Nina";
            Field(popup, "_lastNameInput").text = "New";

            // A malformed address disables submit and turns on the field's outline as each
            // character is entered, before any submit.
            Field(popup, "_emailInput").text = "not-an-email";
            Assert.False(popup.SubmitButton.interactable);
            Assert.True(Field(popup, "_emailInput").GetComponent<Outline>().enabled);

            Field(popup, "_emailInput").text = "nina@example.com";
            Click(popup.SubmitButton);
            // The first confirm accepts the billing notice. The licence check then reuses the same
            // popup to show the shortfall.
            Click(_confirm.SubmitButton);
            Assert.Equal("Your organization is missing 1 full license(s). Please contact support@vendor.example to go over your current limit.", _confirm.MessageText.text);
            // Dismissing the shortfall notice re-enables submit, and the store still has no such
            // user.
            Click(_confirm.SubmitButton);
            Assert.True(popup.SubmitButton.interactable);
            Assert.Null(Server.Store.FindUserByEmail("nina@example.com"));

            Server.Store.FindLicence(Server.Store.FindOrg("org-1"), "Full").Total = 10;
            // Raising the total in the store is not enough by itself: the client re-reads licence
            // availability, and RunUntilIdle waits for that answer before the retry.
            DataManager.GetUserLicensesAvailability();
            RunUntilIdle();
            // This address belongs to the seeded end user, so the server refuses it with an in-use
            // notification.
            Field(popup, "_emailInput").text = "user@example.com";
            Click(popup.SubmitButton);
            Click(_confirm.SubmitButton);
            RunUntilIdle();
            Assert.Equal("This e-mail is already in use.", LastNotification());
            Assert.True(popup.gameObject.activeSelf);
            // The popup stays open and the organisation still holds its three seeded users, so the
            // refused create stored nothing.
            Assert.Equal(3, Server.Store.UsersOf("org-1").Count());
        }

        // ----- J19: create or invite a trainer -----

        [Fact]
        public void J19_AdminCreatesATrainerWithItsPermissionsAndSeesItsLogin()
        {
            Login("admin@example.com");
            OpenOrgSection();
            PopupCreateTrainer popup = OpenCreateTrainer();

            Click(SceneBuilder.Get<TabActionItem>(popup, "_methodCreate").GetComponentInChildren<Button>());
            Field(popup, "_firstNameInput").text = "Theo";
            Field(popup, "_lastNameInput").text = "Coach";
            Field(popup, "_emailInput").text = "theo@example.com";
            Field(popup, "_passwordInput").text = "Secret123!";
            // The add-end-users switch starts on. One click on its inner toggle button turns it
            // off, which the next line asserts.
            ToggleSwitch addUsers = SceneBuilder.Get<ToggleSwitch>(popup, "_isAbleToAddEndusers");
            Click(SceneBuilder.Get<Button>(addUsers, "_toggleButton"));
            Assert.False(addUsers.IsOn);
            Click(popup.SubmitButton);
            // The trainer notice has no closing period, unlike the user notice in J18. The
            // assertion matches the text exactly.
            Assert.Equal("Please note that one trainer will be added to your billing and you must send them their login information and link to download the application", _confirm.MessageText.text);
            Click(_confirm.SubmitButton);
            RunUntilIdle();

            Assert.Equal("Trainer was added successfully", LastNotification());
            User trainer = Server.Store.FindUserByEmail("theo@example.com");
            // Trainers are stored with the ORG_ADMIN role. The switch state and the hash of the
            // typed password travel to the store.
            Assert.Equal(("ORG_ADMIN", false, Store.Sha1("Secret123!")), (trainer.Role, trainer.IsAbleToAddEndusers, trainer.Password));
            // After a create with a password, the popup opens its credentials panel and shows the
            // typed login and password.
            Assert.True(SceneBuilder.Get<GameObject>(popup, "_credentialsPopup").activeSelf);
            Assert.Equal(("theo@example.com", "Secret123!"), (Field(popup, "_credUserId").text, Field(popup, "_credPassword").text));
            Assert.Equal("Theo Coach", Cell(_admins, "TableColumnName", 0));
        }

        // ----- J20: bulk import -----

        [Fact]
        public void J20_AdminImportsEndUsersFromACsvAndDownloadsTheirLogins()
        {
            Login("admin@example.com");
            OpenOrgSection();
            PopupCreateEnduser popup = OpenCreateEnduser();
            // Two data rows: one full user with an e-mail, and one baseline user with an empty
            // e-mail, which the import must give a generated login.
            string csv = WriteFile("users.csv", "First Name,Last Name,Email,Password,Status,User Type",
                "Ann,Able,ann@example.com,Secret123!,Active,Full",
                "Ben,Baker,,Secret123!,Active,Baseline");

            // Opening the template records its address in Application.OpenedURLs, which the next
            // assertion reads.
            Click(SceneBuilder.Get<Button>(popup, "_downloadCreatePackageButton"));
            Assert.Equal("https://media-storage.example/UploadTemplates/CreateUserPackageTemplate.xlsx", Application.OpenedURLs.Last());
            // Queues the path the file browser will return on its next open, so the import button
            // picks this file without a dialog.
            SFB.StandaloneFileBrowser.NextSelection = new[] { csv };
            Click(SceneBuilder.Get<Button>(popup, "_importFileBtn"));
            Assert.Equal("users.csv", SceneBuilder.Get<TextMeshProUGUI>(popup, "_filenameLabel").text);
            Click(SceneBuilder.Get<Button>(popup, "_submitUploadedFileBtn"));
            RunUntilIdle();
            Assert.Equal("Your users have been created.\nDownload, save, and share the login and download information with them.", _confirm.MessageText.text);
            Click(_confirm.SubmitButton);
            // Polls frames until the popup closes after the summary is confirmed. The assertion
            // fails if it is still open when the limit passes.
            Assert.True(FrameLoop.RunUntil(() => !popup.gameObject.activeSelf, 5));

            // The created logins are written to the persistent data folder, and that file is then
            // opened, which is why its path is the last opened address.
            string created = Path.Combine(Application.persistentDataPath, "CreatedUsers.csv");
            Assert.Equal(created, Application.OpenedURLs.Last());
            Assert.Equal("Users were added successfully", LastNotification());
            string[] lines = File.ReadAllLines(created);
            Assert.Equal("First Name,Last Name,User ID,Password,Download Link", lines[0]);
            Assert.StartsWith("Ann,Able,ann@example.com,Secret123!,http", lines[1]);
            // The row without an e-mail gets a login made of its lowercased first and last names
            // joined by a dot. The next line finds it by that value through FindUserByEmail.
            Assert.StartsWith("Ben,Baker,ben.baker,Secret123!,http", lines[2]);
            Assert.Equal("3d_baseline", Server.Store.FindUserByEmail("ben.baker").UserPackage);
            Assert.Equal(Store.Sha1("Secret123!"), Server.Store.FindUserByEmail("ann@example.com").Password);
        }

        [Fact]
        public void J20_TrainerInvitesAreCountedAndABadFileIsRefusedWithItsLine()
        {
            Login("admin@example.com");
            OpenOrgSection();
            PopupCreateTrainer popup = OpenCreateTrainer();
            Button submit = SceneBuilder.Get<Button>(popup, "_submitUploadedFileBtn");

            // Submitting before any file is chosen only raises a notification.
            Click(submit);
            Assert.Equal("Please select a valid CSV file", LastNotification());

            SFB.StandaloneFileBrowser.NextSelection = new[] { WriteFile("bad.csv", "Email,Status", "tia@example.com,Active", "not-an-email,Active") };
            Click(SceneBuilder.Get<Button>(popup, "_importFileBtn"));
            Click(submit);
            Assert.StartsWith("There are error(s) with the file:\n\nLine 3:\n<color=#ff5050>not-an-email</color>", _confirm.MessageText.text);
            // After a file error, submit stays clickable so a corrected file can be sent.
            Assert.True(submit.interactable);

            // The second address is already in use, so only one of the two invites succeeds, as
            // the "1/2" count shows.
            SFB.StandaloneFileBrowser.NextSelection = new[] { WriteFile("trainers.csv", "Email,Status", "tia@example.com,Active", "user@example.com,Active") };
            Click(SceneBuilder.Get<Button>(popup, "_importFileBtn"));
            Click(submit);
            RunUntilIdle();
            Assert.Equal("1/2 trainers were invited successfully", LastNotification());
            User invite = Invite("tia@example.com");
            Assert.True(invite.IsInvite);
            Assert.Equal("ORG_ADMIN", invite.Role);
            // An invited trainer has no name yet, so its e-mail fills the name column.
            Assert.Equal("tia@example.com", Cell(_admins, "TableColumnName", 0));
        }

        // ----- J21: copy a new user's login -----

        [Fact]
        public void J21_AdminCopiesTheLoginOfAUserCreatedWithAPassword()
        {
            // With a non-local organisation the create form shows the password field, unlike J18.
            Server.Store.FindOrg("org-1").IsLocal = false;
            Login("admin@example.com");
            OpenOrgSection();
            PopupCreateEnduser popup = OpenCreateEnduser();
            Click(SceneBuilder.Get<TabActionItem>(popup, "_methodCreate").GetComponentInChildren<Button>());
            Field(popup, "_firstNameInput").text = "Nina";
            Field(popup, "_lastNameInput").text = "New";
            // No e-mail is entered, so the login becomes the names joined by a dot, as the
            // clipboard text below shows.
            Field(popup, "_passwordInput").text = "Secret123!";
            Click(popup.SubmitButton);
            Click(_confirm.SubmitButton);
            RunUntilIdle();

            // Called directly rather than through a button. It puts the login, password and
            // download link on CRLF-separated lines.
            popup.CopyCredentials();
            Assert.StartsWith("User ID: nina.new\r\nPassword: Secret123!\r\nDownload Link: http", ClipboardHelper.Text);
            Assert.Equal("The login information has been copied to your clipboard", LastNotification());
        }

        // ----- J22: validation rules -----

        [Fact]
        public void J22_ValidationChecksEmailsDatesAndCountsTheLicencesOfAnImport()
        {
            Assert.True(ValidationUtils.ValidateEmail("ann@example.com"));
            Assert.False(ValidationUtils.ValidateEmail("ann@example"));
            Assert.False(ValidationUtils.ValidateEmail(null));
            // The accepted form is month/day/year: "05/01/1990" parses to 1 May 1990.
            Assert.True(ValidationUtils.ValidateBirthDate("05/01/1990", out DateTime birth));
            Assert.Equal(new DateTime(1990, 5, 1), birth);
            // An ISO-ordered date is refused, as is a year as early as 1850.
            Assert.False(ValidationUtils.ValidateBirthDate("1990-05-01", out _));
            Assert.False(ValidationUtils.ValidateBirthDate("05/01/1850", out _));
            // ValidateDate also accepts dashes and unpadded month and day.
            Assert.True(ValidationUtils.ValidateDate("5-1-2024", out DateTime date));
            Assert.Equal(new DateTime(2024, 5, 1), date);

            // Rows: an active full user, an empty line, an active baseline user and an inactive
            // full user. The counts below show how each is treated.
            string csv = WriteFile("mixed.csv", "First Name,Last Name,Email,Password,Status,User Type",
                "Ann,Able,,Secret123!,Active,Full", "", "Ben,Baker,,Secret123!,Active,Baseline", "Cy,Cole,,Secret123!,Inactive,Full");
            List<UserLicenseType> licences = null;
            int users = 0;
            // The empty line is skipped, so the count is 3.
            ValidationUtils.ValidateImportUserCSV(csv, true, (ok, line, text, count, types) => { users = count; licences = types; });
            Assert.Equal(3, users);
            // Only the two active rows yield a licence type. With true the User Type column is
            // read, giving Full then Baseline.
            Assert.Equal(new[] { UserLicenseType.Full, UserLicenseType.Baseline }, licences);
            ValidationUtils.ValidateImportUserCSV(csv, false, (ok, line, text, count, types) => licences = types);
            // With false, each active row counts as Full, whatever its User Type says.
            Assert.Equal(new[] { UserLicenseType.Full, UserLicenseType.Full }, licences);

            string error = null;
            ValidationUtils.ValidateImportUserCSV(WriteFile("nostatus.csv", "Email", "ann@example.com"), false, (ok, line, text, count, types) => error = line + " " + text);
            Assert.Equal("0 Invalid header format", error);
            ValidationUtils.ValidateImportUserCSV(WriteFile("status.csv", "Email,Status", "ann@example.com,Gone"), false, (ok, line, text, count, types) => error = line + " " + text);
            // An unknown status value is reported with its file line (2, counting the header as 1)
            // and the offending text.
            Assert.Equal("2 Gone", error);
        }

        [Fact]
        public void J22_TypingAnAddressUpToALongDomainWithoutADotIsRejectedPromptly()
        {
            Login("admin@example.com");
            OpenOrgSection();
            PopupCreateEnduser popup = OpenCreateEnduser();
            Click(SceneBuilder.Get<TabActionItem>(popup, "_methodInvite").GetComponentInChildren<Button>());

            // Each keystroke of the e-mail field validates the address typed so far.
            string typed = "ann@" + new string('e', 40);
            // Setting the text runs the field's validation on each change. Running it on a worker
            // task with a timed Wait makes a slow validation fail the test instead of stalling the
            // run.
            Assert.True(System.Threading.Tasks.Task.Run(() => Field(popup, "_emailInput").text = typed).Wait(TimeSpan.FromSeconds(5)),
                "validating the e-mail field did not finish within 5 seconds");
            // The domain holds no dot, so the address is refused: the outline shows and submit
            // stays disabled.
            Assert.True(Field(popup, "_emailInput").GetComponent<Outline>().enabled);
            Assert.False(popup.SubmitButton.interactable);
        }

        // ----- J23: edit an end user -----

        [Fact]
        public void J23_AdminEditsAUsersNameDashboardAndLicenceEndThenItsEmail()
        {
            User eve = Server.Store.FindUser("user-end");
            // An expiry 20 days out with a renewal day set makes the popup show an active licence
            // with a next renewal date.
            eve.LicenseExpirationDate = Store.ToApiDate(DateTime.UtcNow.AddDays(20));
            eve.RenewalDayOfMonth = 28;
            Login("admin@example.com");
            OpenOrgSection();

            Click(RowButton(_users, 0, "Settings"));
            Assert.StartsWith("ACTIVE (next renewal on ", _editUser.LicenseStatusText.text);
            Assert.Equal("User / Standard", _editUser.LicenseType.text);
            Assert.True(_editUser.LicenseFullUserAutoRenew.isOn);
            _editUser.FirstNameInput.text = "Evelyn";
            // Dashboard option 1 is stored as "lite", as the record check below shows.
            _editUser.DashboardMode.value = 1;
            // Auto-renew and end-on share the ToggleGroup that EditUserForm adds, so choosing
            // end-on turns auto-renew off and IsAutoRenew is stored false.
            _editUser.LicenseFullUserEndOn.isOn = true;
            _editUser.LicenseFullUserEndOnDates.value = 2;
            // The chosen date's label is kept so it can be compared with the stored termination
            // date, formatted the same way.
            string endOn = _editUser.LicenseFullUserEndOnDates.options[2].text;
            Click(_editUser.SubmitButton);
            RunUntilIdle();

            Assert.Equal("User has been updated successfully", LastNotification());
            Assert.False(_editUser.gameObject.activeSelf);
            Assert.Equal(("Evelyn", "lite", false), (eve.FirstName, eve.DashboardMode, eve.IsAutoRenew));
            Assert.Equal(endOn, eve.LicenseTerminationDate.ToDateStringPretty("MMM dd, yyyy"));
            Assert.Equal("Evelyn User", Cell(_users, "TableColumnName", 0));

            // The popup is reopened for the e-mail change, which has its own SubmitEmail call and
            // reports success through the callback.
            Click(RowButton(_users, 0, "Settings"));
            _editUser.EmailUpdateInput.text = "evelyn@example.com";
            bool changed = false;
            _editUser.SubmitEmail(ok => changed = ok);
            RunUntilIdle();
            Assert.True(changed);
            Assert.Equal("Email changed successfully", LastNotification());
            Assert.Equal("evelyn@example.com", eve.Email);
        }

        [Fact]
        public void J23_AnInactiveBaselineUserIsUpgradedToFullBehindTheBillingNotice()
        {
            User bo = AddEndUser("Bo", "Base", "group-1", "user-admin");
            bo.UserPackage = "3d_baseline";
            // A status of "1" is what the table shows as Deactivated (see J25), so this baseline
            // user opens as inactive.
            bo.CurStatus = "1";
            Login("admin@example.com");
            OpenOrgSection();

            Click(RowButton(_users, 0, "Settings"));
            Assert.Equal("INACTIVE", _editUser.LicenseStatusText.text);
            Assert.True(_editUser.LicenseBaselineInactiveGroup.activeSelf);
            Assert.Equal("User / Baseline", _editUser.LicenseType.text);
            _editUser.LicenseBaselineInactiveActivateFullUser.isOn = true;
            Click(_editUser.SubmitButton);
            Assert.Equal("Please note that one user will be added to your billing.", _confirm.MessageText.text);
            // The status stays unchanged while the billing notice is open. Only the confirm sends
            // the activation.
            Assert.Equal("1", bo.CurStatus);
            Click(_confirm.SubmitButton);
            RunUntilIdle();

            Assert.Equal("User has been activated successfully", LastNotification());
            // Activating as full sets the status back to "0" and the package to "full".
            Assert.Equal(("0", "full"), (bo.CurStatus, bo.UserPackage));
            Assert.Equal("Activated", Cell(_users, "TableColumnStatus", 0));
        }

        [Fact]
        public void J23_AnEmptyNameOrAnEmailInUseIsRefused()
        {
            Login("admin@example.com");
            OpenOrgSection();
            Click(RowButton(_users, 0, "Settings"));

            // A name of only whitespace counts as empty. The field's outline takes the error
            // colour and the record keeps its old first name.
            _editUser.FirstNameInput.text = " ";
            Click(_editUser.SubmitButton);
            RunUntilIdle();
            Assert.Equal("Please enter user's first name", LastNotification());
            Assert.Equal(_editUser.ErrorColor, SceneBuilder.Outline(_editUser.FirstNameInput).color);
            Assert.Equal("Eve", Server.Store.FindUser("user-end").FirstName);
            Assert.True(_editUser.SubmitButton.interactable);

            bool changed = true;
            // The current address in another case and with a trailing space counts as unchanged,
            // so it is refused as not new, before any request.
            _editUser.EmailUpdateInput.text = "USER@example.com ";
            _editUser.SubmitEmail(ok => changed = ok);
            Assert.Equal("Please enter a new email", LastNotification());
            // The trainer's address is already taken, so the server refuses it, the callback gets
            // false and the stored e-mail stays the same.
            _editUser.EmailUpdateInput.text = "trainer@example.com";
            _editUser.SubmitEmail(ok => changed = ok);
            RunUntilIdle();
            Assert.False(changed);
            Assert.Equal("This email is already in use", LastNotification());
            Assert.Equal(_editUser.ErrorColor, SceneBuilder.Outline(_editUser.EmailUpdateInput).color);
            Assert.Equal("user@example.com", Server.Store.FindUser("user-end").Email);
        }

        // ----- J24: edit a trainer -----

        [Fact]
        public void J24_AdminTakesATrainersRightToAddUsersAndTurnsOnItsAutoRenewal()
        {
            User tom = Server.Store.FindUser("user-trainer");
            // Setting the termination date equal to the expiry makes the popup open with end-on
            // chosen, which the assertions below check.
            tom.LicenseExpirationDate = Store.ToApiDate(DateTime.UtcNow.AddDays(20));
            tom.LicenseTerminationDate = tom.LicenseExpirationDate;
            Login("admin@example.com");
            OpenOrgSection();

            Click(RowButton(_admins, 0, "Settings"));
            Assert.True(_editTrainer.IsAbleToAddEndusers.isOn);
            Assert.True(_editTrainer.LicenseFullUserEndOn.isOn);
            _editTrainer.IsAbleToAddEndusers.isOn = false;
            // Switching to auto-renew triggers a confirm notice. Once accepted, the stored
            // termination date is cleared to an empty string.
            _editTrainer.LicenseFullUserAutoRenew.isOn = true;
            Click(_editTrainer.SubmitButton);
            Assert.Equal("Please note that this trainer's license will auto-renew on their next cycle.", _confirm.MessageText.text);
            Click(_confirm.SubmitButton);
            RunUntilIdle();

            Assert.Equal("Trainer has been updated successfully", LastNotification());
            Assert.Equal((false, true, ""), (tom.IsAbleToAddEndusers, tom.IsAutoRenew, tom.LicenseTerminationDate));

            Click(RowButton(_admins, 0, "Settings"));
            _editTrainer.EmailUpdateInput.text = "tom@example.com";
            // The callback result is ignored here. Success is read from the notification and the
            // record instead.
            _editTrainer.SubmitEmail(ok => { });
            RunUntilIdle();
            Assert.Equal("Email changed successfully", LastNotification());
            Assert.Equal("tom@example.com", tom.Email);
        }

        // ----- J25: activate or deactivate -----

        [Fact]
        public void J25_AdminDeactivatesAndReactivatesTheSelectedUserBehindTheBillingWarnings()
        {
            Login("admin@example.com");
            OpenOrgSection();
            // The labels are set on the fresh component before it is activated. The button then
            // shows the singular or plural form for the selection and the action (activate or
            // deactivate) that fits it.
            ActivateOrgUserData activate = ActionButton<ActivateOrgUserData>(_users, a =>
            {
                a.TextSingularActivate = "Activate user";
                a.TextPluralActivate = "Activate users";
                a.TextSingularDeactivate = "Deactivate user";
                a.TextPluralDeactivate = "Deactivate users";
            });
            TMP_Text label = activate.GetComponentInChildren<TMP_Text>();

            // Ticking the seeded user's row selects one active user, so the label reads as a
            // single deactivation.
            SelectToggle(_users, 0).isOn = true;
            Assert.Equal("Deactivate user", label.text);
            activate.Submit();
            Assert.Equal("Please note that this user will be immediately cut off and will not be able to train. You will not be charged for the next billing.", _confirm.MessageText.text);
            Click(_confirm.SubmitButton);
            RunUntilIdle();
            Assert.Equal("User has been deactivated successfully.", LastNotification());
            // Deactivation stores the status "1", which the table shows as Deactivated. The label
            // then flips to the activate text.
            Assert.Equal("1", Server.Store.FindUser("user-end").CurStatus);
            Assert.Equal("Deactivated", Cell(_users, "TableColumnStatus", 0));

            Assert.Equal("Activate user", label.text);
            activate.Submit();
            Assert.Equal("Please note that this user will be activated and added to your billing.", _confirm.MessageText.text);
            Click(_confirm.SubmitButton);
            RunUntilIdle();
            Assert.Equal("User has been activated successfully.", LastNotification());
            Assert.Equal("0", Server.Store.FindUser("user-end").CurStatus);
        }

        [Fact]
        public void J25_ActivatingBeyondTheLicencesLeftIsRefusedByTheServer()
        {
            // A deactivated extra user, with the full-licence total cut to 1, so activating it
            // needs a licence the organisation lacks.
            AddEndUser("Zed", "One", "group-1", "user-admin").CurStatus = "1";
            Server.Store.FindLicence(Server.Store.FindOrg("org-1"), "Full").Total = 1;
            Login("admin@example.com");
            OpenOrgSection();
            ActivateOrgUserData activate = ActionButton<ActivateOrgUserData>(_users, null);

            // Selecting all puts more than one user in the selection, so the plural notice is
            // shown.
            _users.SelectAllItems(true);
            activate.Submit();
            Assert.Equal("Please note that these users will be activated and added to your billing.", _confirm.MessageText.text);
            Click(_confirm.SubmitButton);
            RunUntilIdle();
            // The server refuses the activation and the extra user keeps status "1".
            Assert.Equal("Not enough full licences left to activate 1 users.", LastNotification());
            Assert.Equal("1", Server.Store.UsersOf("org-1").Single(u => u.FirstName == "Zed").CurStatus);
        }

        // ----- J26: delete users -----

        [Fact]
        public void J26_AdminDeletesTheSelectedUsersFromTheTable()
        {
            AddEndUser("Zed", "One", "group-1", "user-admin");
            // One added user stays active and one is deactivated. Having an active user in the
            // selection brings up the activated-licence warning.
            AddEndUser("Zed", "Two", "group-1", "user-admin").CurStatus = "1";
            Login("admin@example.com");
            OpenOrgSection();
            DeleteOrgUserData delete = ActionButton<DeleteOrgUserData>(_users, d => d.isFromMenu = true);

            // Rows 1 and 2 hold the two added users. After deletion only the seeded end user
            // remains.
            SelectToggle(_users, 1).isOn = true;
            SelectToggle(_users, 2).isOn = true;
            delete.Submit();
            Assert.StartsWith("One or more users you are attempting to delete have an activated license", _confirm.MessageText.text);
            Click(_confirm.SubmitButton);
            RunUntilIdle();

            Assert.Equal("Users have been deleted successfully", LastNotification());
            Assert.Equal(new[] { "Eve" }, Server.Store.UsersOf("org-1").Where(u => u.Role == "END_USER").Select(u => u.FirstName));
            // Deleting clears the selection and empties the second row.
            Assert.Equal(0, _users.CountSelectedItems());
            Assert.Equal("", Cell(_users, "TableColumnName", 1));
        }

        [Fact]
        public void J26_OneUserIsDeletedFromItsEditPopupAndNothingSelectedDeletesNothing()
        {
            Login("admin@example.com");
            OpenOrgSection();
            DeleteOrgUserData fromMenu = ActionButton<DeleteOrgUserData>(_users, d => d.isFromMenu = true);

            // With no row ticked, Submit only posts a notification and never opens the confirm
            // popup.
            fromMenu.Submit();
            Assert.Equal("No users have been selected.", LastNotification());
            Assert.False(_confirm.gameObject.activeSelf);

            Click(RowButton(_users, 0, "Settings"));
            // The edit popup's delete button runs the DeleteOrgUserData wired in EditUserForm,
            // which knows its user from PopupEditUser.
            Click(_editUser.DeleteUserBtn);
            // Deleting the seeded active user shows the used-licence warning first. The user is
            // gone and the popup closed once it is confirmed.
            Assert.StartsWith("The user you are attempting to delete has an activated license that has already been used.", _confirm.MessageText.text);
            Click(_confirm.SubmitButton);
            RunUntilIdle();
            Assert.Equal("User has been deleted successfully", LastNotification());
            Assert.Null(Server.Store.FindUser("user-end"));
            Assert.False(_editUser.gameObject.activeSelf);
        }

        // ----- J27: delete trainers -----

        [Fact]
        public void J27_DeletingATrainerMovesItsUsersAndGroupsToTheAdmin()
        {
            Login("admin@example.com");
            OpenOrgSection();
            DeleteOrgTrainerData delete = ActionButton<DeleteOrgTrainerData>(_admins, d => d.isFromMenu = true);

            SelectToggle(_admins, 0).isOn = true;
            delete.Submit();
            // Deleting a trainer takes two confirms: the licence warning, then a summary of the
            // users and groups that will move to the admin.
            Assert.StartsWith("The trainer you are attempting to delete has an activated license", _confirm.MessageText.text);
            Click(_confirm.SubmitButton);
            Assert.Equal("This trainer has 1 user and 1 group assigned to them. All users and groups will be transferred to you. You can then assign the users to other trainers, move them to another group, etc.", _confirm.MessageText.text);
            Click(_confirm.SubmitButton);
            RunUntilIdle();

            Assert.Equal("Trainer has been deleted successfully", LastNotification());
            Assert.Null(Server.Store.FindUser("user-trainer"));
            // After deletion the trainer's user and group belong to the admin, and the users table
            // shows the admin's name in its trainer column.
            Assert.Equal("user-admin", Server.Store.FindUser("user-end").AdminId);
            Assert.Equal("user-admin", Server.Store.FindGroup("group-1").OwnerId);
            Assert.Equal("", Cell(_admins, "TableColumnName", 0));
            Assert.Equal("Ada Admin", Cell(_users, "TableColumnAdmin", 0));
        }

        [Fact]
        public void J27_ATrainerWithoutUsersIsDeletedFromItsEditPopupAndNothingSelectedDeletesNothing()
        {
            // A user with no group, turned into a trainer by its role, so it has no users to move
            // and no transfer step follows.
            User tia = AddEndUser("Tia", "Coach", "", "user-admin");
            tia.Role = "ORG_ADMIN";
            Login("admin@example.com");
            OpenOrgSection();
            DeleteOrgTrainerData fromMenu = ActionButton<DeleteOrgTrainerData>(_admins, d => d.isFromMenu = true);

            fromMenu.Submit();
            Assert.Equal("No trainers have been selected.", LastNotification());
            Assert.False(_confirm.gameObject.activeSelf);

            Assert.Equal("Tia Coach", Cell(_admins, "TableColumnName", 0));
            Click(RowButton(_admins, 0, "Settings"));
            Click(_editTrainer.DeleteTrainerButton);
            // A single confirm is enough here. The test then checks that the trainer is gone and
            // the popup closed.
            Click(_confirm.SubmitButton);
            RunUntilIdle();
            Assert.Equal("Trainer has been deleted successfully", LastNotification());
            Assert.Null(Server.Store.FindUser(tia.Instance));
            Assert.False(_editTrainer.gameObject.activeSelf);
        }

        // ----- J28: delete groups -----

        [Fact]
        public void J28_TheDefaultGroupIsRefusedAndAnotherGroupsUsersMoveToTheDefault()
        {
            // A second group owned by the admin, holding two added users, next to the default
            // group-1.
            Server.Store.Groups.Add(new Group { Instance = "group-2", OrgId = "org-1", Name = "Evening Group", Description = "", OwnerId = "user-admin" });
            AddEndUser("Zed", "One", "group-2", "user-admin");
            AddEndUser("Zed", "Two", "group-2", "user-admin");
            Login("admin@example.com");
            OpenOrgSection();
            DeleteOrgGroupData delete = ActionButton<DeleteOrgGroupData>(_groups, null);

            // With nothing selected, delete only notifies and leaves the confirm popup hidden.
            delete.Submit();
            Assert.Equal("No groups have been selected.", LastNotification());
            Assert.False(_confirm.gameObject.activeSelf);
            // Row 1 holds the default group. Its delete passes the general confirm and is then
            // refused by name in the same popup.
            SelectToggle(_groups, 1).isOn = true;
            delete.Submit();
            Click(_confirm.SubmitButton);
            Assert.Equal("Cannot delete [Morning Group] as it is your default group.", _confirm.MessageText.text);
            Click(_confirm.SubmitButton);
            Assert.NotNull(Server.Store.FindGroup("group-1"));

            SelectToggle(_groups, 1).isOn = false;
            // Row 0 holds the second group. Its two users bring a transfer notice after the
            // general confirm.
            SelectToggle(_groups, 0).isOn = true;
            delete.Submit();
            Assert.Equal("Are you sure you want to delete this group?", _confirm.MessageText.text);
            Click(_confirm.SubmitButton);
            Assert.Equal("This group contains 2 users. They will be transferred to your default group.", _confirm.MessageText.text);
            Click(_confirm.SubmitButton);
            RunUntilIdle();

            Assert.Equal("Group has been deleted successfully", LastNotification());
            Assert.Null(Server.Store.FindGroup("group-2"));
            // Every moved user ends up in the default group-1.
            Assert.All(Server.Store.UsersOf("org-1").Where(u => u.FirstName == "Zed"), u => Assert.Equal("group-1", u.GroupId));
            Assert.Equal("Morning Group", Cell(_groups, "TableColumnName", 0));
            // The two moved users raise the default group's count to 3.
            Assert.Equal("3", Cell(_groups, "TableColumnUsersAndAdmins", 0));
        }

        [Fact]
        public void J28_AGroupIsDeletedFromItsEditPopup()
        {
            Server.Store.Groups.Add(new Group { Instance = "group-2", OrgId = "org-1", Name = "Evening Group", Description = "", OwnerId = "user-admin" });
            Login("admin@example.com");
            OpenOrgSection();
            // The group popup is built like the edit popups: its name field gets an outline, and
            // its delete button gets a linked DeleteOrgGroupData that knows the popup.
            PopupCreateEditGroup edit = Popup<PopupCreateEditGroup>(p =>
            {
                p.NameInput.gameObject.AddComponent<CustomOutline>();
                DeleteOrgGroupData data = p.DeleteButton.gameObject.AddComponent<DeleteOrgGroupData>();
                Link(data);
                data.PopupCreateEditGroup = p;
                p.DeleteButton.onClick.AddListener(data.Submit);
            });

            // Opens the popup on the group of the first row of the current page, which here is the
            // added group-2.
            edit.ShowPopup(SceneBuilder.Get<List<TableItem>>(_groups, "pageItems").Cast<TableItemGroup>().First().GroupData);
            Click(edit.DeleteButton);
            // group-2 holds no users, so one confirm deletes it and closes the popup.
            Click(_confirm.SubmitButton);
            RunUntilIdle();

            Assert.Equal("Group has been deleted successfully", LastNotification());
            Assert.Null(Server.Store.FindGroup("group-2"));
            Assert.False(edit.gameObject.activeSelf);
        }

        // ----- J29: the org tables -----

        [Fact]
        public void J29_TablesListSearchFilterSortPageAndSelectTheOrgUsers()
        {
            Login("admin@example.com");
            // Eleven users whose last names are padded to two digits. With the seeded user that
            // makes 12, two pages of 10.
            for (int i = 1; i <= 11; i++)
            {
                AddEndUser("Zed", "User" + i.ToString("00"), "group-1", "user-admin");
            }
            OpenOrgSection();

            Assert.Equal("Eve User", Cell(_users, "TableColumnName", 0));
            Assert.Equal("Morning Group", Cell(_users, "TableColumnGroup", 0));
            Assert.Equal("Tom Trainer", Cell(_users, "TableColumnAdmin", 0));
            // The seeded row shows its group, trainer, program and status before any sort or
            // filter is applied.
            Assert.Equal("Foundations", Cell(_users, "TableColumnProgram", 0));
            Assert.Equal("Activated", Cell(_users, "TableColumnStatus", 0));
            Assert.Equal("1 / 2", _users.Pagination.PageText.text);
            Assert.Equal("Tom Trainer", Cell(_admins, "TableColumnName", 0));
            // The trainer column counts the trainer's users. The group column counts all 12 end
            // users in group-1.
            Assert.Equal("1", Cell(_admins, "TableColumnUserCount", 0));
            Assert.Equal("Morning Group", Cell(_groups, "TableColumnName", 0));
            Assert.Equal("12", Cell(_groups, "TableColumnUsersAndAdmins", 0));

            _users.Pagination.NextButton.onClick.Invoke();
            RunUntilIdle();
            Assert.Equal("2 / 2", _users.Pagination.PageText.text);
            // Row numbers carry on across pages, so the second row of page two is number 12 and
            // the third row is empty.
            Assert.Equal("12.", Cell(_users, "TableColumnId", 1));
            Assert.Equal("", Cell(_users, "TableColumnName", 2));

            // Sorting re-fetches the rows, and RunUntilIdle waits for the reload before the first
            // row is read.
            _users.SortByColumn("Name");
            RunUntilIdle();
            Assert.Equal("Zed User11", Cell(_users, "TableColumnName", 0));

            // Type presses Enter, so the search runs and leaves only the matching seeded user.
            Type(_users.SearchField, "eve");
            Assert.Equal("Eve User", Cell(_users, "TableColumnName", 0));
            Assert.Equal("", Cell(_users, "TableColumnName", 1));

            Type(_users.SearchField, "");
            _users.SelectAllItems(true);
            // Unticks the first row after select-all, leaving 11 of the 12 selected.
            SelectToggle(_users, 0).isOn = false;
            Assert.Equal(11, _users.CountSelectedItems());
            // With all selected, the ids returned are the exceptions: here only the unticked
            // eleventh added user, found by the e-mail AddEndUser gave it.
            List<string> except = _users.GetSelectedIDs(out bool areAllSelected, out string filters);
            Assert.True(areAllSelected);
            Assert.Equal(new[] { Server.Store.FindUserByEmail("zed.user11@example.com").Instance }, except);

            // Applying a filter clears the selection and leaves only the one user of that trainer,
            // on a single page.
            ApplyFilter(_users.FilterAdmins, "Tom Trainer");
            Assert.Equal(0, _users.CountSelectedItems());
            Assert.Equal("Eve User", Cell(_users, "TableColumnName", 0));
            Assert.Equal("", Cell(_users, "TableColumnName", 1));
            Assert.Equal("1 / 1", _users.Pagination.PageText.text);

            // The filter's clear button shows while a filter is applied. Clearing re-fetches and
            // brings back the two pages.
            Assert.True(_users.FilterAdmins.Clear.gameObject.activeSelf);
            _users.FilterAdmins.ClearAndFetch();
            RunUntilIdle();
            Assert.Equal("1 / 2", _users.Pagination.PageText.text);
        }

        // ----- The org section as the scene holds it -----

        /// <summary>
        /// Builds the org section after the login and loads its tables as
        /// PopulateOrganizationDashboard.LoadTables does.
        /// </summary>
        private void OpenOrgSection()
        {
            // Cleared so that LastNotification reports only what the test itself triggers.
            NotificationsManager.Notifications.Clear();
            // The pointer rests away from the rows (the select column hovers what lies under it).
            Input.SetMousePosition(new Vector3(-10000f, -10000f, 0f));
            // A bare canvas: everything the section needs is added below it by hand.
            GameObject canvas = new GameObject("Canvas", typeof(RectTransform));
            canvas.AddComponent<Canvas>();
            _popups = new GameObject("Popups", typeof(RectTransform)).transform;
            _popups.SetParent(canvas.transform, false);
            // The fade behind the popups, always on while the panel shows.
            SceneBuilder.Child<Image>(_popups, "Background");
            // Built first, because BuildTable hands _confirm to each table. Its submit button gets
            // a label child for the button text.
            _confirm = Popup<PopupConfirm>(p => SceneBuilder.Child<TextMeshProUGUI>(p.SubmitButton.transform, "Label"));

            GameObject programsPage = new GameObject("Programs", typeof(RectTransform));
            // The component is added while its object is inactive, so Unity does not run its
            // Awake. It exists to be linked into the popups.
            programsPage.SetActive(false);
            _programs = programsPage.AddComponent<ProgramCreationManager>();

            // BuildTable removes the tables' self-made references to other tables, so the cross
            // links set just below supply the real ones.
            _users = BuildTable<TableUsers>(canvas.transform);
            _admins = BuildTable<TableAdmins>(canvas.transform);
            _groups = BuildTable<TableGroups>(canvas.transform);
            _admins.TableUsers = _users;
            _admins.TableGroups = _groups;
            _groups.TableUsers = _users;
            _groups.TableAdmins = _admins;

            // The edit popups are built after the tables, so Link can hand them the tables already
            // made.
            _editUser = Popup<PopupEditUser>(EditUserForm);
            _editTrainer = Popup<PopupEditTrainer>(EditUserForm);
            // Both button columns take their popup through the same private field name. The
            // trainers column gets the trainer popup.
            SceneBuilder.Set(_users.TableColumnUserButtons, "_popupEditUser", _editUser);
            SceneBuilder.Set(_admins.TableColumnUserButtons, "_popupEditUser", _editTrainer);

            // Each table loads its first page. RunUntilIdle waits until all three have their rows
            // before the test goes on.
            _users.Init();
            _groups.Init();
            _admins.Init();
            RunUntilIdle();
        }

        /// <summary>
        /// A table with its columns of ten row slots, its filter panels holding their row template,
        /// and the shared confirm popup.
        /// </summary>
        private T BuildTable<T>(Transform parent) where T : Table
        {
            // The callback configures the table as it is built, giving it the shared confirm
            // popup, ten rows per page and a hidden column manager.
            return SceneBuilder.Screen<T>(table =>
            {
                table.PopupConfirm = _confirm;
                table.ItemsPerPage = Rows;
                table.PopupManageTableColumns.gameObject.SetActive(false);
                // Walks from the concrete table type up to MonoBehaviour, so fields declared on
                // base classes are also visited.
                for (Type type = table.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(Fields))
                    {
                        object value = field.GetValue(table);
                        // Table-typed fields declared on Table itself are kept. Self-made data
                        // managers and links to other tables are destroyed, and the callers fill
                        // the links afterwards.
                        if (value is DataManager || (value is Table && field.DeclaringType != typeof(Table)))
                        {
                            // The tables hold the other tables and the data manager, linked once made.
                            UnityEngine.Object.DestroyImmediate(((Component)value).gameObject);
                            field.SetValue(table, null);
                        }
                        else if (value is TableColumn column)
                        {
                            // Gives each column ten row slots, tied to the table that owns the
                            // column.
                            SceneBuilder.ColumnRows(column, column.GetComponentInParent<Table>(true), Rows);
                        }
                        else if (value is TableFilter filter)
                        {
                            // An inactive row template with one label and one toggle. ApplyFilter
                            // relies on that pairing when it matches labels to toggles.
                            GameObject template = new GameObject("Row", typeof(RectTransform));
                            template.transform.SetParent(filter.Content, false);
                            SceneBuilder.Child<TextMeshProUGUI>(template.transform, "Label");
                            SceneBuilder.Child<Toggle>(template.transform, "Toggle");
                            template.SetActive(false);
                            // Filter panels start closed. SwitchToggleFilterPanel opens them.
                            filter.gameObject.SetActive(false);
                        }
                    }
                }
            }, parent);
        }

        /// <summary>
        /// A popup under the popups panel, hidden until shown, as the scene holds it.
        /// </summary>
        private T Popup<T>(Action<T> beforeAwake) where T : PopupManager
        {
            T popup = SceneBuilder.Screen<T>(p =>
            {
                // Link runs before the caller's callback, so any parts the callback adds can
                // already use the shared tables and confirm popup.
                Link(p);
                beforeAwake?.Invoke(p);
            }, _popups);
            // Popups hang under _popups and start hidden. ShowPopup opens them.
            popup.PopupParent = _popups.gameObject;
            popup.gameObject.SetActive(false);
            return popup;
        }

        /// <summary>
        /// The add-users popup as the scene holds it, opened with its Add button.
        /// </summary>
        private PopupCreateEnduser OpenCreateEnduser()
        {
            PopupCreateEnduser popup = Popup<PopupCreateEnduser>(p =>
            {
                CreateUserForm(p);
                // The user-type tabs run full, external, baseline. J18 clicks the baseline tab by
                // name.
                SceneBuilder.Get<TabActionManager>(p, "_userTypeTabActionManager").Tabs = new[]
                {
                    SceneBuilder.Get<TabActionItem>(p, "_userTypeFull"),
                    SceneBuilder.Get<TabActionItem>(p, "_userTypeExternal"),
                    SceneBuilder.Get<TabActionItem>(p, "_userTypeBaseline"),
                };
                // These option lists match the edit popup's, so index 2 means 4 targets and 10
                // weeks.
                SceneBuilder.Get<TMP_Dropdown>(p, "_targetDropdown").AddOptions(new List<string> { "2", "3", "4", "5" });
                SceneBuilder.Get<TMP_Dropdown>(p, "_durationDropdown").AddOptions(new List<string> { "6", "8", "10" });
            });
            popup.ShowPopup();
            // Two frames let the popup's opening finish before the test fills it in.
            FrameLoop.Run(2);
            return popup;
        }

        private PopupCreateTrainer OpenCreateTrainer()
        {
            PopupCreateTrainer popup = Popup<PopupCreateTrainer>(CreateUserForm);
            popup.ShowPopup();
            FrameLoop.Run(2);
            return popup;
        }

        private string WriteFile(string name, params string[] lines)
        {
            // Files go to the base test's persistent data path. CreateDirectory has no effect if
            // the folder already exists, and WriteAllLines overwrites an existing file.
            string path = Path.Combine(PersistentDataPath, name);
            Directory.CreateDirectory(PersistentDataPath);
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// What the create-user popups share in the scene: each field in its own row with its
        /// outline, the method tabs, the program dropdown's category sections, the hover styling of
        /// the step buttons.
        /// </summary>
        private static void CreateUserForm(PopupCreateUser popup)
        {
            foreach (string name in new[] { "_firstNameInput", "_lastNameInput", "_emailInput", "_passwordInput" })
            {
                // The Outline is added on the input itself, which is what the tests check. The
                // field still sits in its own row.
                InRow(SceneBuilder.Get<TMP_InputField>(popup, name)).gameObject.AddComponent<Outline>();
            }
            DropdownCategory programs = InRow(SceneBuilder.Get<DropdownCategory>(popup, "_programDropdown"));
            // The program dropdown gets a default and a custom section, each holding one item.
            SceneBuilder.Set(programs, "_sections", new[] { Section(programs, "default"), Section(programs, "custom") });
            foreach (Button button in new[] { SceneBuilder.Get<Button>(popup, "_nextStepButton"), popup.SubmitButton })
            {
                button.gameObject.AddComponent<HoverStyling>();
            }
            TabActionManager methods = SceneBuilder.Get<TabActionManager>(popup, "_methodTabActionManager");
            // IsSelectOnStart is false, so no method tab is chosen until a test clicks one.
            methods.IsSelectOnStart = false;
            methods.Tabs = new[] { SceneBuilder.Get<TabActionItem>(popup, "_methodInvite"), SceneBuilder.Get<TabActionItem>(popup, "_methodCreate") };
        }

        private static DropdownCategorySection Section(DropdownCategory dropdown, string category)
        {
            return SceneBuilder.Screen<DropdownCategorySection>(section =>
            {
                section.Category = category;
                // One item under the section's content, so the section has an entry to show.
                SceneBuilder.Screen<DropdownCategorySectionItem>(null, SceneBuilder.Get<RectTransform>(section, "_content"));
            }, dropdown.transform);
        }

        /// <summary>
        /// Puts a field in a row of its own, as the form's layout holds each field.
        /// </summary>
        private static T InRow<T>(T field) where T : Component
        {
            // The row is made under the field's old parent and named after the field. Hiding the
            // row hides the field too, which activeInHierarchy checks pick up.
            Transform row = SceneBuilder.Child<RectTransform>(field.transform.parent, field.name + "Row");
            field.transform.SetParent(row, false);
            return field;
        }

        private static TMP_InputField Field(PopupManager popup, string name)
        {
            // Reads a private input field of the popup by name.
            return SceneBuilder.Get<TMP_InputField>(popup, name);
        }

        /// <summary>
        /// The edit popups as the scene holds them: the fields with their outlines, the licence
        /// choices inside their groups (auto-renew and end-on as one choice), the delete button with
        /// its delete helper, the styling of the role button.
        /// </summary>
        private void EditUserForm(PopupEditUserBase popup)
        {
            // The name and e-mail fields get outlines, which J23 reads for the error colour.
            foreach (InputField field in new[] { popup.FirstNameInput, popup.LastNameInput, popup.EmailUpdateInput })
            {
                SceneBuilder.Outlined(field);
            }
            // Putting auto-renew and end-on in one ToggleGroup makes them exclusive, so turning
            // one on turns the other off (J23, J24).
            ToggleGroup renewal = popup.LicenseFullUserGroup.AddComponent<ToggleGroup>();
            foreach (Toggle toggle in new[] { popup.LicenseFullUserAutoRenew, popup.LicenseFullUserEndOn })
            {
                toggle.transform.SetParent(popup.LicenseFullUserGroup.transform, false);
                toggle.group = renewal;
            }
            popup.LicenseFullUserEndOnDates.transform.SetParent(popup.LicenseFullUserGroup.transform, false);
            // The dates dropdown gets a CanvasGroup and an outline, and sits in the full-user
            // licence group.
            popup.LicenseFullUserEndOnDates.gameObject.AddComponent<CanvasGroup>();
            SceneBuilder.Outlined(popup.LicenseFullUserEndOnDates);
            popup.LicenseInactiveActivate.transform.SetParent(popup.LicenseInactiveGroup.transform, false);
            SceneBuilder.Outlined(popup.ChangeRoleLicenseBtn);
            popup.ChangeRoleLicenseBtn.gameObject.AddComponent<TooltipHoverItem>();
            popup.ChangeRoleLicenseBtn.gameObject.AddComponent<HoverStyling>();
            SceneBuilder.Child<TextMeshProUGUI>(popup.ChangeRoleLicenseBtn.transform, "Label");
            // The role-licence and password sub-popups start hidden.
            popup.PopupChangeRoleLicense.gameObject.SetActive(false);
            popup.PopupChangeUserPassword.gameObject.SetActive(false);
            if (popup is PopupEditUser user)
            {
                // The baseline choices sit in their inactive and active groups. J23 checks that
                // the inactive group shows for a deactivated baseline user.
                foreach (Toggle toggle in new[] { user.LicenseBaselineInactiveActivateBaseline, user.LicenseBaselineInactiveActivateFullUser })
                {
                    toggle.transform.SetParent(user.LicenseBaselineInactiveGroup.transform, false);
                }
                foreach (Toggle toggle in new[] { user.LicenseBaselineActiveRenewBaseline, user.LicenseBaselineActiveUpgradeFullUser })
                {
                    toggle.transform.SetParent(user.LicenseBaselineActiveGroup.transform, false);
                }
                user.TargetDropdown.AddOptions(new List<string> { "2", "3", "4", "5" });
                user.DurationDropdown.AddOptions(new List<string> { "6", "8", "10" });
                SceneBuilder.Child<TextMeshProUGUI>(user.DeleteUserBtn.transform, "Label");
                // The delete helper knows its user through PopupEditUser and is run by a click on
                // the button.
                DeleteOrgUserData delete = user.DeleteUserBtn.gameObject.AddComponent<DeleteOrgUserData>();
                Link(delete);
                delete.PopupEditUser = user;
                user.DeleteUserBtn.onClick.AddListener(delete.Submit);
            }
            else if (popup is PopupEditTrainer trainer)
            {
                // The trainer popup gets its own delete helper the same way, through
                // PopupEditTrainer.
                DeleteOrgTrainerData delete = trainer.DeleteTrainerButton.gameObject.AddComponent<DeleteOrgTrainerData>();
                Link(delete);
                delete.PopupEditTrainer = trainer;
                trainer.DeleteTrainerButton.onClick.AddListener(delete.Submit);
            }
        }



        /// <summary>
        /// A table's action button (activate, delete) with its label, as the table's menu holds it.
        /// </summary>
        private T ActionButton<T>(Table table, Action<T> values) where T : MonoBehaviour
        {
            // The button is built inactive so that its components are set up before they are
            // enabled. It becomes active at the end, after one frame.
            GameObject button = new GameObject(typeof(T).Name, typeof(RectTransform));
            button.SetActive(false);
            button.transform.SetParent(table.transform, false);
            SceneBuilder.Child<TextMeshProUGUI>(button.transform, "Label");
            TableActionButton action = button.AddComponent<TableActionButton>();
            // The action button learns its table through the private _table field.
            SceneBuilder.Set(action, "_table", table);
            T component = button.AddComponent<T>();
            // Each public field of T whose type accepts this table receives it, so the action
            // works on the table passed in.
            foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (field.FieldType.IsInstanceOfType(table))
                {
                    field.SetValue(component, table);
                }
            }
            Link(component);
            // The caller's values, such as labels or isFromMenu, are applied before the component
            // is enabled.
            values?.Invoke(component);
            button.SetActive(true);
            FrameLoop.Run(1);
            return component;
        }

        /// <summary>
        /// A screen's references to the shared parts (the tables, the confirm popup, the program
        /// builder) point at the ones of the org section.
        /// </summary>
        private void Link(MonoBehaviour screen)
        {
            for (Type type = screen.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(Fields))
                {
                    // Picks the shared instance for fields of a shared type. A confirm popup's own
                    // PopupConfirm fields are left alone.
                    object shared = field.FieldType == typeof(TableUsers) ? _users
                        : field.FieldType == typeof(TableAdmins) ? _admins
                        : field.FieldType == typeof(TableGroups) ? _groups
                        : field.FieldType == typeof(PopupConfirm) && !(screen is PopupConfirm) ? _confirm
                        : field.FieldType == typeof(ProgramCreationManager) ? _programs
                        : null;
                    // A component made by the builder that differs from the shared one is
                    // destroyed together with its object and replaced. A field that already holds
                    // the shared one is left as it is.
                    if (shared != null && field.GetValue(screen) is Component made && made != (Component)shared)
                    {
                        UnityEngine.Object.DestroyImmediate(made.gameObject);
                        field.SetValue(screen, shared);
                    }
                    else if (shared != null && field.GetValue(screen) == null)
                    {
                        field.SetValue(screen, shared);
                    }
                }
            }
        }

        // ----- What the admin does -----


        private static string Cell(Table table, string column, int row)
        {
            // The column is a public field of the table, and its row texts are in the private
            // _texts array. An empty string means the row slot is unused.
            TableColumnText text = (TableColumnText)table.GetType().GetField(column).GetValue(table);
            return SceneBuilder.Get<TMP_Text[]>(text, "_texts")[row].text;
        }

        private static Button RowButton(Table table, int row, string name)
        {
            TableColumnUserButtons column = (TableColumnUserButtons)table.GetType().GetField("TableColumnUserButtons").GetValue(table);
            // Each row's buttons are an object with a public field per button, for example
            // Settings, read here by name.
            object buttons = ((Array)SceneBuilder.Get<object>(column, "_buttons")).GetValue(row);
            return (Button)buttons.GetType().GetField(name).GetValue(buttons);
        }

        private static Toggle SelectToggle(Table table, int row)
        {
            // The select column keeps one entry per row in _rowSelects, and its Toggle field is
            // what a click would flip.
            object rowSelect = ((Array)SceneBuilder.Get<object>(table.TableColumnSelect, "_rowSelects")).GetValue(row);
            return (Toggle)rowSelect.GetType().GetField("Toggle").GetValue(rowSelect);
        }

        /// <summary>
        /// Types into a field and presses Enter.
        /// </summary>
        private static void Type(TMP_InputField field, string text)
        {
            // Clearing the selection first means the field gets a fresh selection. Enter then
            // submits the typed text.
            EventSystem.current.SetSelectedGameObject(null);
            field.Select();
            field.text = text;
            Input.PressKey(KeyCode.Return);
            RunUntilIdle();
        }

        /// <summary>
        /// Types into a field, then clicks elsewhere.
        /// </summary>
        private static void EndEdit(TMP_InputField field, string text)
        {
            // Deselecting after typing ends the edit, so the field's end-edit handling runs, as
            // J18's capped expiry shows.
            EventSystem.current.SetSelectedGameObject(null);
            field.Select();
            field.text = text;
            EventSystem.current.SetSelectedGameObject(null);
        }

        /// <summary>
        /// Opens a filter panel, ticks only the given entry and applies.
        /// </summary>
        private static void ApplyFilter(TableFilter filter, string label)
        {
            // Opens the panel so its rows are filled. The inactive template is skipped by
            // GetComponentsInChildren.
            filter.SwitchToggleFilterPanel();
            Toggle[] toggles = filter.Content.GetComponentsInChildren<Toggle>();
            TMP_Text[] labels = filter.Content.GetComponentsInChildren<TMP_Text>();
            toggles[0].isOn = false;
            // Unticks the first entry and ticks the entry whose label matches, relying on the
            // labels and toggles lining up row by row.
            toggles[Array.FindIndex(labels, l => l.text == label)].isOn = true;
            filter.ApplyFilters();
            RunUntilIdle();
        }

        private User AddEndUser(string firstName, string lastName, string groupId, string trainerId)
        {
            // The e-mail is built from the lowercased first and last names, so J29 can find a user
            // by it. Each user gets the base test's password.
            User user = new User
            {
                Instance = Store.NewId(),
                OrgId = "org-1",
                Email = (firstName + "." + lastName).ToLowerInvariant() + "@example.com",
                FirstName = firstName,
                LastName = lastName,
                Password = Store.Sha1(Password),
                Role = "END_USER",
                GroupId = groupId,
                AdminId = trainerId,
                UserPackage = "full",
                RegDate = Store.Now(),
                IsAutoRenew = true,
            };
            // Added straight to the store, so the user shows only after the tables load. Tests
            // therefore add users before OpenOrgSection.
            Server.Store.Users.Add(user);
            return user;
        }

        private User Invite(string email)
        {
            // Returns null when no invite has this address and throws if more than one does.
            return Server.Store.Users.SingleOrDefault(u => u.IsInvite && u.Email == email);
        }
    }
}
