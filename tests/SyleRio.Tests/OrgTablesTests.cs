/*
 * Drives the organisation dashboard's tables, popups and bulk-edit screens inside the test process
 * against the in-process server, and checks both the UI and the server's store afterwards. Each
 * test seeds the store with AddMember, AddGroup or AddProgram, logs in, builds the screens it
 * needs with the helpers, acts through clicks or direct calls, then uses RunUntilIdle to finish
 * pending requests before asserting. The helpers rebuild what the scene holds: BuildTable gives
 * tables cells, filter templates and default column states, Popup parents every popup under one
 * shared object, and Detach and Link replace per-screen copies with the shared parts a test wires
 * in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SyleRioServer;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static PopupManageTableColumns;

namespace SyleRio.Tests
{
    /// <summary>
    /// Org administration (J30–J41): the tables' row actions, columns, paging and refresh, the
    /// bulk edits, licences and roles, export, B2B2C requests, org settings and the admin-training
    /// restriction, run on the admin's organisation dashboard.
    /// </summary>
    public class OrgTablesTests : AppTest
    {
        /// <summary>
        /// DeclaredOnly makes each step of the base-type walks in Detach and Part see only that
        /// type's own fields, private ones included, so no field is visited twice.
        /// </summary>
        private const BindingFlags AllFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        [Fact]
        public void J30_AnInvitationRowResendsThenDeletesTheInvitation()
        {
            // The invite row is added before the table opens, so Init loads it with status
            // Awaiting Registration.
            Login("admin@example.com");
            User invite = AddMember("new@example.com", "END_USER", true);
            TableUsers table = OpenTable<TableUsers>();
            int row = RowOf(table, "TableColumnName", "new@example.com");
            Button[] buttons = UserButtons(table, row);
            // UserButtons returns Dashboard, Settings, ResendEmail and Delete in that order; an
            // invite row hides Settings.
            Assert.False(buttons[1].gameObject.activeSelf);
            Assert.Equal("Awaiting Registration", Cell(table, "TableColumnStatus", row));
            // A fixed past registration date lets the test see the resend replace it.
            invite.RegDate = "2024-02-01T09:00:00";

            // ResendEmail opens the table's confirm popup with the invitee's address, and nothing
            // is sent until Submit.
            Click(buttons[2]);
            Assert.Equal("Are you sure you want to resend the invitation email to new@example.com?", table.PopupConfirm.MessageText.text);
            Click(table.PopupConfirm.SubmitButton);
            // RunUntilIdle lets the request and the refresh it triggers finish before the
            // notification is read.
            RunUntilIdle();
            Assert.Equal("The invitation has been resent", LastNotification(NotificationType.SUCCESS));
            Assert.NotEqual("2024-02-01T09:00:00", invite.RegDate);

            // The same confirm popup is reused for Delete; once confirmed, the invite leaves the
            // store and its row leaves the table.
            Click(buttons[3]);
            Click(table.PopupConfirm.SubmitButton);
            RunUntilIdle();
            Assert.Equal("The invitation has been deleted", LastNotification(NotificationType.SUCCESS));
            Assert.Null(Server.Store.FindUser(invite.Instance));
            // isRequired false makes RowOf return -1 instead of failing the test when no row
            // matches.
            Assert.Equal(-1, RowOf(table, "TableColumnName", "new@example.com", false));
        }

        [Fact]
        public void J30_SettingsOfAUserOrTrainerRowOpensItsEditPopup()
        {
            Login("admin@example.com");
            PopupEditUser editUser = null;
            // The callback runs while the table is built, before Init, so the edit popup is in
            // place before any row is filled.
            TableUsers users = OpenTable<TableUsers>(beforeAwake: t =>
            {
                editUser = Popup<PopupEditUser>(p =>
                {
                    p.TableUsers = t;
                    // The popup's buttons get the components the edit popup looks up on them; Part
                    // fills their serialized strings and lists as a scene file would.
                    p.DeleteUserBtn.gameObject.AddComponent<DeleteOrgUserData>();
                    Part<SyleRio.Tooltip.TooltipHoverItem>(p.ChangeRoleLicenseBtn);
                    Part<HoverStyling>(p.ChangeRoleLicenseBtn);
                });
                // The user-buttons column opens whatever popup sits in its private _popupEditUser
                // field, so the test points that field at its own popup.
                SceneBuilder.Set(t.TableColumnUserButtons, "_popupEditUser", editUser);
            });
            PopupEditTrainer editTrainer = null;
            TableAdmins admins = OpenTable<TableAdmins>(beforeAwake: t =>
            {
                editTrainer = Popup<PopupEditTrainer>(p =>
                {
                    p.TableAdmins = t;
                    p.DeleteTrainerButton.gameObject.AddComponent<DeleteOrgTrainerData>();
                });
                // The trainers table uses the same field name, here holding the trainer popup.
                SceneBuilder.Set(t.TableColumnUserButtons, "_popupEditUser", editTrainer);
            });

            // Index 1 is Settings; the popup fills its fields from the clicked row's user.
            Click(UserButtons(users, RowOf(users, "TableColumnName", "Eve User"))[1]);
            Assert.True(editUser.gameObject.activeInHierarchy);
            Assert.Equal("user@example.com", editUser.EmailInput.text);

            Click(UserButtons(admins, RowOf(admins, "TableColumnName", "Tom Trainer"))[1]);
            Assert.True(editTrainer.gameObject.activeInHierarchy);
            Assert.Equal("Tom", editTrainer.FirstNameInput.text);
            // The trainer's permission to add end users is read back from the seeded trainer.
            Assert.True(editTrainer.IsAbleToAddEndusers.isOn);
        }

        [Fact]
        public void J30_SettingsOfAGroupRowRenamesTheGroupAndRefusesAnEmptyName()
        {
            Login("admin@example.com");
            PopupCreateEditGroup editGroup = null;
            TableGroups groups = OpenTable<TableGroups>(beforeAwake: t =>
            {
                editGroup = Popup<PopupCreateEditGroup>(p => p.TableGroups = t);
                SceneBuilder.Set(t.TableColumnGroupButtons, "_popupEditGroup", editGroup);
            });
            // The group buttons column keeps one object per row slot in _buttons; its public
            // Settings field is read by reflection.
            object buttons = Cells(groups, "TableColumnGroupButtons", "_buttons").GetValue(RowOf(groups, "TableColumnName", "Morning Group"));

            Click((Button)buttons.GetType().GetField("Settings").GetValue(buttons));
            Assert.Equal("EDIT GROUP", editGroup.TitleText.text);
            Assert.Equal("Morning Group", editGroup.NameInput.text);
            // A name made only of spaces is refused with an error, and the submit button stays
            // usable for a retry.
            editGroup.NameInput.text = "  ";
            Click(editGroup.SubmitButton);
            Assert.Equal("Please enter a group name", LastNotification(NotificationType.ERROR));
            Assert.True(editGroup.SubmitButton.interactable);

            // A valid name is saved to the store, shown in row 0 after the refresh, and the popup
            // closes.
            editGroup.NameInput.text = "Evening Group";
            Click(editGroup.SubmitButton);
            RunUntilIdle();
            Assert.Equal("Group has been updated successfully", LastNotification(NotificationType.SUCCESS));
            Assert.Equal("Evening Group", Server.Store.FindGroup("group-1").Name);
            Assert.Equal("Evening Group", Cell(groups, "TableColumnName", 0));
            Assert.False(editGroup.gameObject.activeSelf);
        }

        [Fact]
        public void J31_HiddenAndMovedColumnsAreAppliedSavedAndResetToDefault()
        {
            Login("admin@example.com");
            // GiveColumnTiles puts the tile template in place before Init, so the column chooser
            // can clone one tile per column.
            TableUsers table = OpenTable<TableUsers>(beforeAwake: GiveColumnTiles);
            table.ShowPopupManageTableColumns();
            List<TableColumnTile> tiles = Tiles(table);
            // The chooser lists its tiles in the same order as DefaultTableColumnsStates.
            Assert.Equal(table.DefaultTableColumnsStates.Select(c => c.Instance), tiles.Select(t => SceneBuilder.Get<TMP_Text>(t, "_name").text));

            // Unticking the third tile hides its column; the assertions after submit show it is
            // the Group column.
            Click(SceneBuilder.Get<Toggle>(tiles[2], "_toggle"));
            PointerEventData drag = new PointerEventData(EventSystem.current);
            TableColumnTile status = tiles.Single(t => SceneBuilder.Get<TMP_Text>(t, "_name").text == "Status");
            // A drag is simulated by calling the handlers directly. Starting to drag Status shows
            // the other tiles' drop zones, and dropping on the first tile moves Status to the
            // front.
            status.OnBeginDrag(drag);
            Assert.True(SceneBuilder.Get<GameObject>(tiles[0], "_leftDropZone").activeSelf);
            tiles[0].OnDrop(drag);
            status.OnEndDrag(drag);
            Assert.Equal("Status", SceneBuilder.Get<TMP_Text>(Tiles(table)[0], "_name").text);
            // Nothing changes in the table until submit applies the hidden state and the new
            // order.
            Click(table.PopupManageTableColumns.SubmitButton);

            Assert.False(table.TableColumnGroup.gameObject.activeSelf);
            // Column order is the order of sibling transforms, so Status now comes before Id.
            Assert.True(table.TableColumnStatus.transform.GetSiblingIndex() < table.TableColumnId.transform.GetSiblingIndex());
            // A newly opened table shows the same layout, so the choice was saved, not only
            // applied.
            TableUsers reopened = OpenTable<TableUsers>();
            Assert.False(reopened.TableColumnGroup.gameObject.activeSelf);
            Assert.True(reopened.TableColumnStatus.transform.GetSiblingIndex() < reopened.TableColumnId.transform.GetSiblingIndex());

            table.ShowPopupManageTableColumns();
            // Reset to default followed by submit shows the Group column again and puts Status
            // back after Id.
            Click(SceneBuilder.Get<Button>(table.PopupManageTableColumns, "_resetToDefault"));
            Click(table.PopupManageTableColumns.SubmitButton);
            Assert.True(table.TableColumnGroup.gameObject.activeSelf);
            Assert.True(table.TableColumnStatus.transform.GetSiblingIndex() > table.TableColumnId.transform.GetSiblingIndex());
        }

        [Fact]
        public void J32_PageNavigationJumpsToTheTypedPageWithinThePageCount()
        {
            Login("admin@example.com");
            // The one seeded end user plus these six make 7 rows. At 2 per page that is ceil(7/2)
            // = 4 pages: page 3 starts at the fifth row, User N4, and page 4 holds only User N6.
            for (int i = 1; i <= 6; i++)
            {
                AddMember("user" + i + "@example.com", "END_USER", false, "User", "N" + i);
            }
            // Two rows per page; GivePageInput wires the popup's number field before Init.
            TableUsers table = OpenTable<TableUsers>(2, t => GivePageInput(t.Pagination.PopupPageNavigation));
            PopupPageNavigation popup = table.Pagination.PopupPageNavigation;
            TMP_InputField input = SceneBuilder.Get<InputFieldNumber>(popup, "_input").Answer;
            Assert.Equal("1 / 4", table.Pagination.PageText.text);

            Click(table.Pagination.PageButton);
            Assert.True(popup.gameObject.activeInHierarchy);
            Assert.Equal("1", input.text);
            // Type focuses the field, sets the text and leaves it, which runs the field's
            // end-of-edit handler.
            Type(input, "3");
            Click(popup.SubmitButton);
            RunUntilIdle();
            Assert.False(popup.gameObject.activeSelf);
            Assert.Equal("3 / 4", table.Pagination.PageText.text);
            Assert.Equal("5.", Cell(table, "TableColumnId", 0));
            Assert.Equal("User N4", Cell(table, "TableColumnName", 0));

            Click(table.Pagination.PageButton);
            // Page 9 is beyond the 4 pages, so leaving the field clamps the text to 4 before
            // submit.
            Type(input, "9");
            Assert.Equal("4", input.text);
            Click(popup.SubmitButton);
            RunUntilIdle();
            Assert.Equal("4 / 4", table.Pagination.PageText.text);
            Assert.Equal("User N6", Cell(table, "TableColumnName", 0));
            // The second slot on the last page stays empty rather than repeating an earlier row.
            Assert.Equal("", Cell(table, "TableColumnName", 1));
        }

        [Fact]
        public void J33_APanelShownAgainRefetchesItsTableAndTheOrgInfo()
        {
            Login("admin@example.com");
            TableUsers table = OpenTable<TableUsers>();
            // The panel starts inactive so that activating it later runs the refresh components'
            // enable handlers.
            GameObject panel = new GameObject("UsersPanel", typeof(RectTransform));
            panel.SetActive(false);
            panel.AddComponent<RefreshTableOnEnable>().Table = table;
            panel.AddComponent<RefreshOrgInfoOnEnable>();
            // Both changes are made in the store after the table loaded, so the table does not
            // show them yet.
            AddMember("late@example.com", "END_USER", false, "Lea", "Late");
            Server.Store.FindOrg("org-1").Name = "Renamed Organisation";
            Assert.Equal(-1, RowOf(table, "TableColumnName", "Lea Late", false));

            // Re-enabling the panel refetches the table and the org info; RunUntilIdle lets both
            // requests finish.
            panel.SetActive(true);
            RunUntilIdle();
            Assert.True(RowOf(table, "TableColumnName", "Lea Late") >= 0);
            Assert.Equal("Renamed Organisation", DataManager.OrganizationInfo.OrgDetails.OrgName);
        }

        [Fact]
        public void J34_ADropdownPicksAnItemFromItsCategoryTabOrSeveralItems()
        {
            Login("admin@example.com");
            PopupDropdownSelect popup = DropdownPopup();
            // ListIndex is each item's position in the caller's own list; an empty Category puts
            // the item in the third tab.
            List<DropdownSelectItem> items = new List<DropdownSelectItem>
            {
                new DropdownSelectItem { ListIndex = 0, Name = "Assessment", Category = "baseline" },
                new DropdownSelectItem { ListIndex = 1, Name = "Core A", Category = "core" },
                new DropdownSelectItem { ListIndex = 2, Name = "Custom", Category = "" },
                new DropdownSelectItem { ListIndex = 3, Name = "Core B", Category = "core" },
            };
            int applied = 0;
            // applied counts how often the dropdown reports a change, which should happen once, on
            // submit.
            popup.Dropdown.OnValueChange.AddListener(() => applied++);

            // The first tab opens by default and shows only the core items; submit stays disabled
            // until an item is picked.
            popup.ShowPopup("Select program", "SELECTED USERS", "AVAILABLE PROGRAMS", new List<string> { "Eve User" }, items);
            Assert.Equal("SELECT PROGRAM", popup.HeaderTitle.text);
            Assert.Equal(new[] { "Eve User" }, Shown(popup.ContentLeftSection));
            Assert.Equal(new[] { "Core A", "Core B" }, Shown(popup.Dropdown.Content.transform));
            Assert.False(popup.SubmitButton.interactable);

            // The tabs go core, baseline, other: tab 2 shows the uncategorised item and tab 1
            // shows the baseline item.
            Click(SceneBuilder.Get<Button>(popup.TabActionManager.Tabs[2], "_button"));
            Assert.Equal(new[] { "Custom" }, Shown(popup.Dropdown.Content.transform));
            Click(SceneBuilder.Get<Button>(popup.TabActionManager.Tabs[1], "_button"));
            Assert.Equal(new[] { "Assessment" }, Shown(popup.Dropdown.Content.transform));
            // DropdownToggle skips the template at child 0. Picking the first visible row selects
            // Assessment, ListIndex 0.
            Click(DropdownToggle(popup, 0));
            Assert.Equal(0, popup.SelectedListIndex);
            Click(SceneBuilder.Get<Button>(popup.TabActionManager.Tabs[0], "_button"));
            // In the core tab the second visible row is Core B, so SelectedListIndex is 3, its
            // ListIndex, not its position 1.
            Click(DropdownToggle(popup, 1));
            Assert.Equal(3, popup.SelectedListIndex);
            Click(popup.SubmitButton);
            Assert.Equal(1, applied);

            // The string-list overload with true shows a multi-select list without tabs, and
            // SelectedFilters keeps the ticked names in list order.
            popup.ShowPopup("Move to group", "SELECTED USERS", "MOVE TO GROUP", new List<string> { "Eve User", "Lea Late" }, new List<string> { "Morning", "Evening", "Night" }, true);
            Assert.False(popup.TabActionManager.gameObject.activeSelf);
            Click(DropdownToggle(popup, 0));
            Click(DropdownToggle(popup, 2));
            Assert.Equal(new[] { "Morning", "Night" }, popup.Dropdown.SelectedFilters);
            Assert.True(popup.SubmitButton.interactable);

            // Showing the popup again goes back to the core tab, so the first row is now Core A,
            // ListIndex 1.
            popup.ShowPopup("Select program", "SELECTED USERS", "AVAILABLE PROGRAMS", new List<string> { "Eve User" }, items);
            Assert.Equal(new[] { "Core A", "Core B" }, Shown(popup.Dropdown.Content.transform));
            Click(DropdownToggle(popup, 0));
            Assert.Equal(1, popup.SelectedListIndex);
        }

        [Fact]
        public void J35_SelectedUsersMoveToTheChosenGroup()
        {
            // The extra group is added before login, so the session sees it.
            AddGroup("group-2", "Evening Group", "user-admin");
            User lea = AddMember("lea@example.com", "END_USER", false, "Lea", "Late");
            Login("admin@example.com");
            TableUsers users = OpenTable<TableUsers>();
            TableGroups groups = OpenTable<TableGroups>();
            PopupDropdownSelect dropdown = DropdownPopup();
            // Link replaces the screen's own copies with the shared tables and dropdown. A null
            // MyTraining makes this screen move the table's selected rows.
            UpdateOrgUserGroup move = SceneBuilder.Screen<UpdateOrgUserGroup>(u =>
            {
                Link(u, "TableUsers", users);
                Link(u, "TableGroups", groups);
                Link(u, "PopupDropdown", dropdown);
                Link(u, "MyTraining", null);
            });
            SelectRow(users, "Eve User");
            SelectRow(users, "Lea Late");

            // Submit fills the dropdown's left list with the selected names and its list with each
            // group and its owner's name.
            move.Submit();
            Assert.Equal(new[] { "Eve User", "Lea Late" }, Shown(dropdown.ContentLeftSection));
            Assert.Equal(new[] { "Evening Group [Ada Admin]", "Morning Group [Tom Trainer]" }, Shown(dropdown.Dropdown.Content.transform));
            // The first entry is Evening Group.
            Click(DropdownToggle(dropdown, 0));
            Click(dropdown.SubmitButton);
            RunUntilIdle();

            Assert.Equal("Users have been added to the chosen group successfully", LastNotification(NotificationType.SUCCESS));
            // Both selected users now belong to group-2, in the store and in the object AddMember
            // returned.
            Assert.Equal("group-2", Server.Store.FindUser("user-end").GroupId);
            Assert.Equal("group-2", lea.GroupId);
            Assert.Equal("Evening Group", Cell(users, "TableColumnGroup", RowOf(users, "TableColumnName", "Lea Late")));
            // The group's count of users and admins reads 2 after the two moves.
            Assert.Equal("2", Cell(groups, "TableColumnUsersAndAdmins", RowOf(groups, "TableColumnName", "Evening Group")));
            Assert.False(dropdown.gameObject.activeSelf);
        }

        [Fact]
        public void J35_ATrainerAndTheAdminThemselfMoveToTheChosenGroup()
        {
            AddGroup("group-2", "Evening Group", "user-admin");
            Login("admin@example.com");
            TableAdmins admins = OpenTable<TableAdmins>();
            TableGroups groups = OpenTable<TableGroups>();
            PopupDropdownSelect dropdown = DropdownPopup();
            OrgMyTraining myTraining = SceneBuilder.Screen<OrgMyTraining>();
            // The trainers table goes into the TableUsers field, so this instance moves the
            // selected trainers.
            UpdateOrgUserGroup moveTrainers = SceneBuilder.Screen<UpdateOrgUserGroup>(u =>
            {
                Link(u, "TableUsers", admins);
                Link(u, "TableGroups", groups);
                Link(u, "PopupDropdown", dropdown);
                Link(u, "MyTraining", null);
            });
            // With no table and MyTraining set, this instance moves the logged-in admin instead.
            UpdateOrgUserGroup moveMe = SceneBuilder.Screen<UpdateOrgUserGroup>(u =>
            {
                Link(u, "TableUsers", null);
                Link(u, "TableGroups", groups);
                Link(u, "PopupDropdown", dropdown);
                Link(u, "MyTraining", myTraining);
            });
            SelectRow(admins, "Tom Trainer");

            moveTrainers.Submit();
            // The left title switches to trainers when the table holds admins.
            Assert.Equal("SELECTED TRAINERS", dropdown.TitleLeftSection.text);
            Click(DropdownToggle(dropdown, 0));
            Click(dropdown.SubmitButton);
            RunUntilIdle();
            Assert.Equal("Trainer has been added to the chosen group successfully", LastNotification(NotificationType.SUCCESS));
            Assert.Equal("group-2", Server.Store.FindUser("user-trainer").GroupId);
            Assert.Equal("Evening Group", Cell(admins, "TableColumnGroup", RowOf(admins, "TableColumnName", "Tom Trainer")));

            moveMe.Submit();
            Assert.Equal(new[] { "Ada Admin" }, Shown(dropdown.ContentLeftSection));
            // The second entry, Morning Group, is group-1. The admin's own training screen shows
            // the new group name.
            Click(DropdownToggle(dropdown, 1));
            Click(dropdown.SubmitButton);
            RunUntilIdle();
            Assert.Equal("Changed group successfully", LastNotification(NotificationType.SUCCESS));
            Assert.Equal("group-1", Server.Store.FindUser("user-admin").GroupId);
            Assert.Equal("Morning Group", SceneBuilder.Get<TMP_Text>(myTraining, "_group").text);
        }

        [Fact]
        public void J35_AllUsersAreAssignedToTheChosenTrainer()
        {
            // An ORG_ADMIN member counts as a trainer, so Tina appears in the trainer list.
            AddMember("tina@example.com", "ORG_ADMIN", false, "Tina", "Coach");
            User lea = AddMember("lea@example.com", "END_USER", false, "Lea", "Late");
            Login("admin@example.com");
            TableUsers users = OpenTable<TableUsers>();
            TableAdmins admins = OpenTable<TableAdmins>();
            PopupDropdownSelect dropdown = DropdownPopup();
            UpdateOrgUserTrainer assign = SceneBuilder.Screen<UpdateOrgUserTrainer>(u =>
            {
                Link(u, "TableUsers", users);
                Link(u, "TableAdmins", admins);
                Link(u, "PopupDropdown", dropdown);
            });
            // With every row selected, the left list shows the single entry All users instead of
            // each name.
            users.SelectAllItems(true);

            assign.Submit();
            Assert.Equal(new[] { "All users" }, Shown(dropdown.ContentLeftSection));
            // The trainers are listed by name, so the second entry is Tina Coach.
            Assert.Equal(new[] { "Ada Admin", "Tina Coach", "Tom Trainer" }, Shown(dropdown.Dropdown.Content.transform));
            Click(DropdownToggle(dropdown, 1));
            Click(dropdown.SubmitButton);
            // The loader stays visible while the request is pending and is hidden once it
            // finishes.
            Assert.True(dropdown.Loader.activeSelf);
            RunUntilIdle();
            Assert.False(dropdown.Loader.activeSelf);

            Assert.Equal("Trainer assigned to users successfully", LastNotification(NotificationType.SUCCESS));
            string tina = Server.Store.FindUserByEmail("tina@example.com").Instance;
            Assert.Equal(tina, Server.Store.FindUser("user-end").AdminId);
            Assert.Equal(tina, lea.AdminId);
            Assert.Equal("Tina Coach", Cell(users, "TableColumnAdmin", 0));
            // Tina's user count reads 2, Eve and Lea.
            Assert.Equal("2", Cell(admins, "TableColumnUserCount", RowOf(admins, "TableColumnName", "Tina Coach")));
        }

        [Fact]
        public void J35_OneUsersProgramQueueIsReorderedAndSaved()
        {
            AddProgram("ntp-focus", "Focus", "core");
            AddProgram("ntp-calm", "Calm", "");
            Login("admin@example.com");
            TableUsers users = OpenTable<TableUsers>();
            // ProgramsButton wires the shared users table, the queue popup and the dropdown to the
            // programs button.
            UpdateOrgUserPrograms programs = ProgramsButton(users, out PopupAssignPrograms popup, out PopupDropdownSelect dropdown);
            // One frame passes so the button finishes its first-frame setup before the selection
            // changes.
            FrameLoop.Run(1);
            Button button = programs.GetComponent<Button>();
            // With every row selected the button is disabled and its tooltip explains why; with
            // only Eve selected it is enabled again.
            users.SelectAllItems(true);
            Assert.False(button.interactable);
            Assert.Equal("Cannot update the program queue of some of the users.", programs.Tooltip.Text);
            users.SelectAllItems(false);
            SelectRow(users, "Eve User");
            Assert.True(button.interactable);

            // With one user selected, Submit opens the queue popup loaded with that user's current
            // queue.
            programs.Submit();
            RunUntilIdle();
            Assert.True(popup.gameObject.activeInHierarchy);
            Assert.Equal("Eve User", SceneBuilder.Get<TMP_Text>(popup, "_namesText").text);
            Assert.Equal(new[] { "Foundations" }, popup.ListReordering.SelectedItems);
            // The available row's only button adds Focus to the queue. The second of the selected
            // row's three buttons then moves Focus ahead of Foundations.
            ListButtons(popup, "_availableContent", "Focus")[0].onClick.Invoke();
            ListButtons(popup, "_selectedContent", "Focus")[1].onClick.Invoke();
            Assert.Equal(new[] { "Focus", "Foundations" }, popup.ListReordering.SelectedItems);
            Click(popup.SubmitButton);
            RunUntilIdle();

            Assert.Equal("Programs have been updated successfully", LastNotification(NotificationType.SUCCESS));
            // The store keeps the queue as program ids in the new order, and the table's program
            // column shows the first one.
            Assert.Equal(new[] { "ntp-focus", "ntp-foundations" }, Server.Store.FindUser("user-end").Programs);
            Assert.Equal("Focus", Cell(users, "TableColumnProgram", 0));
            Assert.False(popup.gameObject.activeSelf);
        }

        [Fact]
        public void J35_TheUpdateProgramsButtonIsDisabledOnceNoUserIsSelected()
        {
            Login("admin@example.com");
            TableUsers users = OpenTable<TableUsers>();
            UpdateOrgUserPrograms programs = ProgramsButton(users, out _, out _);
            FrameLoop.Run(1);
            Button button = programs.GetComponent<Button>();
            SelectRow(users, "Eve User");
            Assert.True(button.interactable);

            users.SelectAllItems(false);
            Assert.False(button.interactable);
        }

        [Fact]
        public void J35_SkipSavesTheQueueFirstAndDoesNotSkipWhenTheSaveIsRefused()
        {
            AddProgram("ntp-focus", "Focus", "core");
            AddProgram("ntp-calm", "Calm", "");
            // Eve's queue becomes Foundations then Focus, with iCurNTp still 1.
            Server.Store.FindUser("user-end").Programs.Add("ntp-focus");
            Login("admin@example.com");
            TableUsers users = OpenTable<TableUsers>();
            UpdateOrgUserPrograms programs = ProgramsButton(users, out PopupAssignPrograms popup, out _);
            SelectRow(users, "Eve User");
            programs.Submit();
            RunUntilIdle();
            Assert.Equal(new[] { "Foundations", "Focus" }, popup.ListReordering.SelectedItems);

            // Calm is added to the queue only in the popup. Removing it from the store makes the
            // save that skip starts with get refused.
            ListButtons(popup, "_availableContent", "Calm")[0].onClick.Invoke();
            Server.Store.NTps.RemoveAll(p => p.Item.Instance == "ntp-calm");
            Click(SceneBuilder.Get<Button>(popup, "_skipProgramButton"));
            RunUntilIdle();
            // The refused save stops the skip: iCurNTp stays 1 and no success notification
            // appears.
            Assert.Equal(1, Server.Store.FindUser("user-end").iCurNTp);
            Assert.Null(LastNotification(NotificationType.SUCCESS));

            // The first button of Calm's selected row takes it out of the queue again, so the next
            // save succeeds.
            ListButtons(popup, "_selectedContent", "Calm")[0].onClick.Invoke();
            Click(SceneBuilder.Get<Button>(popup, "_skipProgramButton"));
            RunUntilIdle();
            Assert.Equal("The user has been moved to the next program", LastNotification(NotificationType.SUCCESS));
            // The skip moves iCurNTp from 1 to 2. Afterwards the popup and the table's program
            // column show only Focus.
            Assert.Equal(2, Server.Store.FindUser("user-end").iCurNTp);
            Assert.Equal(new[] { "Focus" }, popup.ListReordering.SelectedItems);
            Assert.Equal("Focus", Cell(users, "TableColumnProgram", 0));
        }

        [Fact]
        public void J35_AProgramIsAddedAtTheEndOfEveryChosenUsersQueue()
        {
            AddProgram("ntp-focus", "Focus", "core");
            AddProgram("ntp-calm", "Calm", "");
            User lea = AddMember("lea@example.com", "END_USER", false, "Lea", "Late");
            Login("admin@example.com");
            TableUsers users = OpenTable<TableUsers>();
            UpdateOrgUserPrograms programs = ProgramsButton(users, out PopupAssignPrograms popup, out PopupDropdownSelect dropdown);
            // Selecting two users makes Submit open the dropdown rather than the queue popup.
            SelectRow(users, "Eve User");
            SelectRow(users, "Lea Late");

            programs.Submit();
            Assert.Equal(new[] { "Eve User", "Lea Late" }, Shown(dropdown.ContentLeftSection));
            // Only Focus is core here. The third tab holds the uncategorised Calm and Foundations.
            Assert.Equal(new[] { "Focus" }, Shown(dropdown.Dropdown.Content.transform));
            Click(SceneBuilder.Get<Button>(dropdown.TabActionManager.Tabs[2], "_button"));
            Assert.Equal(new[] { "Calm", "Foundations" }, Shown(dropdown.Dropdown.Content.transform));
            // Calm is picked. Submit first shows a confirm saying the program goes to the end of
            // each queue, and nothing is sent until that is confirmed.
            Click(DropdownToggle(dropdown, 0));
            Click(dropdown.SubmitButton);
            Assert.StartsWith("Please note that the chosen program will be added to the end", popup.PopupConfirm.MessageText.text);
            Click(popup.PopupConfirm.SubmitButton);
            RunUntilIdle();

            Assert.Equal("Chosen program has been added to the end of the users' program list successfully", LastNotification(NotificationType.SUCCESS));
            // Each chosen user's queue ends with ntp-calm after the existing ntp-foundations.
            Assert.Equal(new[] { "ntp-foundations", "ntp-calm" }, Server.Store.FindUser("user-end").Programs);
            Assert.Equal(new[] { "ntp-foundations", "ntp-calm" }, lea.Programs);
            Assert.False(dropdown.gameObject.activeSelf);
        }

        [Fact]
        public void J36_LicencesAreCheckedAgainstThePoolsBeforeTheyAreAssigned()
        {
            Login("admin@example.com");
            PopupConfirm confirm = Popup<PopupConfirm>();
            int done = 0, cancelled = 0;
            // Check asks for one licence per list entry; done counts passes and cancelled counts
            // refusals.
            void Check(IEnumerable<UserLicenseType> licences) => HelperPopupUserLicense.CheckForRemainingUserLicense(confirm, licences.ToList(), () => done++, () => cancelled++);

            // 9 full plus 1 trainer fit the pools, so done runs and no confirm appears.
            Check(Enumerable.Repeat(UserLicenseType.Full, 9).Append(UserLicenseType.Admin));
            Assert.Equal(1, done);
            Assert.False(confirm.gameObject.activeSelf);

            // From these messages the pools have 9 full, 5 baseline and 2 trainer licences left.
            // Asking 10, 6 and 3 is 1 short in each, and all three shortages go into one message.
            Check(Enumerable.Repeat(UserLicenseType.Full, 10).Concat(Enumerable.Repeat(UserLicenseType.Baseline, 6)).Concat(Enumerable.Repeat(UserLicenseType.Admin, 3)));
            Assert.True(confirm.gameObject.activeInHierarchy);
            Assert.Equal("Your organization is missing 1 full license(s), 1 baseline license(s) and 1 trainer license(s). Please contact support@vendor.example to go over your current limit.", confirm.MessageText.text);
            // Submit on this error confirm counts as a cancel, not as done.
            Click(confirm.SubmitButton);
            Assert.Equal(1, cancelled);

            // The External type is refused as invalid. Closing with the top button also cancels,
            // so cancelled is 2 while done stays 1.
            Check(new[] { UserLicenseType.External });
            Assert.Equal("Invalid license. Please contact support@vendor.example to know more.", confirm.MessageText.text);
            Click(confirm.TopCloseBtn);
            Assert.Equal(2, cancelled);
            Assert.Equal(1, done);
        }

        [Fact]
        public void J37_AUserIsMovedToATrainerLicence()
        {
            Login("admin@example.com");
            // RolePopup builds the licence popup with the three shared tables so the test can
            // watch the user move between them.
            PopupChangeRoleLicense popup = RolePopup(out TableUsers users, out TableAdmins admins);
            OrgUser eve = UserRow(users, "Eve User");
            int closed = 0;

            // The standard toggle shows its pool's remaining count and starts on, as Eve already
            // holds that licence.
            popup.ShowPopup(eve, () => closed++);
            RoleLicenseToggle standard = LicenceToggles(popup, "_userLicenseContainer").Single();
            RoleLicenseToggle trainer = LicenceToggles(popup, "_trainerLicenseContainer").Single();
            Assert.Equal("(9 left)", SceneBuilder.Get<TMP_Text>(standard, "_remaining").text);
            Assert.True(standard.IsOn);
            // Submitting with no change just closes the popup; the close callback is not called.
            Click(popup.SubmitButton);
            Assert.False(popup.gameObject.activeSelf);
            Assert.Equal(0, closed);

            popup.ShowPopup(eve, () => closed++);
            // After one frame the toggles are looked up again, so the test clicks the trainer
            // toggle of this showing.
            FrameLoop.Run(1);
            trainer = LicenceToggles(popup, "_trainerLicenseContainer").Single();
            Click(SceneBuilder.Get<Toggle>(trainer, "_toggle"));
            Assert.True(SceneBuilder.Get<GameObject>(popup, "_trainerHeaderCheckmark").activeSelf);
            // Changing the licence asks for confirmation first.
            Click(popup.SubmitButton);
            PopupConfirm confirm = SceneBuilder.Get<PopupConfirm>(popup, "_popupConfirm");
            Assert.Equal("Are you sure you want to change the user's license?", confirm.MessageText.text);
            Click(confirm.SubmitButton);
            RunUntilIdle();

            Assert.Equal("The user's license has been changed.", LastNotification(NotificationType.SUCCESS));
            // Eve becomes ORG_ADMIN and the callback runs once. She leaves the users table,
            // appears in the admins table, and the trainer pool's quantity reads 1.
            Assert.Equal("ORG_ADMIN", Server.Store.FindUser("user-end").Role);
            Assert.Equal(1, closed);
            Assert.Equal(-1, RowOf(users, "TableColumnName", "Eve User", false));
            Assert.True(RowOf(admins, "TableColumnName", "Eve User") >= 0);
            Assert.Equal(1, DataManager.Licenses.Admin.Quantity);
        }

        [Fact]
        public void J37_AChangeBeyondTheTrainerPoolIsRefusedAndNothingIsSent()
        {
            // With a trainer pool total of 1, moving Eve to a trainer licence exceeds the pool.
            Server.Store.FindOrg("org-1").Licences.Single(l => l.Type == "Admin").Total = 1;
            Login("admin@example.com");
            PopupChangeRoleLicense popup = RolePopup(out TableUsers users, out _);
            popup.ShowPopup(UserRow(users, "Eve User"), null);
            Click(SceneBuilder.Get<Toggle>(LicenceToggles(popup, "_trainerLicenseContainer").Single(), "_toggle"));
            Click(popup.SubmitButton);
            PopupConfirm confirm = SceneBuilder.Get<PopupConfirm>(popup, "_popupConfirm");
            // The first Submit answers the are-you-sure question; the same confirm popup then
            // shows the shortage.
            Click(confirm.SubmitButton);

            Assert.Equal("Your organization is missing 1 trainer license(s). Please contact support@vendor.example to go over your current limit.", confirm.MessageText.text);
            // Acknowledging the shortage sends nothing: Eve keeps her role, and the popup stays
            // open and usable with its loader hidden.
            Click(confirm.SubmitButton);
            RunUntilIdle();
            Assert.Equal("END_USER", Server.Store.FindUser("user-end").Role);
            Assert.True(popup.gameObject.activeSelf);
            Assert.True(popup.SubmitButton.interactable);
            Assert.False(SceneBuilder.Get<GameObject>(popup, "_loader").activeSelf);
        }

        [Fact]
        public void J38_SelectedUsersSessionsAndAnswersAreExportedToDownloadsAndOpened()
        {
            Login("admin@example.com");
            TableUsers users = OpenTable<TableUsers>();
            PopupExportData popup = ExportPopup();
            ExportData export = ExportScreen(users, popup);
            SelectRow(users, "Eve User");
            // HOME is pointed at the test's data folder so the export lands in a Downloads folder
            // the test can read. The finally block puts it back for later tests.
            string home = Environment.GetEnvironmentVariable("HOME");
            string downloads = System.IO.Path.Combine(PersistentDataPath, "Downloads");
            System.IO.Directory.CreateDirectory(downloads);
            Environment.SetEnvironmentVariable("HOME", PersistentDataPath);
            try
            {
                // Submit opens the popup and loads the questionnaire list; RunUntilIdle waits for
                // the list.
                export.Submit();
                RunUntilIdle();
                Assert.Equal("Selected Users", popup.leftSectionTitle.text);
                Assert.Equal(new[] { "Eve User" }, Shown(popup.ContentLeftSection));
                Assert.Equal(new[] { "Wellbeing" }, Shown(popup.QuestionnaireList.Content.transform));
                Assert.False(popup.LoaderQuestionnaire.activeSelf);
                // ToggleBoth picks sessions and questionnaires. Child 1 skips the template and
                // ticks Wellbeing.
                Click(popup.ToggleBoth);
                Click(popup.QuestionnaireList.Content.transform.GetChild(1).GetComponent<Toggle>());
                // Preset 2 of the time dropdown's options is picked.
                popup.TimeDropdown.TimeFilterDropdown.value = 2;
                Click(popup.SubmitButton);
                // The submit loader is shown while the export request runs.
                Assert.True(popup.LoaderSubmit.activeSelf);
                RunUntilIdle();

                Assert.Equal("The exported document has been saved to your Downloads folder.", LastNotification(NotificationType.SUCCESS));
                // Exactly one export file is saved, and it is the one passed to
                // Application.OpenURL.
                string file = System.IO.Directory.GetFiles(downloads, "VELVOLIO-Export-*.xlsx").Single();
                Assert.Contains(file, Application.OpenedURLs);
                // An xlsx file is a zip archive. The export holds three worksheets, and the first
                // lists the exported user's email.
                using (System.IO.Compression.ZipArchive xlsx = System.IO.Compression.ZipFile.OpenRead(file))
                {
                    Assert.Equal(3, xlsx.Entries.Count(e => e.FullName.StartsWith("xl/worksheets/")));
                    using (System.IO.StreamReader sheet = new System.IO.StreamReader(xlsx.GetEntry("xl/worksheets/sheet1.xml").Open()))
                    {
                        Assert.Contains("user@example.com", sheet.ReadToEnd());
                    }
                }
                Assert.False(popup.LoaderSubmit.activeSelf);
                Assert.True(popup.SubmitButton.interactable);
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOME", home);
            }
        }

        [Fact]
        public void J38_AnExportWithNothingInItShowsTheServersMessage()
        {
            // The extra group has no members, so exporting it gives the server's empty-result
            // message.
            AddGroup("group-2", "Evening Group", "user-admin");
            Login("admin@example.com");
            TableGroups groups = OpenTable<TableGroups>();
            PopupExportData popup = ExportPopup();
            ExportData export = ExportScreen(groups, popup);
            // The group row is selected through its select toggle, as SelectRow does for user
            // rows.
            object select = Cells(groups, "TableColumnSelect", "_rowSelects").GetValue(RowOf(groups, "TableColumnName", "Evening Group"));
            Click((Toggle)select.GetType().GetField("Toggle").GetValue(select));

            export.Submit();
            RunUntilIdle();
            Assert.Equal("Selected Groups", popup.leftSectionTitle.text);
            Assert.Equal(new[] { "Evening Group" }, Shown(popup.ContentLeftSection));
            Click(popup.SubmitButton);
            RunUntilIdle();

            // The server's message is shown as an error, no file is opened, and submit stays
            // usable.
            Assert.Equal("Nothing to export.", LastNotification(NotificationType.ERROR));
            Assert.Empty(Application.OpenedURLs);
            Assert.True(popup.SubmitButton.interactable);
        }

        [Fact]
        public void J38_AQuestionnaireListThatFailedToLoadIsFetchedAgainOnTheNextOpening()
        {
            Login("admin@example.com");
            TableUsers users = OpenTable<TableUsers>();
            PopupExportData popup = ExportPopup();
            ExportData export = ExportScreen(users, popup);
            SelectRow(users, "Eve User");
            string webserviceURL = DataManager.ConfigData.WebserviceURL;
            // The webservice address is changed so the first questionnaire load fails. It is
            // restored after cancelling, before the popup is opened again.
            DataManager.ConfigData.WebserviceURL = "http://127.0.0.1:9";
            export.Submit();
            RunUntilIdle();
            Click(popup.CancelButton);
            DataManager.ConfigData.WebserviceURL = webserviceURL;

            // A second opening fetches the list again instead of keeping the failed state, and the
            // loader is gone.
            export.Submit();
            RunUntilIdle();
            Assert.False(popup.LoaderQuestionnaire.activeSelf);
            Assert.Equal(new[] { "Wellbeing" }, Shown(popup.QuestionnaireList.Content.transform));
        }

        [Fact]
        public void J39_JoinRequestsAreAcceptedOrDeniedOneByOneOrAllAtOnceWithinTheRemotePool()
        {
            Org org = Server.Store.FindOrg("org-1");
            foreach (string name in new[] { "Ann", "Ben", "Cat", "Dan" })
            {
                // Four pending transfer requests are seeded on the org before login.
                org.TransferRequests.Add(new B2B2CRequestUser { Instance = "b2c-" + name.ToLower(), FirstName = name, LastName = "Solo", Email = name.ToLower() + "@example.com" });
            }
            Login("admin@example.com");
            // The user count before any transfer; the last assertions expect it to grow by three.
            int users = DataManager.OrganizationInfo.OrgDetails.NumUsers;
            // Each request row is cloned from an item prefab that carries an Animator, as in the
            // scene.
            PopupB2B2CRequest popup = Popup<PopupB2B2CRequest>(p => SceneBuilder.Set(p, "_requestPrefab", SceneBuilder.Screen<PopupB2B2CRequestItem>(i => Part<Animator>(i)).gameObject));
            // The requests are fetched and handed to the popup before it is shown.
            DataManager.RunGetCoroutine<B2B2CRequestData>("admin/GetOrgUserTransfers", r => popup.SetUsers(r.Data.Users));
            RunUntilIdle();
            popup.ShowPopup();
            FrameLoop.Run(1);
            TMP_Text description = SceneBuilder.Get<TMP_Text>(popup, "_description");
            Assert.Equal("You have <b>4</b> requests from users who want to join your organization : ", description.text);
            Assert.Equal("Ann Solo - ann@example.com", RequestRow(popup, 0).label.text);

            // Without room in the remote pool the accept fails with the default error, nobody is
            // created and the count stays 4.
            Click(RequestRow(popup, 0).accept);
            RunUntilIdle();
            Assert.Equal(NotificationsManager.DefaultMessage, LastNotification(NotificationType.ERROR));
            Assert.Null(Server.Store.FindUser("b2c-ann"));
            Assert.Contains("<b>4</b>", description.text);

            // An upfront remote pool of 2 makes room; Ann is accepted and then one request is
            // denied, leaving 2.
            LicencePool remote = org.Licences.Single(l => l.Type == "External");
            remote.Total = 2;
            remote.PaymentType = "upfront";
            Click(RequestRow(popup, 0).accept);
            RunUntilIdle();
            Click(RequestRow(popup, 1).deny);
            RunUntilIdle();
            Assert.True(Server.Store.FindUser("b2c-ann").IsB2B2C);
            Assert.Null(Server.Store.FindUser("b2c-ben"));
            Assert.Equal("You have <b>2</b> requests from users who want to join your organization : ", description.text);

            // Ann holds one of the 2 places, so one is left for two requests. Accept-all transfers
            // nobody and both requests stay.
            Click(SceneBuilder.Get<Button>(popup, "_acceptAll"));
            RunUntilIdle();
            Assert.Null(Server.Store.FindUser("b2c-cat"));
            Assert.Equal(2, org.TransferRequests.Count);
            Assert.Contains("<b>2</b>", description.text);

            // At Total 3 there are two places for the two requests, so both are transferred, the
            // list empties and the popup closes.
            remote.Total = 3;
            Click(SceneBuilder.Get<Button>(popup, "_acceptAll"));
            RunUntilIdle();
            Assert.Equal("The user(s) have been transferred.", LastNotification(NotificationType.SUCCESS));
            Assert.Equal("org-1", Server.Store.FindUser("b2c-dan").OrgId);
            Assert.Empty(org.TransferRequests);
            Assert.False(popup.gameObject.activeSelf);
            // NumUsers and the popup's user amount grow by three: Ann plus the two from
            // accept-all.
            Assert.Equal(users + 3, DataManager.OrganizationInfo.OrgDetails.NumUsers);
            Assert.Equal((users + 3).ToString(), SceneBuilder.Get<TMP_Text>(popup, "_userAmount").text);
        }

        [Fact]
        public void J40_OrgSettingsAreSavedAndAShortNameIsRefused()
        {
            AddGroup("group-2", "Evening Group", "user-admin");
            AddProgram("ntp-focus", "Focus", "core");
            // Foundations is moved into the core category so it is the preselected default in the
            // core section.
            Server.Store.FindNTp("ntp-foundations").Item.Category = "core";
            Server.Store.FindOrg("org-1").IsOptInLeaderboard = true;
            Login("admin@example.com");
            TextMeshProUGUI menuName = null;
            // The dashboard page is built inactive, with the menu name label that a successful
            // save renames.
            OrgInfoForm form = SceneBuilder.Screen<OrgInfoForm>(f =>
            {
                GameObject page = new GameObject("OrganizationDashboard", typeof(RectTransform));
                page.SetActive(false);
                PopulateOrganizationDashboard dashboard = page.AddComponent<PopulateOrganizationDashboard>();
                menuName = (TextMeshProUGUI)SceneBuilder.MakeCell(typeof(TextMeshProUGUI), page.transform, "OrgName");
                dashboard.Menu_OrgNames = new[] { menuName };
                Link(f, "_populateOrgDashboard", dashboard);
                Part<Outline>(SceneBuilder.Get<TMP_InputField>(f, "_inputName"));
                // The dashboard options are given in the order the save maps to stored values;
                // index 2 becomes "lite".
                SceneBuilder.Get<TMP_Dropdown>(f, "_defaultDashboardOption").AddOptions(new List<string> { "User Choice", "Standard", "Lite" });
                InRow(SceneBuilder.Get<ToggleSwitch>(f, "_defaultOpenTrainingOption"));
                InRow(SceneBuilder.Get<ToggleSwitch>(f, "_isOptInLeaderboard"));
                GiveSections(SceneBuilder.Get<DropdownCategory>(f, "_defaultProgram"), "core", "baseline", "");
            });
            TMP_InputField name = SceneBuilder.Get<TMP_InputField>(form, "_inputName");
            TMP_Dropdown group = SceneBuilder.Get<TMP_Dropdown>(form, "_defaultGroup");
            DropdownCategory program = SceneBuilder.Get<DropdownCategory>(form, "_defaultProgram");
            ToggleSwitch leaderboard = SceneBuilder.Get<ToggleSwitch>(form, "_isOptInLeaderboard");
            // One frame lets the form fill its fields from the org info.
            FrameLoop.Run(1);
            Assert.Equal("Demo Organisation", name.text);
            Assert.Equal("Morning Group", group.options[group.value].text);
            Assert.Equal(SceneBuilder.Get<TMP_Text>(program, "_label").text, "Foundations");
            Assert.True(leaderboard.IsOn);

            // A three-character name is refused with an error and the name field's outline turns
            // on.
            Type(name, "Abc");
            form.SubmitForm();
            Assert.Equal("The organization name should contain more than 3 characters", LastNotification(NotificationType.ERROR));
            Assert.True(name.GetComponent<Outline>().enabled);

            Type(name, "Renamed Organisation");
            // Option 0 of the group dropdown is Evening Group, which the store then holds as
            // group-2.
            group.value = 0;
            SceneBuilder.Get<TMP_Dropdown>(form, "_defaultDashboardOption").value = 2;
            // The leaderboard switch starts on, so one click turns it off.
            Click(SceneBuilder.Get<Button>(leaderboard, "_toggleButton"));
            // Picking Focus in the core section shows it on the label, and saving stores it as the
            // default program with guided program off.
            Click(SectionItems(program, "core").Single(i => SceneBuilder.Get<TMP_Text>(i, "_title").text == "Focus").SelectButton);
            Assert.Equal("Focus", SceneBuilder.Get<TMP_Text>(program, "_label").text);
            form.SubmitForm();
            RunUntilIdle();

            Assert.Equal("Your organization's preferences have been updated", LastNotification(NotificationType.SUCCESS));
            Org org = Server.Store.FindOrg("org-1");
            Assert.Equal("Renamed Organisation", org.Name);
            Assert.Equal("group-2", org.DefaultGroupId);
            Assert.Equal("ntp-focus", org.DefaultNTpInstance);
            Assert.False(org.IsGuidedProgram);
            Assert.Equal("lite", org.DefaultDashboardOption);
            Assert.False(org.IsOptInLeaderboard);
            Assert.Equal("Renamed Organisation", menuName.text);
            Assert.Equal("Evening Group", DataManager.OrganizationInfo.OrgDetails.DefaultGroupName);

            // The guided program button turns IsGuidedProgram back on at the next save.
            Click(SceneBuilder.Get<Button>(form, "_defaultProgramGuidedProgram"));
            form.SubmitForm();
            RunUntilIdle();
            Assert.True(org.IsGuidedProgram);
        }

        [Fact]
        public void J41_ARestrictedOrgHidesAdminTrainingAndTheTrainersTrainingColumns()
        {
            Server.Store.FindOrg("org-1").IsRestrictAdminTraining = true;
            Login("admin@example.com");
            // BuildTable without Init, so the restriction screen is in place before the table
            // loads.
            TableAdmins admins = BuildTable<TableAdmins>(5, GiveColumnTiles);
            GameObject myTraining = new GameObject("MyTrainingTab", typeof(RectTransform));
            SceneBuilder.Screen<RestrictAdminTraining>(r =>
            {
                SceneBuilder.Set(r, "_objectsToDisable", new[] { myTraining });
                // The listed names match the instance names BuildTable derives from column fields.
                SceneBuilder.Set(r, "_adminTableColumnsToHide", new List<string> { "Program", "SessionCount", "LastSessionDate", "Activity" });
                Link(r, "_adminTable", admins);
            });
            // One frame lets the restriction apply; only then are Init and its requests run.
            FrameLoop.Run(1);
            admins.Init();
            RunUntilIdle();

            Assert.False(myTraining.activeSelf);
            Assert.False(admins.TableColumnProgram.gameObject.activeSelf);
            Assert.False(admins.TableColumnActivity.gameObject.activeSelf);
            Assert.True(admins.TableColumnName.gameObject.activeSelf);
            // Hidden columns are removed from the defaults, so the column chooser does not offer
            // them.
            Assert.DoesNotContain(admins.DefaultTableColumnsStates, c => c.Instance == "SessionCount");
            Button[] row = UserButtons(admins, RowOf(admins, "TableColumnName", "Tom Trainer"));
            // Trainer rows lose the Dashboard button and keep Settings.
            Assert.False(row[0].gameObject.activeSelf);
            Assert.True(row[1].gameObject.activeSelf);
            admins.ShowPopupManageTableColumns();
            Assert.DoesNotContain("Program", Tiles(admins).Select(t => SceneBuilder.Get<TMP_Text>(t, "_name").text));
        }

        // ----- Helpers -----

        /// <summary>
        /// A switch in its own row of the form, as the scene lays it out (the form hides the row),
        /// without the hover look.
        /// </summary>
        private static void InRow(ToggleSwitch control)
        {
            // The hover styling reference is cleared so the switch works without it.
            Link(control, "_toggleHoverStyling", null);
            // The new row object sits where the switch was and becomes its parent, so hiding the
            // row hides only the switch.
            GameObject row = new GameObject(control.name + "Row", typeof(RectTransform));
            row.transform.SetParent(control.transform.parent, false);
            control.transform.SetParent(row.transform, false);
        }

        /// <summary>
        /// The category dropdown's sections, one per program category, each with its item
        /// template.
        /// </summary>
        private static void GiveSections(DropdownCategory dropdown, params string[] categories)
        {
            // Each section gets one item template in its _content, so the dropdown can clone items
            // per category.
            DropdownCategorySection[] sections = categories.Select(category => SceneBuilder.Screen<DropdownCategorySection>(section =>
            {
                section.Category = category;
                SceneBuilder.Screen<DropdownCategorySectionItem>(null, SceneBuilder.Get<RectTransform>(section, "_content"));
            }, dropdown.transform)).ToArray();
            SceneBuilder.Set(dropdown, "_sections", sections);
        }

        private static List<DropdownCategorySectionItem> SectionItems(DropdownCategory dropdown, string category)
        {
            DropdownCategorySection section = SceneBuilder.Get<DropdownCategorySection[]>(dropdown, "_sections").Single(s => s.Category == category);
            // Skip(1) drops the template; includeInactive true also finds items that are hidden.
            return SceneBuilder.Get<RectTransform>(section, "_content").GetComponentsInChildren<DropdownCategorySectionItem>(true).Skip(1).ToList();
        }

        private static (TMP_Text label, Button accept, Button deny) RequestRow(PopupB2B2CRequest popup, int row)
        {
            // GetComponentsInChildren without true skips inactive items, so row indexes count only
            // requests still shown.
            PopupB2B2CRequestItem item = SceneBuilder.Get<Transform>(popup, "_requestContainer").GetComponentsInChildren<PopupB2B2CRequestItem>()[row];
            return (SceneBuilder.Get<TMP_Text>(item, "_label"), SceneBuilder.Get<Button>(item, "_accept"), SceneBuilder.Get<Button>(item, "_deny"));
        }

        /// <summary>
        /// The export button's screen, exporting what is selected in the table through the popup.
        /// </summary>
        private static ExportData ExportScreen(Table table, PopupExportData popup)
        {
            // A null MyTraining makes the export take the table's selection.
            return SceneBuilder.Screen<ExportData>(e =>
            {
                Link(e, "Table", table);
                Link(e, "PopupExportData", popup);
                Link(e, "MyTraining", null);
            });
        }

        /// <summary>
        /// The export popup: its left list and questionnaire list templates, the three data-kind
        /// toggles in one group (sessions only on), the time dropdown with its presets and the
        /// section's animation.
        /// </summary>
        private static PopupExportData ExportPopup()
        {
            return Popup<PopupExportData>(p =>
            {
                // The left list has plain rows and the questionnaire list has toggle rows, with
                // several questionnaires allowed.
                GiveTemplate(p.ContentLeftSection, false);
                GiveTemplate(p.QuestionnaireList.Content.transform, true);
                p.QuestionnaireList.Multiple = true;
                // One ToggleGroup makes sessions, questionnaires and both mutually exclusive,
                // starting with sessions only.
                ToggleGroup group = p.gameObject.AddComponent<ToggleGroup>();
                foreach (Toggle toggle in new[] { p.ToggleSessionOnly, p.ToggleQuestionnaireOnly, p.ToggleBoth })
                {
                    toggle.group = group;
                }
                p.ToggleSessionOnly.isOn = true;
                Part<Animation>(p.QuestionnairesPanelAnim);
                CalendarTimeDropdown time = SceneBuilder.Screen<CalendarTimeDropdown>(t =>
                {
                    // The time dropdown's presets; the calendar stays hidden until the custom
                    // preset asks for it.
                    Part<Dropdown>(t).AddOptions(new List<string> { "ALL TIME", "THIS WEEK", "LAST 14 DAYS", "THIS MONTH", "CUSTOM" });
                    t.Calendar.gameObject.SetActive(false);
                }, p.transform);
                Link(p, "TimeDropdown", time);
            });
        }

        private static OrgUser UserRow(TableUsers table, string name)
        {
            int row = RowOf(table, "TableColumnName", name);
            // pageItems holds the items of the current page by row slot, so the row index from
            // RowOf selects the same user.
            return ((TableItemUser)SceneBuilder.Get<List<TableItem>>(table, "pageItems")[row]).UserData;
        }

        /// <summary>
        /// The licence popup of the users page, with its toggle prefab, the shared confirm popup
        /// and the three tables.
        /// </summary>
        private PopupChangeRoleLicense RolePopup(out TableUsers users, out TableAdmins admins)
        {
            // The popup moves users between these tables, so the shared tables are opened first
            // and passed out for assertions.
            TableUsers usersTable = OpenTable<TableUsers>();
            TableAdmins adminsTable = OpenTable<TableAdmins>();
            TableGroups groupsTable = OpenTable<TableGroups>();
            PopupConfirm confirm = Popup<PopupConfirm>();
            RoleLicenseToggle prefab = SceneBuilder.Screen<RoleLicenseToggle>();
            users = usersTable;
            admins = adminsTable;
            return Popup<PopupChangeRoleLicense>(p =>
            {
                // Toggles are cloned from this prefab into each licence container.
                SceneBuilder.Set(p, "_togglePrefab", prefab.gameObject);
                Link(p, "_popupConfirm", confirm);
                SceneBuilder.Set(p, "_tableUsers", usersTable);
                SceneBuilder.Set(p, "_tableAdmins", adminsTable);
                SceneBuilder.Set(p, "_tableGroups", groupsTable);
            });
        }

        private static List<RoleLicenseToggle> LicenceToggles(PopupChangeRoleLicense popup, string container)
        {
            // Only active toggles are returned, so a container's hidden toggles are not counted.
            return SceneBuilder.Get<Transform>(popup, container).GetComponentsInChildren<RoleLicenseToggle>().ToList();
        }

        private void AddGroup(string instance, string name, string ownerId)
        {
            // Groups go straight into the server store under org-1.
            Server.Store.Groups.Add(new Group { Instance = instance, OrgId = "org-1", Name = name, Description = "", OwnerId = ownerId });
        }

        private void AddProgram(string instance, string title, string category)
        {
            // Programs go straight into the store under org-1 and owned by the admin, with empty
            // strings and lists where the response carries none.
            Server.Store.NTps.Add(new StoredNTp
            {
                OrgId = "org-1",
                OwnerId = "user-admin",
                Item = new GetOrgProgramsResponseNTP { Instance = instance, sTitle = title, Category = category, sLDesc = "", CreatedOn = Store.Now(), NTPPh = new string[0], AdminName = "Ada Admin", ExcludedAdmins = "" },
            });
        }

        /// <summary>
        /// A row's select toggle, clicked.
        /// </summary>
        private static void SelectRow(Table table, string name)
        {
            // Each select cell keeps its toggle in a public Toggle field; clicking it goes through
            // the table's own selection handling.
            object select = Cells(table, "TableColumnSelect", "_rowSelects").GetValue(RowOf(table, "TableColumnName", name));
            Click((Toggle)select.GetType().GetField("Toggle").GetValue(select));
        }

        /// <summary>
        /// The programs button of the users table with its popups: the queue popup (with its
        /// list templates) and the dropdown, sharing the page's confirm popup.
        /// </summary>
        private static UpdateOrgUserPrograms ProgramsButton(Table table, out PopupAssignPrograms popup, out PopupDropdownSelect dropdown)
        {
            // The queue popup and the dropdown confirm through the same popup.
            PopupConfirm confirm = Popup<PopupConfirm>();
            PopupAssignPrograms assign = Popup<PopupAssignPrograms>(p =>
            {
                p.PopupConfirm = confirm;
                // Selected rows carry three buttons and available rows one, matching the indexes
                // the tests click.
                GiveListTemplate(SceneBuilder.Get<Transform>(p.ListReordering, "_selectedContent"), 3);
                GiveListTemplate(SceneBuilder.Get<Transform>(p.ListReordering, "_availableContent"), 1);
            });
            PopupDropdownSelect select = DropdownPopup();
            // The program builder stays inactive, so its component is created without Awake
            // running.
            GameObject builder = new GameObject("ProgramCreationManager", typeof(RectTransform));
            builder.SetActive(false);
            ProgramManager.ProgramCreationManager programCreation = builder.AddComponent<ProgramManager.ProgramCreationManager>();
            popup = assign;
            dropdown = select;
            return SceneBuilder.Screen<UpdateOrgUserPrograms>(u =>
            {
                Part<Button>(u);
                Part<HoverStyling>(u);
                Link(u, "TableUsers", table);
                Link(u, "PopupPrograms", assign);
                Link(u, "PopupDropdown", select);
                Link(u, "ProgramCreationManager", programCreation);
                Link(u, "MyTraining", null);
            });
        }

        private static void GiveListTemplate(Transform content, int buttons)
        {
            // Every row is cloned from this template: one label plus the given number of buttons.
            GameObject template = new GameObject("Row", typeof(RectTransform));
            template.transform.SetParent(content, false);
            SceneBuilder.MakeCell(typeof(TMP_Text), template.transform, "Text");
            for (int i = 0; i < buttons; i++)
            {
                SceneBuilder.MakeCell(typeof(Button), template.transform, "Button" + i);
            }
            // Any text under the buttons is removed so the row's first TMP_Text is its label,
            // which ListButtons matches on.
            foreach (TMP_Text label in template.GetComponentsInChildren<Button>().SelectMany(b => b.GetComponentsInChildren<TMP_Text>()))
            {
                UnityEngine.Object.DestroyImmediate(label.gameObject);
            }
        }

        private static Button[] ListButtons(PopupAssignPrograms popup, string list, string name)
        {
            Transform content = SceneBuilder.Get<Transform>(popup.ListReordering, list);
            // Index 0 is the template. Only active rows count, and Single fails when no row or
            // more than one shows the name.
            Transform row = Enumerable.Range(1, content.childCount - 1).Select(i => content.GetChild(i))
                .Single(r => r.gameObject.activeSelf && r.GetComponentInChildren<TMP_Text>().text == name);
            return row.GetComponentsInChildren<Button>();
        }

        /// <summary>
        /// A popup of the page, under the popups' parent with its background, hidden until shown.
        /// </summary>
        private static T Popup<T>(Action<T> beforeAwake = null) where T : PopupManager
        {
            // GameObject.Find sees only active objects; the parent stays active, so popups share
            // it once made.
            GameObject parent = GameObject.Find("Popups");
            if (parent == null)
            {
                parent = new GameObject("Popups", typeof(RectTransform));
                new GameObject("Background", typeof(RectTransform)).transform.SetParent(parent.transform, false);
            }
            T popup = SceneBuilder.Screen<T>(p =>
            {
                // Detach runs first so Dress and the test's callback see no copied tables.
                Detach(p);
                Dress(p);
                beforeAwake?.Invoke(p);
            }, parent.transform);
            // Popups start hidden until the code under test shows them.
            popup.gameObject.SetActive(false);
            return popup;
        }

        /// <summary>
        /// The dropdown popup with its row templates and its three category tabs (core, baseline,
        /// other).
        /// </summary>
        private static PopupDropdownSelect DropdownPopup()
        {
            return Popup<PopupDropdownSelect>(p =>
            {
                GiveTemplate(p.Dropdown.Content.transform, true);
                GiveTemplate(p.ContentLeftSection, false);
                LabelOn(p.SubmitButton);
                // Each tab is built under the tab manager; no tab is selected at Start, so showing
                // the popup picks the first.
                p.TabActionManager.IsSelectOnStart = false;
                p.TabActionManager.Tabs = Enumerable.Range(0, 3).Select(i => SceneBuilder.Screen<TabActionItem>(null, p.TabActionManager.transform)).ToArray();
            });
        }

        /// <summary>
        /// A list's row template: a label that is also the toggle, so that its parts are found
        /// while the new row is still hidden.
        /// </summary>
        private static void GiveTemplate(Transform content, bool isToggle)
        {
            // The label sits on the template object itself, with the toggle beside it when needed.
            GameObject template = new GameObject("Item", typeof(RectTransform));
            template.transform.SetParent(content, false);
            template.AddComponent<TextMeshProUGUI>();
            if (isToggle)
            {
                template.AddComponent<Toggle>();
            }
            // Hidden, so Shown and the Skip(1) lookups leave the template out.
            template.SetActive(false);
        }

        /// <summary>
        /// A text button: its label on the button itself, where the code sets it while the popup
        /// is hidden.
        /// </summary>
        private static void LabelOn(Button button)
        {
            // The button's own label replaces any child labels, so text set on the button is found
            // on the button object.
            foreach (TMP_Text child in button.GetComponentsInChildren<TMP_Text>(true))
            {
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
            button.gameObject.AddComponent<TextMeshProUGUI>();
        }

        private static string[] Shown(Transform content)
        {
            // Only active children count. Each row's first TMP_Text gives its text, so the hidden
            // template is skipped.
            return Enumerable.Range(0, content.childCount).Select(i => content.GetChild(i).gameObject)
                .Where(g => g.activeSelf).Select(g => g.GetComponentInChildren<TMP_Text>().text).ToArray();
        }

        private static Toggle DropdownToggle(PopupDropdownSelect popup, int item)
        {
            // Child 0 is the template, so item 0 is child 1.
            return popup.Dropdown.Content.transform.GetChild(item + 1).GetComponent<Toggle>();
        }

        /// <summary>
        /// The tile template under the column chooser's content, as the scene holds it.
        /// </summary>
        private static void GiveColumnTiles(Table table)
        {
            // The tile template goes into the chooser's _content, where the popup clones a tile
            // per column.
            GameObject template = new GameObject("Tile", typeof(RectTransform));
            template.transform.SetParent(SceneBuilder.Get<Transform>(table.PopupManageTableColumns, "_content"), false);
            TableColumnTile tile = template.AddComponent<TableColumnTile>();
            SceneBuilder.Set(tile, "_name", SceneBuilder.MakeCell(typeof(TMP_Text), template.transform, "Name"));
            SceneBuilder.Set(tile, "_toggle", SceneBuilder.MakeCell(typeof(Toggle), template.transform, "Toggle"));
            // The drop zones are plain objects that the tile shows while another tile is dragged.
            SceneBuilder.Set(tile, "_leftDropZone", SceneBuilder.MakeCell(typeof(GameObject), template.transform, "LeftDropZone"));
            SceneBuilder.Set(tile, "_rightDropZone", SceneBuilder.MakeCell(typeof(GameObject), template.transform, "RightDropZone"));
        }

        private static List<TableColumnTile> Tiles(Table table)
        {
            // Dragging reorders siblings, so tiles are sorted by sibling index to read the shown
            // order.
            return SceneBuilder.Get<Transform>(table.PopupManageTableColumns, "_content").GetComponentsInChildren<TableColumnTile>()
                .OrderBy(t => t.transform.GetSiblingIndex()).ToList();
        }

        /// <summary>
        /// The page popup's number field: its text component, and its end of edit wired to
        /// UpdateValue as in the scene.
        /// </summary>
        private static void GivePageInput(PopupPageNavigation popup)
        {
            // The number field goes under the popup with its text component.
            InputFieldNumber number = SceneBuilder.Screen<InputFieldNumber>(null, popup.transform);
            number.Answer.textComponent = (TMP_Text)SceneBuilder.MakeCell(typeof(TMP_Text), number.Answer.transform, "Text");
            // End of edit calls UpdateValue, which clamps the typed page.
            number.Answer.onEndEdit.AddListener(_ => number.UpdateValue());
            SceneBuilder.Set(popup, "_input", number);
        }

        /// <summary>
        /// Types into a field and leaves it, as the user does.
        /// </summary>
        private static void Type(TMP_InputField input, string text)
        {
            // Selecting and then deselecting makes the field run its end-of-edit listeners, as
            // leaving a field does.
            EventSystem.current.SetSelectedGameObject(input.gameObject);
            input.text = text;
            EventSystem.current.SetSelectedGameObject(null);
        }

        /// <summary>
        /// A member of the seed organisation, put straight into the server's store.
        /// </summary>
        private User AddMember(string email, string role, bool isInvite, string firstName = "", string lastName = "", string adminId = "user-admin")
        {
            // A new member starts with a fresh id, group-1, the admin as trainer, and a queue of
            // Foundations with iCurNTp 1.
            User user = new User
            {
                Instance = Store.NewId(),
                OrgId = "org-1",
                Email = email,
                FirstName = firstName,
                LastName = lastName,
                Role = role,
                IsInvite = isInvite,
                AdminId = adminId,
                GroupId = "group-1",
                UserPackage = role == "END_USER" ? "full" : "",
                RegDate = Store.Now(),
                Programs = new List<string> { "ntp-foundations" },
                iCurNTp = 1,
            };
            Server.Store.Users.Add(user);
            return user;
        }

        /// <summary>
        /// A table of the organisation page as its scene holds it: each column with its cells for
        /// every row slot, the filter panels with their row template, the columns listed in the
        /// defaults by their name; then Init, as PopulateOrganizationDashboard calls it.
        /// </summary>
        private T OpenTable<T>(int rows = 5, Action<T> beforeAwake = null) where T : Table
        {
            // Init loads the table's data, and RunUntilIdle waits for it before the test reads
            // cells.
            T table = BuildTable(rows, beforeAwake);
            table.Init();
            RunUntilIdle();
            return table;
        }

        private static T BuildTable<T>(int rows, Action<T> beforeAwake = null) where T : Table
        {
            return SceneBuilder.Screen<T>(table =>
            {
                Detach(table);
                // ItemsPerPage is the number of row slots each column gets, so rows also sets the
                // page size.
                table.ItemsPerPage = rows;
                foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public))
                {
                    object value = field.GetValue(table);
                    if (value is TableColumn column)
                    {
                        // Each column gets one cell per row slot.
                        SceneBuilder.ColumnRows(column, table, rows);
                        // The column's instance name comes from its field name: TableColumnStatus
                        // gives Status.
                        string instance = field.Name.Replace("TableColumn", "");
                        // The select column and UserLines are left out of the defaults; every
                        // other column gets its name as title and starts visible.
                        if (column != table.TableColumnSelect && instance != "UserLines")
                        {
                            SceneBuilder.Get<TMP_Text>(column, "_title").text = instance;
                            table.DefaultTableColumnsStates.Add(new ColumnStateWithGameObject { Instance = instance, IsActive = true, Column = column });
                        }
                    }
                    else if (value is TableFilter filter)
                    {
                        // Each filter panel gets a row template with a toggle and a label.
                        GameObject template = new GameObject("Row", typeof(RectTransform));
                        template.AddComponent<Toggle>();
                        template.transform.SetParent(filter.Content, false);
                        new GameObject("Label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>().transform.SetParent(template.transform, false);
                    }
                }
                beforeAwake?.Invoke(table);
            });
        }

        /// <summary>
        /// The other tables and the program builder are parts of the page, not of this screen:
        /// the copies made for the screen are taken out, and a test links the real ones it needs.
        /// </summary>
        private static void Detach(Component screen)
        {
            // The walk climbs through each base type to MonoBehaviour, so inherited private fields
            // are checked too.
            for (Type type = screen.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(AllFields))
                {
                    // Only table or builder references held by direct children of the screen are
                    // treated as copies: they are destroyed and the field set to null.
                    if ((typeof(Table).IsAssignableFrom(field.FieldType) || field.FieldType == typeof(ProgramManager.ProgramCreationManager))
                        && field.GetValue(screen) is Component part && part != null && part.transform.parent == screen.transform)
                    {
                        UnityEngine.Object.DestroyImmediate(part.gameObject);
                        field.SetValue(screen, null);
                    }
                }
            }
        }

        /// <summary>
        /// Points a screen's reference at a part of the page (or at nothing), in place of the
        /// copy made for the screen alone.
        /// </summary>
        private static void Link(Component screen, string field, object value)
        {
            // The old reference is destroyed only if it is the screen's own child copy; shared
            // parts elsewhere are kept.
            object made = SceneBuilder.Get<object>(screen, field);
            if (made is Component part && part != null && part.transform.parent == screen.transform)
            {
                UnityEngine.Object.DestroyImmediate(part.gameObject);
            }
            SceneBuilder.Set(screen, field, value);
        }

        /// <summary>
        /// What the scene's field and dropdown prefabs carry: an outline on each field, dropdown
        /// and button, and a canvas group on each dropdown.
        /// </summary>
        private static void Dress(Component screen)
        {
            // includeInactive true covers controls on hidden parts too. Components already present
            // are not added twice.
            foreach (Selectable control in screen.GetComponentsInChildren<Selectable>(true))
            {
                if ((control is InputField || control is TMP_InputField || control is Dropdown || control is TMP_Dropdown || control is Button) && control.GetComponent<CustomOutline>() == null)
                {
                    control.gameObject.AddComponent<CustomOutline>();
                }
                if ((control is Dropdown || control is TMP_Dropdown) && control.GetComponent<CanvasGroup>() == null)
                {
                    control.gameObject.AddComponent<CanvasGroup>();
                }
                // Buttons without any text get a label child.
                if (control is Button && control.GetComponentInChildren<TMP_Text>(true) == null)
                {
                    new GameObject("Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>().transform.SetParent(control.transform, false);
                }
            }
        }

        /// <summary>
        /// A component the scene puts beside another, with the empty strings and lists its
        /// serialized fields hold in a scene file.
        /// </summary>
        private static T Part<T>(Component beside) where T : Component
        {
            T part = beside.gameObject.AddComponent<T>();
            // The walk stops at MonoBehaviour, or when BaseType runs out for components such as
            // Animator that are not MonoBehaviours.
            for (Type type = typeof(T); type != typeof(MonoBehaviour) && type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(AllFields))
                {
                    // Fields already set are left alone, as are private fields without
                    // SerializeField, which a scene file would not hold.
                    if (field.GetValue(part) != null || (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null))
                    {
                        continue;
                    }
                    // Strings get "", arrays get length 0 and lists an empty instance; other types
                    // stay null.
                    if (field.FieldType == typeof(string))
                    {
                        field.SetValue(part, "");
                    }
                    else if (field.FieldType.IsArray)
                    {
                        field.SetValue(part, Array.CreateInstance(field.FieldType.GetElementType(), 0));
                    }
                    else if (field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        field.SetValue(part, Activator.CreateInstance(field.FieldType));
                    }
                }
            }
            return part;
        }

        private static Array Cells(Component table, string column, string cells)
        {
            // The column is a public field of the table, named as the tests pass it; the cells
            // come from a field of that column.
            return SceneBuilder.Get<Array>(table.GetType().GetField(column).GetValue(table), cells);
        }

        private static string Cell(Table table, string column, int row)
        {
            // Each column keeps one text per row slot in _texts.
            return ((TMP_Text)Cells(table, column, "_texts").GetValue(row)).text;
        }

        /// <summary>
        /// The row slot whose cell of the column shows the text, or -1.
        /// </summary>
        private static int RowOf(Table table, string column, string text, bool isRequired = true)
        {
            Array texts = Cells(table, column, "_texts");
            for (int i = 0; i < texts.Length; i++)
            {
                if (((TMP_Text)texts.GetValue(i)).text == text)
                {
                    return i;
                }
            }
            // When the row is required this fails the test with the missing text; otherwise -1 is
            // returned.
            Assert.False(isRequired, "no row shows " + text);
            return -1;
        }

        /// <summary>
        /// The Dashboard, Settings, ResendEmail and Delete buttons of a row of the user buttons
        /// column.
        /// </summary>
        private static Button[] UserButtons(Table table, int row)
        {
            // Each slot's button set exposes its buttons as public fields, read in this fixed
            // order.
            object set = Cells(table, "TableColumnUserButtons", "_buttons").GetValue(row);
            return new[] { "Dashboard", "Settings", "ResendEmail", "Delete" }.Select(n => (Button)set.GetType().GetField(n).GetValue(set)).ToArray();
        }

    }
}
