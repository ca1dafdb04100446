/*
 * Drives the organisation dashboard's program builder, session-mode library, questionnaire library
 * and builder, and the questionnaire answer widgets through their public handlers, then checks the
 * screens, the server store and DataManager. Each test seeds the server store under its lock and
 * then opens a screen. Seeding meant to show in the loaded catalogue has to come before
 * OpenProgramsPage, because opening the page loads the catalogue. Changing the store after a
 * screen is open is how a test makes the server refuse what the client still allows. Clicks are
 * made by invoking onClick or the drag and pointer handlers directly. RunUntilIdle or
 * FrameLoop.Run then lets server replies, coroutines and fades finish before the asserts. The
 * helpers in the second half wire each screen's serialized fields by name through SceneBuilder,
 * keep templates under an inactive root, and point fields at the app's shared managers.
 */
using System;
using System.IO;
using System.Linq;
using ProgramManager;
using SyleRioServer;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace SyleRio.Tests
{
    /// <summary>
    /// Jobs J42–J57: the program builder of the organisation dashboard (programs, phases, session
    /// modes, questionnaires) and the questionnaire widgets, run on the engine stand-in against
    /// the server stand-in after an admin login.
    /// </summary>
    public class ProgramBuilderTests : AppTest
    {
        /// <summary>
        /// What the engine logged: exceptions thrown in the scripts' messages and coroutines land
        /// here, as in Unity's console.
        /// </summary>
        private void AssertNoExceptions()
        {
            // An empty result means the engine log holds neither marker; otherwise the log from
            // the first marker onward becomes the assert message, so a failure shows the entry
            // that broke and everything logged after it.
            string exceptions = Exceptions();
            Assert.True(exceptions == "", exceptions);
        }

        /// <summary>
        /// Finds whichever of the two markers comes first. DefaultIfEmpty(-1) is there because Min
        /// throws on an empty sequence. Example: "[Error]" at index 40 and no "[Exception]" gives
        /// the indices {-1, 40}, which filter to {40}, so start is 40; neither marker gives {} then
        /// {-1}, and the result is "".
        /// </summary>
        private string Exceptions()
        {
            string log = EngineLog;
            // Ordinal search matches the marker text exactly, whatever the current culture.
            int start = new[] { log.IndexOf("[Exception]", StringComparison.Ordinal), log.IndexOf("[Error]", StringComparison.Ordinal) }
                .Where(i => i >= 0).DefaultIfEmpty(-1).Min();
            return start < 0 ? "" : log.Substring(start);
        }

        /// <summary>
        /// Opening the page alone must fill the manager's maps from the store: the single program,
        /// the phase by id, both session modes, the questionnaire, and the reverse index that links
        /// each mode to the programs using it.
        /// </summary>
        [Fact]
        public void J42_TheProgramsPageLoadsTheOrganisationsCatalogue()
        {
            ProgramCreationManager manager = OpenProgramsPage();

            Assert.Equal("Foundations", manager.Data.NTp.Single().sTitle);
            Assert.True(manager.OrgNTPPh.ContainsKey("ph-core"));
            // Dictionary enumeration order is not something to assert on, so the keys are sorted
            // before they are compared.
            Assert.Equal(new[] { "nte-core", "nte-quick" }, manager.OrgNTe.Keys.OrderBy(k => k).ToArray());
            Assert.Equal("Wellbeing", manager.OrgEADs["ead-wellbeing"].Title.en);
            Assert.Equal(new[] { "ntp-foundations" }, manager.OrgNTe["nte-core"].UsedInNTp);
            // The expected admin name is read from the seeded user rather than written out, so
            // this check follows the store's seed data.
            Assert.Equal(Server.Store.FindUserByEmail("trainer@example.com").FullName, manager.Data.Admins.Single().FullName);
            // The loader blocker must be gone once RunUntilIdle in OpenProgramsPage has let the
            // load finish.
            Assert.False(manager.LoaderBlocker.activeSelf);
            AssertNoExceptions();
        }

        /// <summary>
        /// Seeds one live custom program and one archived program, then checks what the library
        /// lists by default, how it searches, how the two headers sort, and what the archive view
        /// shows.
        /// </summary>
        [Fact]
        public void J43_TheProgramLibrarySearchesSortsAndShowsTheArchive()
        {
            AddProgram("ntp-zen", "Zen Plan", "core", false);
            AddProgram("ntp-old", "Old Plan", "baseline", true);
            ProgramCreationManager manager = OpenProgramsPage();
            ProgramList list = manager.ProgramList;

            // The archived program is left out of the default list, and the live rows come out
            // title-ascending.
            Assert.Equal(new[] { "Foundations", "Zen Plan" }, RowTitles(list));
            // The usage text switches between singular and plural: one user reads "1 User" and
            // none reads "0 Users".
            Assert.Equal(new[] { "1 User", "0 Users" }, Rows(list).Select(r => SceneBuilder.Text(r, "_usedByText")).ToArray());
            // The type column joins the category label and the creator kind. The added program,
            // stored with category "core", reads "Program - Custom".
            Assert.Equal(new[] { "Add-On - SyleRio", "Program - Custom" }, Rows(list).Select(r => SceneBuilder.Text(r, "_typeText")).ToArray());

            // The search is case-insensitive, since "ZEN" matches "Zen Plan". The field is then
            // cleared so that the sort checks see every row again.
            SceneBuilder.Get<TMP_InputField>(list, "_programSearch").text = "ZEN";
            Assert.Equal(new[] { "Zen Plan" }, RowTitles(list));
            SceneBuilder.Get<TMP_InputField>(list, "_programSearch").text = "";

            // The rows start title-ascending, so this first click on the title header reverses
            // them.
            Click(list, "_tableHeaderTitle");
            Assert.Equal(new[] { "Zen Plan", "Foundations" }, RowTitles(list));
            // Sorting on the user column puts the program with one user ahead of the one with
            // none.
            Click(list, "_tableHeaderUser");
            Assert.Equal(new[] { "Foundations", "Zen Plan" }, RowTitles(list));

            // Turning the archive toggle on swaps the list to archived programs only. Their rows
            // offer restore, and the used-by button is hidden.
            SceneBuilder.Get<ToggleHoverStyling>(list, "_archiveToggle").isOn = true;
            Assert.Equal(new[] { "Old Plan" }, RowTitles(list));
            Assert.True(SceneBuilder.Get<Button>(Rows(list)[0], "_restoreButton").gameObject.activeSelf);
            Assert.False(SceneBuilder.Get<Button>(Rows(list)[0], "_usedByButton").gameObject.activeSelf);
            AssertNoExceptions();
        }

        /// <summary>
        /// Follows the used-by button to the organisation page with the user table filtered, then
        /// folds the educational info panel and checks that the fold state is written to disk.
        /// </summary>
        [Fact]
        public void J43_UsedByOpensTheOrganisationPageFilteredOnTheProgramAndTheInfoPanelFolds()
        {
            ProgramCreationManager manager = OpenProgramsPage();
            ProgramList list = manager.ProgramList;
            // The tab selector and the user table are private fields of the list, so they are
            // reached by name. BuildProgramList wired them.
            TabSelector pages = SceneBuilder.Get<TabSelector>(list, "PagesTabSelector");
            TableUsers users = SceneBuilder.Get<TableUsers>(SceneBuilder.Get<OrgTableSelector>(list, "OrgTableSelector"), "_tableUsers");

            // Row 0 is Foundations. Its used-by popup lists the users who have that program, and
            // BuildProgramList gave the popup container a "UserName" text child that row 0's text
            // is read from.
            SceneBuilder.Get<Button>(Rows(list)[0], "_usedByButton").onClick.Invoke();
            RectTransform popup = SceneBuilder.Get<RectTransform>(list, "_usedByPopup");
            Assert.True(popup.gameObject.activeSelf);
            Assert.Equal("Eve User", SceneBuilder.Get<Transform>(list, "_usedByPopupListContainer").GetChild(0).GetComponentInChildren<TMP_Text>(true).text);

            // Going to the organisation page closes the popup and selects tab 0, which is
            // "Organization" in the order BuildProgramList set. It also sets the user table's
            // "Programs" filter to the program's instance id, not its title.
            SceneBuilder.Get<Button>(list, "_goToOrgPageButton").onClick.Invoke();
            Assert.False(popup.gameObject.activeSelf);
            Assert.Equal(0, pages.CurrentTab);
            Assert.True(pages.TabGameObjects[0].activeSelf);
            Assert.Equal(new[] { "ntp-foundations" }, users.Filters["Programs"]);

            // Sixty frames let the collapse fade reach an alpha of 0. The fold state is saved as
            // the word "collapse" in a file under persistentDataPath.
            SceneBuilder.Get<Button>(list, "_educationalInfoHeader").onClick.Invoke();
            FrameLoop.Run(60);
            Assert.Equal(0f, SceneBuilder.Get<CanvasGroup>(list, "_educationalInfoBodyCanvasGroup").alpha);
            Assert.Equal("collapse", File.ReadAllText(Path.Combine(Application.persistentDataPath, "EducationalInfoState.txt")));
            AssertNoExceptions();
        }

        /// <summary>
        /// With AdvancedAdmin set to false before login, the library still lists the programs, but
        /// create, archive and edit are hidden, and so are the preview's edit and visibility
        /// buttons.
        /// </summary>
        [Fact]
        public void J43_AnAdminWhoIsNotAnAdvancedAdminGetsAReadOnlyLibrary()
        {
            AddProgram("ntp-zen", "Zen Plan", "core", false);
            ProgramCreationManager manager = OpenProgramsPage(advancedAdmin: false);
            ProgramList list = manager.ProgramList;

            Assert.Equal(new[] { "Foundations", "Zen Plan" }, RowTitles(list));
            Assert.False(SceneBuilder.Get<Button>(list, "_createProgramButton").gameObject.activeSelf);
            Assert.False(SceneBuilder.Get<ToggleHoverStyling>(list, "_archiveToggle").gameObject.activeSelf);
            Assert.False(SceneBuilder.Get<Button>(Rows(list)[1], "_editButton").gameObject.activeSelf);
            // NTp[1] is the added custom program. Even there the preview hides editing from an
            // admin who is not an advanced admin.
            manager.ShowPreviewProgram(manager.Data.NTp[1]);
            Assert.False(manager.PreviewProgramButtonEdit.gameObject.activeSelf);
            Assert.False(manager.ProgramPreviewProgramVisibility.gameObject.activeSelf);
            AssertNoExceptions();
        }

        /// <summary>
        /// Builds a program end to end in the wizard: name, description and purpose, an added phase
        /// with a dragged session, a questionnaire dropped on the all-pre slot, and one trainer
        /// hidden. It then checks the stored record and every local copy that must refresh after
        /// the save.
        /// </summary>
        [Fact]
        public void J44_AProgramIsBuiltInTheWizardAndSaved()
        {
            ProgramCreationManager manager = OpenProgramsPage();
            // A new program starts with the two default phases already in place.
            SceneBuilder.Get<Button>(manager.ProgramList, "_createProgramButton").onClick.Invoke();
            Assert.Equal("Create a Program", manager.ProgramPageTitle.text);
            Assert.Equal(new[] { "Assessment", "Core Training" }, PhaseSlots(manager.ProgramPhaseManager).Select(p => SceneBuilder.Text(p, "_phaseName")).ToArray());

            manager.ProgramName.text = "Focus Plan";
            manager.ProgramDescription.text = "Four weeks of focus.";
            Purpose(manager, "Wellness").isOn = true;
            // A valid name with a purpose chosen moves the wizard on to tab 1. The failing cases
            // in J44_TheWizardRefuses... show that it stays on tab 0 otherwise.
            manager.ValidateProgramNameAndPurpose();
            Assert.Equal(1, manager.ProgramWizard.SelectedTab);

            PhaseSlot extra = AddPhase(manager, "Extra");
            // Dropping a session pill on a phase's add-group slot creates a new session group
            // holding one session.
            Drag(Pill(manager.ProgramDefaultSessionList, "Quick Core"), SceneBuilder.Get<AddSessionGroupSlot>(extra, "_sessionGroupSlot"));
            Assert.Equal("[1 Session]", SceneBuilder.Text(extra, "_phaseDetail"));
            Drag(Pill(manager.ProgramDefaultQuestionnaireList, "Wellbeing"), manager.QuestionnaireAllSlotPre);

            // The visibility popup lists the organisation's trainers. Switching the one trainer
            // off before the save stores that user's id in ExcludedAdmins.
            manager.ProgramCreationProgramVisibility.onClick.Invoke();
            manager.PopupTrainerProgramVisibility.GetComponentInChildren<ToggleSwitch>().SetValue(false);
            manager.PopupTrainerProgramVisibility.SubmitButton.onClick.Invoke();

            // SaveProgram only sends the request. RunUntilIdle lets the reply arrive and the
            // screens refresh before the asserts.
            manager.SaveProgram();
            RunUntilIdle();

            StoredNTp saved = Server.Store.NTps.Single(p => p.Item.sTitle == "Focus Plan");
            // The category comes out as "core" though the test never picks one, and the purpose is
            // stored as its id, not as the "Wellness" label.
            Assert.Equal(new[] { "Four weeks of focus.", "purpose-wellness", "core", "user-trainer" },
                new[] { saved.Item.sLDesc, saved.Item.Purpose, saved.Item.Category, saved.Item.ExcludedAdmins });
            // The phases are stored in wizard order, with the added phase last, which is why index
            // 2 is used below.
            Assert.Equal(new[] { "Assessment", "Core Training", "Extra" }, Server.Store.PhasesOfProgram(saved).Select(p => p.Item.sTitle).ToArray());
            GetOrgProgramsResponseNTPPhGroups group = Server.Store.PhasesOfProgram(saved)[2].Item.SessionGroups.Single();
            // The dragged pill fills Option1 of the new group. The same group also carries the
            // questionnaire from the all-pre drop.
            Assert.Equal(new[] { "nte-quick", "ead-wellbeing" }, new[] { group.Option1, group.sEADIdPre });
            Assert.True(Server.Store.PhasesOfProgram(saved).SelectMany(p => p.Item.SessionGroups).All(g => g.sEADIdPre == "ead-wellbeing"));

            // After the save, the page returns to the selection page, and the list,
            // OrganizationInfo and the reverse index for the dragged mode all include the new
            // program without a reload.
            Assert.True(manager.SelectionPage.activeSelf);
            Assert.Contains("Focus Plan", RowTitles(manager.ProgramList));
            Assert.Contains(DataManager.OrganizationInfo.OrgPrograms, p => p.sTitle == "Focus Plan");
            Assert.Contains(saved.Item.Instance, manager.OrgNTe["nte-quick"].UsedInNTp);
            AssertNoExceptions();
        }

        /// <summary>
        /// Edits a program whose phase is shared with another program, then duplicates the result,
        /// and checks that neither the edit nor the copy touches the shared phase.
        /// </summary>
        [Fact]
        public void J44_AProgramIsEditedThenDuplicated()
        {
            AddProgram("ntp-zen", "Zen Plan", "core", false);
            ProgramCreationManager manager = OpenProgramsPage();
            ProgramRow zen = Rows(manager.ProgramList).Single(r => SceneBuilder.Text(r, "_nameText") == "Zen Plan");

            // The row's edit button opens PopupEditProgram first. Its own edit button is what
            // opens the wizard in edit mode, with the saved fields filled in.
            SceneBuilder.Get<Button>(zen, "_editButton").onClick.Invoke();
            SceneBuilder.Get<Button>(manager.PopupEditProgram, "_editButton").onClick.Invoke();
            Assert.Equal("Edit a Program", manager.ProgramPageTitle.text);
            Assert.Equal("Zen Plan", manager.ProgramName.text);
            Assert.True(Purpose(manager, "Wellness").isOn);
            manager.ProgramName.text = "Zen Plan Two";
            PhaseSlot phase = PhaseSlots(manager.ProgramPhaseManager).Single();
            // Removes the second of the phase's two session groups, then renames the phase through
            // the same popup that creates phases.
            SceneBuilder.Get<Button>(phase.GetComponentsInChildren<ProgramManager.SessionGroup>()[1], "_removeButton").onClick.Invoke();
            SceneBuilder.Get<Button>(phase, "_editButton").onClick.Invoke();
            PopupCreateEditPhase phasePopup = SceneBuilder.Get<PopupCreateEditPhase>(manager.ProgramPhaseManager, "_createEditPhasePopup");
            Assert.Equal(new[] { "Edit Phase", "Core Training" }, new[] { phasePopup.HeaderText.text, phasePopup.NameInput.text });
            phasePopup.NameInput.text = "Core Block";
            phasePopup.SubmitButton.onClick.Invoke();
            Assert.Equal("Core Block", SceneBuilder.Text(phase, "_phaseName"));
            manager.SaveProgram();
            RunUntilIdle();

            // AddProgram's default phase is "ph-core", which Foundations also uses. Saving the
            // edit must therefore give the edited program a new phase ("Core Block", one group)
            // while ph-core keeps its title and both of its groups.
            StoredNTp edited = Server.Store.FindNTp("ntp-zen");
            Assert.Equal("Zen Plan Two", edited.Item.sTitle);
            Assert.Equal("Core Block", Server.Store.PhasesOfProgram(edited).Single().Item.sTitle);
            Assert.Equal("Core Training", Server.Store.FindPhase("ph-core").Item.sTitle);
            Assert.Single(Server.Store.PhasesOfProgram(edited).Single().Item.SessionGroups);
            Assert.Equal(2, Server.Store.FindPhase("ph-core").Item.SessionGroups.Length);

            zen = Rows(manager.ProgramList).Single(r => SceneBuilder.Text(r, "_nameText") == "Zen Plan Two");
            // Duplicate opens the wizard in copy mode with " (Copy)" added to the name. The save
            // then stores a new instance id whose single phase keeps only the remaining group, on
            // nte-core.
            SceneBuilder.Get<Button>(zen, "_editButton").onClick.Invoke();
            SceneBuilder.Get<Button>(manager.PopupEditProgram, "_duplicateButton").onClick.Invoke();
            Assert.Equal("Copy a Program", manager.ProgramPageTitle.text);
            Assert.Equal("Zen Plan Two (Copy)", manager.ProgramName.text);
            manager.SaveProgram();
            RunUntilIdle();

            StoredNTp copy = Server.Store.NTps.Single(p => p.Item.sTitle == "Zen Plan Two (Copy)");
            Assert.NotEqual("ntp-zen", copy.Item.Instance);
            Assert.Equal(new[] { "nte-core" }, Server.Store.PhasesOfProgram(copy).Single().Item.SessionGroups.Select(g => g.Option1).ToArray());
            // The list stays sorted by title, so the copy comes straight after the program it was
            // copied from.
            Assert.Equal(new[] { "Foundations", "Zen Plan Two", "Zen Plan Two (Copy)" }, RowTitles(manager.ProgramList));
            AssertNoExceptions();
        }

        /// <summary>
        /// Each drag onto the add-group slot makes its own group with NumSessions 1, so two drags
        /// give two groups. The preview adds them up as "[2 Sessions]".
        /// </summary>
        [Fact]
        public void J44_TwoDraggedGroupsAreSavedWithOneSessionEachAndPreviewAsTwoSessions()
        {
            ProgramCreationManager manager = OpenProgramsPage();
            StoredNTp saved = SaveFocusPlanWithTwoDraggedGroups(manager);

            Assert.Equal(new[] { 1, 1 }, Server.Store.PhasesOfProgram(saved)[2].Item.SessionGroups.Select(g => g.NumSessions));
            manager.ShowPreviewProgram(manager.Data.NTp.Single(p => p.sTitle == "Focus Plan"));
            PhaseSlot extra = PhaseSlots(manager.PreviewPhaseManager).Last();
            Assert.Equal(new[] { "Extra", "[2 Sessions]" }, new[] { SceneBuilder.Text(extra, "_phaseName"), SceneBuilder.Text(extra, "_phaseDetail") });
            AssertNoExceptions();
        }

        /// <summary>
        /// Renames a duplicate and edits its added phase, then checks that the copy got new phase
        /// ids and that the original kept its phase list, title and groups.
        /// </summary>
        [Fact]
        public void J44_ADuplicateRenamedAndWithItsPhaseEditedLeavesTheOriginalsPhasesAsTheyWere()
        {
            ProgramCreationManager manager = OpenProgramsPage();
            StoredNTp original = SaveFocusPlanWithTwoDraggedGroups(manager);
            string[] originalPhases = original.Item.NTPPh.ToArray();

            ProgramRow row = Rows(manager.ProgramList).Single(r => SceneBuilder.Text(r, "_nameText") == "Focus Plan");
            SceneBuilder.Get<Button>(row, "_editButton").onClick.Invoke();
            SceneBuilder.Get<Button>(manager.PopupEditProgram, "_duplicateButton").onClick.Invoke();
            manager.ProgramName.text = "Focus Plan B";
            PhaseSlot extra = PhaseSlots(manager.ProgramPhaseManager).Last();
            SceneBuilder.Get<Button>(extra.GetComponentsInChildren<ProgramManager.SessionGroup>()[1], "_removeButton").onClick.Invoke();
            SceneBuilder.Get<Button>(extra, "_editButton").onClick.Invoke();
            PopupCreateEditPhase phasePopup = SceneBuilder.Get<PopupCreateEditPhase>(manager.ProgramPhaseManager, "_createEditPhasePopup");
            phasePopup.NameInput.text = "Extra B";
            phasePopup.SubmitButton.onClick.Invoke();
            manager.SaveProgram();
            RunUntilIdle();

            StoredNTp copy = Server.Store.NTps.Single(p => p.Item.sTitle == "Focus Plan B");
            Assert.Equal(("Extra B", 1), (Server.Store.PhasesOfProgram(copy)[2].Item.sTitle, Server.Store.PhasesOfProgram(copy)[2].Item.SessionGroups.Length));
            // No id may be shared, so every phase of the copy, including the default phases, is a
            // new record.
            Assert.Empty(copy.Item.NTPPh.Intersect(originalPhases));
            Assert.Equal(originalPhases, original.Item.NTPPh);
            Assert.Equal(("Extra", 2), (Server.Store.PhasesOfProgram(original)[2].Item.sTitle, Server.Store.PhasesOfProgram(original)[2].Item.SessionGroups.Length));
            AssertNoExceptions();
        }

        /// <summary>
        /// Feeds the wizard four bad names, then tries to save with no phases. Every refusal is
        /// made on the client, so nothing reaches the store.
        /// </summary>
        [Fact]
        public void J44_TheWizardRefusesABadNameNoPurposeOrNoPhase()
        {
            ProgramCreationManager manager = OpenProgramsPage();
            manager.CreateProgram();
            // Each pair is one refused name and the notification it must raise. Whitespace alone
            // counts as empty, and "." is a forbidden symbol. Sixty-one characters break the
            // 60-character limit. " FOUNDATIONS " is trimmed and compared without case against
            // "Foundations", but the message quotes the name with its spaces.
            foreach ((string name, string error) in new[]
            {
                ("  ", "Please enter the program's name"),
                ("Focus.Plan", "The name contains forbidden symbol"),
                (new string('a', 61), "The name must contain a maximum of 60 characters"),
                (" FOUNDATIONS ", "The name ' FOUNDATIONS ' is already being used by another program."),
            })
            {
                manager.ProgramName.text = name;
                manager.ValidateProgramNameAndPurpose();
                Assert.Equal(error, NotificationsManager.Notifications.Last().Message);
                // A refused name keeps the wizard on tab 0.
                Assert.Equal(0, manager.ProgramWizard.SelectedTab);
            }

            // PhaseSlots returns an array, so the foreach keeps working while each remove button
            // takes a slot out of the scene.
            foreach (PhaseSlot phase in PhaseSlots(manager.ProgramPhaseManager))
            {
                SceneBuilder.Get<Button>(phase, "_removeButton").onClick.Invoke();
            }
            manager.ProgramName.text = "Team Plan";
            manager.SaveProgram();
            Assert.Equal("Please enter at least one phase for this program", NotificationsManager.Notifications.Last().Message);
            // The save button stays usable after a refusal, so the admin can fix the program and
            // try again.
            Assert.True(manager.ProgramSaveButton.interactable);
            Assert.DoesNotContain(Server.Store.NTps, p => p.Item.sTitle == "Team Plan");
        }

        /// <summary>
        /// Saves a program with a typed "Other" purpose after one refused save, then reopens it,
        /// and checks when closing the wizard asks for confirmation.
        /// </summary>
        [Fact]
        public void J44_AnOtherPurposeIsSavedAsTypedAndAServerRefusalKeepsTheWizardOpen()
        {
            ProgramCreationManager manager = OpenProgramsPage();
            manager.CreateProgram();
            manager.ProgramName.text = "Team Plan";
            Purpose(manager, "Other").isOn = true;
            // Choosing "Other" shows its text field. With one active input field under the option
            // container, Single finds it.
            manager.PurposesGrid.OptionContainer.GetComponentsInChildren<TMP_InputField>().Single().text = "Team focus";
            // Removing nte-quick from the store after the page has loaded leaves the client
            // believing the mode exists, so the server is what refuses the default phases that use
            // it.
            lock (Server.Store.Lock)
            {
                Server.Store.NTes.RemoveAll(n => n.Item.Instance == "nte-quick");
            }
            manager.SaveProgram();
            RunUntilIdle();
            // The refusal keeps the wizard open with save and close enabled, so the admin can
            // change the program and save again.
            Assert.Equal("A session or questionnaire of the program was not found.", NotificationsManager.Notifications.Last().Message);
            Assert.True(manager.CreateProgramWrapper.activeSelf);
            Assert.True(manager.ProgramSaveButton.interactable && manager.ProgramCloseButton.interactable);

            // Phase 1 holds nte-quick in its first group, as J45 shows, so removing that phase
            // lets the next save through.
            SceneBuilder.Get<Button>(PhaseSlots(manager.ProgramPhaseManager)[1], "_removeButton").onClick.Invoke();
            manager.SaveProgram();
            RunUntilIdle();
            StoredNTp saved = Server.Store.NTps.Single(p => p.Item.sTitle == "Team Plan");
            // A typed purpose is stored as the text itself, where a listed purpose is stored as
            // its id.
            Assert.Equal("Team focus", saved.Item.Purpose);
            Assert.True(manager.SelectionPage.activeSelf);

            manager.EditProgram(manager.Data.NTp.Single(p => p.sTitle == "Team Plan"));
            Assert.Equal("Team focus", manager.PurposesGrid.GetOtherFieldValue());
            // Closing a wizard that holds no changes closes it without asking.
            manager.HideProgramCreation();
            Assert.False(manager.PopupConfirm.gameObject.activeSelf);
            Assert.True(manager.SelectionPage.activeSelf);

            manager.CreateProgram();
            manager.ProgramName.text = "Draft";
            // Typing a name counts as a change, so closing now asks for confirmation, and
            // confirming goes back to the selection page.
            manager.HideProgramCreation();
            Assert.Equal("Changes you made so far will not be saved. Are you sure you want to cancel?", manager.PopupConfirm.MessageText.text);
            manager.PopupConfirm.SubmitButton.onClick.Invoke();
            Assert.True(manager.SelectionPage.activeSelf);
            AssertNoExceptions();
        }

        /// <summary>
        /// Walks one drag step by step and checks the dragged pill follows the pointer. A session
        /// pill drops on a session slot; a questionnaire pill is refused there but accepted on a
        /// questionnaire slot.
        /// </summary>
        [Fact]
        public void J45_PillsFollowThePointerAndDropOnlyOnSlotsOfTheirKind()
        {
            ProgramCreationManager manager = OpenProgramsPage();
            manager.CreateProgram();
            // The PillDragged that DragLayer placed is found through its singleton.
            PillDragged dragged = Singleton<PillDragged>.Instance;
            GameObject draggedPill = SceneBuilder.Get<GameObject>(dragged, "_pill");
            // Phase 1's first group holds the three option slots that BuildPhaseManager built.
            ProgramManager.SessionGroup group = PhaseSlots(manager.ProgramPhaseManager)[1].GetComponentsInChildren<ProgramManager.SessionGroup>()[0];
            OptionSlot[] options = SceneBuilder.Get<OptionSlot[]>(group, "_optionSlots");
            Pill core = Pill(manager.ProgramDefaultSessionList, "Core");
            PointerEventData pointer = new PointerEventData(EventSystem.current);

            // The mouse position is set before the drag starts, so the move to (300, 250) gives a
            // known rise in x and y.
            Input.SetMousePosition(new Vector3(100, 200, 0));
            core.OnBeginDrag(pointer);
            // During a drag, Data holds the very NTe object from the manager's map, not a copy.
            Assert.Same(manager.OrgNTe["nte-core"], dragged.Data);
            Assert.True(draggedPill.activeSelf);
            Vector3 start = dragged.transform.position;
            Input.SetMousePosition(new Vector3(300, 250, 0));
            core.OnDrag(pointer);
            Assert.True(dragged.transform.position.x > start.x && dragged.transform.position.y > start.y);
            options[2].OnPointerEnter(pointer);
            Assert.True(SceneBuilder.Get<GameObject>(options[2], "_hoverImage").activeSelf);
            // The drop comes before OnEndDrag, because ending the drag clears Data and hides the
            // dragged pill, as the next asserts show.
            options[2].OnDrop(pointer);
            core.OnEndDrag(pointer);
            Assert.Null(dragged.Data);
            Assert.False(draggedPill.activeSelf);
            // The slot shows the mode title and the mode's targets and seconds. Core has 4 targets
            // and 8 seconds, as J51 shows, so the slot reads "[4T 8S]".
            Assert.Equal(new[] { "Core", "[4T 8S]" }, new[] { SceneBuilder.Text(options[2], "_textUI"), SceneBuilder.Text(options[2], "_targetSecondsText") });

            Pill wellbeing = Pill(manager.ProgramDefaultQuestionnaireList, "Wellbeing");
            wellbeing.OnBeginDrag(pointer);
            options[1].OnPointerEnter(pointer);
            // A questionnaire pill over a session slot gets no hover highlight, and the drop is
            // ignored, so the slot still shows the "Quick Core" it held.
            Assert.False(SceneBuilder.Get<GameObject>(options[1], "_hoverImage").activeSelf);
            options[1].OnDrop(pointer);
            wellbeing.OnEndDrag(pointer);
            Assert.Equal("Quick Core", SceneBuilder.Text(options[1], "_textUI"));

            // The same pill is accepted on the group's post-session questionnaire slot.
            Drag(wellbeing, SceneBuilder.Get<QuestionnaireSlot>(group, "_questionnaireSlotPost"));
            Assert.Equal("Wellbeing", SceneBuilder.Text(SceneBuilder.Get<QuestionnaireSlot>(group, "_questionnaireSlotPost"), "_textUI"));
            Assert.Equal(new[] { "nte-core", "nte-quick", "nte-core", "ead-wellbeing" }, PhaseManager.Data.PhaseDict.Values.ElementAt(1).SessionGroupDict.Values.First()
                .Options.Select(o => o.Instance).Append(PhaseManager.Data.PhaseDict.Values.ElementAt(1).SessionGroupDict.Values.First().sEADIdPost).ToArray());
            AssertNoExceptions();
        }

        /// <summary>
        /// Archives a program through the edit popup after a confirmation, then restores it from
        /// the archive view, and checks the store, the list, OrganizationInfo and the reverse mode
        /// index at each step.
        /// </summary>
        [Fact]
        public void J46_AProgramIsArchivedAfterAConfirmAndRestoredFromTheArchive()
        {
            AddProgram("ntp-zen", "Zen Plan", "core", false);
            ProgramCreationManager manager = OpenProgramsPage();
            ProgramList list = manager.ProgramList;

            SceneBuilder.Get<Button>(Rows(list)[1], "_editButton").onClick.Invoke();
            SceneBuilder.Get<Button>(manager.PopupEditProgram, "_deleteButton").onClick.Invoke();
            // The confirmation names the program being archived.
            Assert.Equal("Are you sure you want to archive Zen Plan? The program can be restored later if you change your mind.", manager.PopupConfirm.MessageText.text);
            manager.PopupConfirm.SubmitButton.onClick.Invoke();
            RunUntilIdle();
            Assert.Equal("Program has been archived.", NotificationsManager.Notifications.Last().Message);
            // Archiving sets bDeleted; the stored record is not removed.
            Assert.True(Server.Store.FindNTp("ntp-zen").Item.bDeleted);
            Assert.Equal(new[] { "Foundations" }, RowTitles(list));
            Assert.DoesNotContain(DataManager.OrganizationInfo.OrgPrograms, p => p.Instance == "ntp-zen");

            SceneBuilder.Get<ToggleHoverStyling>(list, "_archiveToggle").isOn = true;
            SceneBuilder.Get<Button>(Rows(list).Single(), "_restoreButton").onClick.Invoke();
            Assert.Equal("Are you sure you want to restore Zen Plan?", manager.PopupConfirm.MessageText.text);
            manager.PopupConfirm.SubmitButton.onClick.Invoke();
            RunUntilIdle();
            Assert.Equal("Program has been restored.", NotificationsManager.Notifications.Last().Message);
            Assert.False(Server.Store.FindNTp("ntp-zen").Item.bDeleted);
            // After the restore the archive view is empty, because the program moved back to the
            // live list.
            Assert.Empty(RowTitles(list));
            Assert.Contains(DataManager.OrganizationInfo.OrgPrograms, p => p.Instance == "ntp-zen");
            // The added program uses ph-core, whose groups include nte-quick. Restoring it must
            // put it back into that mode's used-in list.
            Assert.Contains("ntp-zen", manager.OrgNTe["nte-quick"].UsedInNTp);
            AssertNoExceptions();
        }

        /// <summary>
        /// Puts the added program into a user's queue and checks that the server refuses to archive
        /// it and names that user. Archiving Foundations is refused too, with only a generic
        /// notification.
        /// </summary>
        [Fact]
        public void J47_AProgramInAUsersQueueIsNotArchivedAndTheUsersAreListed()
        {
            AddProgram("ntp-zen", "Zen Plan", "core", false);
            lock (Server.Store.Lock)
            {
                // Adding the program id to the user's Programs list is what makes the server
                // refuse.
                Server.Store.FindUser("user-end").Programs.Add("ntp-zen");
            }
            ProgramCreationManager manager = OpenProgramsPage();

            manager.DeleteProgram(manager.Data.NTp.Single(p => p.Instance == "ntp-zen"));
            manager.PopupConfirm.SubmitButton.onClick.Invoke();
            RunUntilIdle();
            Assert.True(manager.PopupDeleteProgramError.gameObject.activeSelf);
            Assert.Equal("Could not delete Zen Plan. Remove the program from this user's queue first.", manager.PopupDeleteProgramError.Message.text);
            // Each blocking user is listed as a dash, the full name, and the user id in brackets.
            Assert.Equal("- Eve User (user-end)", manager.PopupDeleteProgramError.UsersText.text);
            Assert.False(Server.Store.FindNTp("ntp-zen").Item.bDeleted);
            manager.PopupDeleteProgramError.SubmitButton.onClick.Invoke();
            Assert.False(manager.PopupDeleteProgramError.gameObject.activeSelf);

            manager.DeleteProgram(manager.Data.NTp.Single(p => p.Instance == "ntp-foundations"));
            manager.PopupConfirm.SubmitButton.onClick.Invoke();
            RunUntilIdle();
            // This refusal raises a notification and does not open the user-list popup, and the
            // list is left as it was.
            Assert.Equal("Oops, something went wrong. Please try again later.", NotificationsManager.Notifications.Last().Message);
            Assert.False(manager.PopupDeleteProgramError.gameObject.activeSelf);
            Assert.Equal(new[] { "Foundations", "Zen Plan" }, RowTitles(manager.ProgramList));
            AssertNoExceptions();
        }

        /// <summary>
        /// The edit popup saves a new name and description and refreshes the store, the list,
        /// OrganizationInfo and itself without a page reload.
        /// </summary>
        [Fact]
        public void J48_TheEditPopupSavesTheNameAndDescription()
        {
            AddProgram("ntp-zen", "Zen Plan", "core", false);
            ProgramCreationManager manager = OpenProgramsPage();
            PopupEditProgram popup = manager.PopupEditProgram;

            SceneBuilder.Get<Button>(Rows(manager.ProgramList)[1], "_editButton").onClick.Invoke();
            Assert.True(SceneBuilder.Get<Button>(popup, "_editButton").interactable);
            SceneBuilder.Get<TMP_InputField>(popup, "_title").text = "Zen Focus";
            SceneBuilder.Get<TMP_InputField>(popup, "_description").text = "Calm and focus.";
            popup.SubmitButton.onClick.Invoke();
            RunUntilIdle();

            Assert.Equal("Program has been saved.", NotificationsManager.Notifications.Last().Message);
            Assert.Equal(new[] { "Zen Focus", "Calm and focus." }, new[] { Server.Store.FindNTp("ntp-zen").Item.sTitle, Server.Store.FindNTp("ntp-zen").Item.sLDesc });
            Assert.Equal(new[] { "Foundations", "Zen Focus" }, RowTitles(manager.ProgramList));
            Assert.Equal("Zen Focus", DataManager.OrganizationInfo.OrgPrograms.Single(p => p.Instance == "ntp-zen").sTitle);
            Assert.False(popup.gameObject.activeSelf);
            AssertNoExceptions();
        }

        /// <summary>
        /// Checks three outcomes of the edit popup: locked for the default program, a name clash
        /// caught on the client, and a server refusal that leaves the local data alone.
        /// </summary>
        [Fact]
        public void J48_TheEditPopupRefusesATakenNameLocksDefaultProgramsAndReportsAServerRefusal()
        {
            AddProgram("ntp-zen", "Zen Plan", "core", false);
            ProgramCreationManager manager = OpenProgramsPage();
            PopupEditProgram popup = manager.PopupEditProgram;

            // NTp[0] is the default Foundations program, so the popup offers no edit for it.
            popup.ShowPopup(manager, manager.Data.NTp[0]);
            Assert.False(SceneBuilder.Get<Button>(popup, "_editButton").interactable);

            popup.ShowPopup(manager, manager.Data.NTp[1]);
            // The check against taken names ignores case, so "foundations" clashes. The submit
            // button is enabled again for another try.
            SceneBuilder.Get<TMP_InputField>(popup, "_title").text = "foundations";
            popup.SubmitButton.onClick.Invoke();
            Assert.Equal("The name 'foundations' is already being used by another program.", NotificationsManager.Notifications.Last().Message);
            Assert.True(popup.SubmitButton.interactable);

            // Removing the program from the store makes the server refuse the next save, though
            // the client still shows it.
            lock (Server.Store.Lock)
            {
                Server.Store.NTps.RemoveAll(p => p.Item.Instance == "ntp-zen");
            }
            SceneBuilder.Get<TMP_InputField>(popup, "_title").text = "Zen Focus";
            popup.SubmitButton.onClick.Invoke();
            RunUntilIdle();
            Assert.Equal("Oops, something went wrong. Please try again later.", NotificationsManager.Notifications.Last().Message);
            Assert.True(popup.gameObject.activeSelf && popup.SubmitButton.interactable);
            // The local title stays the old one because it is only changed after the server
            // accepts the save.
            Assert.Equal("Zen Plan", manager.Data.NTp[1].sTitle);
            AssertNoExceptions();
        }

        /// <summary>
        /// Opens the read-only preview of a custom program and of the default one, then goes back
        /// to the list.
        /// </summary>
        [Fact]
        public void J49_APreviewShowsTheProgramReadOnly()
        {
            AddProgram("ntp-zen", "Zen Plan", "core", false);
            ProgramCreationManager manager = OpenProgramsPage();

            SceneBuilder.Get<Button>(Rows(manager.ProgramList)[1], "_detailsButton").onClick.Invoke();
            // Thirty frames let the preview's fade-in reach an alpha of 1.
            FrameLoop.Run(30);
            Assert.True(manager.PreviewProgramWrapper.activeSelf && !manager.SelectionPage.activeSelf);
            // The purpose is shown as the stored id. With an empty stored description, the preview
            // shows "Program with 1 phase." The created-by line joins the owner's name and
            // CreatedOn written as a short month name, the day and the year.
            Assert.Equal(new[] { "Zen Plan", "purpose-wellness", "Program with 1 phase.", "Ada Admin on Mar 01, 2025" },
                new[] { manager.PreviewProgramTitle.text, manager.PreviewProgramPurpose.text, manager.PreviewProgramDescription.text, manager.PreviewProgramCreatedBy.text });
            Assert.Equal(1f, manager.PreviewCanvasGroup.alpha);
            PhaseSlot phase = PhaseSlots(manager.PreviewPhaseManager).Single();
            Assert.Equal(new[] { "Core Training", "[10 Sessions]" }, new[] { SceneBuilder.Text(phase, "_phaseName"), SceneBuilder.Text(phase, "_phaseDetail") });
            // ph-core's two stored groups show as ten session elements, matching "[10 Sessions]",
            // so the preview draws one element for each session.
            Assert.Equal(10, phase.GetComponentsInChildren<ProgramManager.SessionGroup>().Length);
            Assert.False(SceneBuilder.Get<Button>(phase, "_removeButton").gameObject.activeSelf);
            Assert.True(manager.PreviewProgramButtonEdit.gameObject.activeSelf);

            manager.ShowPreviewProgram(manager.Data.NTp[0]);
            // The default program's created-by line shows only the default creator label, and the
            // program has no edit button.
            Assert.Equal("SyleRio", manager.PreviewProgramCreatedBy.text);
            // Foundations has questionnaires both before and after sessions, as J54's slot strings
            // show, so the preview type is Both.
            Assert.Equal(PreviewQuestionnaireType.Both, manager.PreviewQuestionnaireType);
            Assert.Equal(new[] { "[1 Session]", "[10 Sessions]" }, PhaseSlots(manager.PreviewPhaseManager).Select(p => SceneBuilder.Text(p, "_phaseDetail")).ToArray());
            Assert.False(manager.PreviewProgramButtonEdit.gameObject.activeSelf);

            manager.PreviewProgramButtonBack.onClick.Invoke();
            Assert.True(manager.SelectionPage.activeSelf && !manager.PreviewProgramWrapper.activeSelf);
            AssertNoExceptions();
        }

        /// <summary>
        /// Hides the one trainer from a custom program through the visibility popup opened from the
        /// preview, and checks the store, the local copy and the reopened popup.
        /// </summary>
        [Fact]
        public void J50_ATrainerIsHiddenFromAProgram()
        {
            AddProgram("ntp-zen", "Zen Plan", "core", false);
            ProgramCreationManager manager = OpenProgramsPage();
            PopupTrainerProgramVisibility popup = manager.PopupTrainerProgramVisibility;

            manager.ShowPreviewProgram(manager.Data.NTp[1]);
            Assert.True(manager.ProgramPreviewProgramVisibility.gameObject.activeSelf);
            manager.ProgramPreviewProgramVisibility.onClick.Invoke();
            // One frame lets the popup build its trainer items before they are read.
            FrameLoop.Run(1);
            ProgramVisibilityItem trainer = popup.GetComponentsInChildren<ProgramVisibilityItem>().Single();
            Assert.Equal("Tom Trainer", SceneBuilder.Text(trainer, "_label"));
            Assert.True(trainer.GetComponentInChildren<ToggleSwitch>().IsOn);
            // The click goes through the switch's own button rather than SetValue, as a pointer
            // click would.
            SceneBuilder.Get<Button>(trainer.GetComponentInChildren<ToggleSwitch>(), "_toggleButton").onClick.Invoke();
            popup.SubmitButton.onClick.Invoke();
            RunUntilIdle();

            Assert.Equal("The program visibility has been updated.", NotificationsManager.Notifications.Last().Message);
            // ExcludedAdmins holds the hidden trainer's user id, and the local NTp copy is updated
            // to match.
            Assert.Equal("user-trainer", Server.Store.FindNTp("ntp-zen").Item.ExcludedAdmins);
            Assert.Equal("user-trainer", manager.Data.NTp[1].ExcludedAdmins);
            Assert.False(popup.gameObject.activeSelf);
            manager.ProgramPreviewProgramVisibility.onClick.Invoke();
            // Reopening rebuilds the popup from the saved value, so the switch now starts off.
            Assert.False(popup.GetComponentInChildren<ToggleSwitch>().IsOn);
            AssertNoExceptions();
        }

        /// <summary>
        /// The server refuses a visibility change to the default program. The popup stays open with
        /// submit enabled, and the local ExcludedAdmins stays empty.
        /// </summary>
        [Fact]
        public void J50_AFailedVisibilitySaveKeepsThePopupOpen()
        {
            ProgramCreationManager manager = OpenProgramsPage();
            manager.ShowPreviewProgram(manager.Data.NTp[0]);
            manager.ProgramPreviewProgramVisibility.onClick.Invoke();
            manager.PopupTrainerProgramVisibility.GetComponentInChildren<ToggleSwitch>().SetValue(false);
            manager.PopupTrainerProgramVisibility.SubmitButton.onClick.Invoke();
            RunUntilIdle();
            Assert.Equal("Oops, something went wrong. Please try again later.", NotificationsManager.Notifications.Last().Message);
            Assert.True(manager.PopupTrainerProgramVisibility.gameObject.activeSelf && manager.PopupTrainerProgramVisibility.SubmitButton.interactable);
            Assert.Equal("", manager.Data.NTp[0].ExcludedAdmins);
            AssertNoExceptions();
        }

        /// <summary>
        /// Lists the session modes in two containers, sorts and searches them, shows one mode's
        /// details, and opens a program that uses it.
        /// </summary>
        [Fact]
        public void J51_TheSessionModeLibraryListsSearchesSortsAndShowsDetails()
        {
            AddMode("nte-sprint", "Focus Sprint", "2025-05-02T10:00:00");
            AddMode("nte-old", "Old Sprint", "2024-06-01T10:00:00");
            ProgramCreationManager manager = OpenProgramsPage();
            SessionList list = OpenSessionModes(manager);

            // Default modes and custom modes are listed in separate containers. Custom modes start
            // newest first by CreatedOn.
            Assert.Equal(new[] { "Core", "Quick Core" }, ModeTitles(list, "_defaultContainer"));
            Assert.Equal(new[] { "Focus Sprint", "Old Sprint" }, ModeTitles(list, "_customContainer"));
            // Dropdown values follow the option order OpenSessionModes added (Newest, Oldest, A -
            // Z, Z - A), so 1 means oldest first.
            SceneBuilder.Get<TMP_Dropdown>(list, "_sortByDropdown").value = 1;
            Assert.Equal(new[] { "Old Sprint", "Focus Sprint" }, ModeTitles(list, "_customContainer"));
            // The search ignores case and filters both containers, so "quick" empties the custom
            // list.
            SceneBuilder.Get<TMP_InputField>(list, "_search").text = "quick";
            Assert.Equal(new[] { "Quick Core" }, ModeTitles(list, "_defaultContainer"));
            Assert.Empty(ModeTitles(list, "_customContainer"));
            SceneBuilder.Get<TMP_InputField>(list, "_search").text = "";

            ModeRow(list, "Core").Button.onClick.Invoke();
            Assert.True(SceneBuilder.Get<GameObject>(list, "_form").activeSelf);
            // The type name is shown in capitals, and its description comes from the Templates()
            // asset. The target and seconds counts are wrapped in colour markup.
            Assert.Equal(new[] { "Core", "CORE", "Track the targets.", "20 Trials", "Used in <b>1</b> Program", "<color=#FFDB99>4</color> Targets", "<color=#FFDB99>8</color> Seconds" },
                new[] { "_title", "_sessionType", "_sessionTypeDescription", "_trialCount", "_usedInText", "_targets", "_seconds" }.Select(f => SceneBuilder.Text(list, f)).ToArray());
            Assert.True(SceneBuilder.Get<TabActionItem>(list, "_fixedTab").IsSelected);
            Assert.True(SceneBuilder.Get<GameObject>(list, "_fixedView").activeSelf);
            // Default modes cannot be deleted or edited. The disabled delete button carries a
            // tooltip saying why.
            Assert.False(SceneBuilder.Get<Button>(list, "_delete").interactable);
            Assert.Equal("Cannot delete default session modes", SceneBuilder.Get<Button>(list, "_delete").GetComponent<SyleRio.Tooltip.TooltipHoverItem>().Text);
            Assert.False(SceneBuilder.Get<Button>(list, "_edit").gameObject.activeSelf);
            // Selecting a row also stores its instance id in DataManager.SelectedNTeInstance.
            Assert.Equal("nte-core", DataManager.SelectedNTeInstance);

            // Clicking a program in the used-in dropdown opens that program's preview.
            SceneBuilder.Get<DropdownAction>(list, "_usedInDropdown").GetComponentInChildren<DropdownActionItem>().GetComponentInChildren<Button>().onClick.Invoke();
            Assert.True(manager.PreviewProgramWrapper.activeSelf);
            Assert.Equal("Foundations", manager.PreviewProgramTitle.text);
            AssertNoExceptions();
        }

        /// <summary>
        /// A mode used by a program cannot be deleted. An unused one is deleted after confirmation.
        /// A mode the client thinks is unused but the server finds in use is refused and kept.
        /// </summary>
        [Fact]
        public void J51_ACustomModeIsDeletedOnlyWhenNoProgramUsesIt()
        {
            AddMode("nte-sprint", "Focus Sprint", "2025-05-02T10:00:00");
            // "ph-sprint" does not exist yet, so AddProgram creates it with one group on
            // nte-sprint. That is what makes Focus Sprint "assigned to programs".
            AddProgram("ntp-zen", "Zen Plan", "core", false, "ph-sprint");
            AddMode("nte-old", "Old Sprint", "2024-06-01T10:00:00");
            AddMode("nte-spare", "Spare Sprint", "2024-07-01T10:00:00");
            ProgramCreationManager manager = OpenProgramsPage();
            SessionList list = OpenSessionModes(manager);
            Button delete = SceneBuilder.Get<Button>(list, "_delete");

            ModeRow(list, "Focus Sprint").Button.onClick.Invoke();
            Assert.False(delete.interactable);
            Assert.Equal("Cannot delete when assigned to programs", delete.GetComponent<SyleRio.Tooltip.TooltipHoverItem>().Text);
            Assert.True(SceneBuilder.Get<Button>(list, "_edit").gameObject.activeSelf);

            ModeRow(list, "Old Sprint").Button.onClick.Invoke();
            Assert.True(delete.interactable);
            delete.onClick.Invoke();
            Assert.Equal("ARE YOU SURE YOU WANT TO DELETE THIS SESSION MODE?", manager.PopupConfirm.MessageText.text);
            manager.PopupConfirm.SubmitButton.onClick.Invoke();
            RunUntilIdle();
            Assert.Equal("The session mode has been deleted.", NotificationsManager.Notifications.Last().Message);
            Assert.Null(Server.Store.FindNTe("nte-old"));
            Assert.Equal(new[] { "Focus Sprint", "Spare Sprint" }, ModeTitles(list, "_customContainer"));
            // After a delete no mode is selected, and the empty-selection view is shown.
            Assert.True(SceneBuilder.Get<GameObject>(list, "_noSelection").activeSelf);

            // Pointing ph-sprint at nte-spare after the page has loaded leaves delete enabled on
            // the client, while the server now finds the mode in use.
            lock (Server.Store.Lock)
            {
                Server.Store.FindPhase("ph-sprint").Item.SessionGroups[0].Option2 = "nte-spare";
            }
            ModeRow(list, "Spare Sprint").Button.onClick.Invoke();
            delete.onClick.Invoke();
            manager.PopupConfirm.SubmitButton.onClick.Invoke();
            RunUntilIdle();
            Assert.Equal(NotificationType.ERROR, NotificationsManager.Notifications.Last().Type);
            Assert.NotNull(Server.Store.FindNTe("nte-spare"));
            // After the refusal the mode stays listed and delete is enabled again.
            Assert.True(delete.interactable);
            Assert.Equal(new[] { "Focus Sprint", "Spare Sprint" }, ModeTitles(list, "_customContainer"));
            AssertNoExceptions();
        }

        /// <summary>
        /// Re-sorting the list must keep the selection on the same mode, not on the same row
        /// position. The delete then hits the mode that is selected.
        /// </summary>
        [Fact]
        public void J51_TheSelectionFollowsItsModeWhenTheListIsSortedAgain()
        {
            AddMode("nte-sprint", "Focus Sprint", "2025-05-02T10:00:00");
            AddMode("nte-old", "Old Sprint", "2024-06-01T10:00:00");
            ProgramCreationManager manager = OpenProgramsPage();
            SessionList list = OpenSessionModes(manager);

            ModeRow(list, "Focus Sprint").Button.onClick.Invoke();
            // With Oldest, the two custom rows swap places, but the form still shows Focus Sprint.
            SceneBuilder.Get<TMP_Dropdown>(list, "_sortByDropdown").value = 1;
            Assert.Equal("Focus Sprint", SceneBuilder.Text(list, "_title"));
            ModeRow(list, "Old Sprint").Button.onClick.Invoke();
            Assert.Equal("Old Sprint", SceneBuilder.Text(list, "_title"));

            SceneBuilder.Get<Button>(list, "_delete").onClick.Invoke();
            manager.PopupConfirm.SubmitButton.onClick.Invoke();
            RunUntilIdle();
            // Only the selected mode is removed. If the selection had stayed with the row
            // position, the other mode would be gone.
            Assert.Null(Server.Store.FindNTe("nte-old"));
            Assert.NotNull(Server.Store.FindNTe("nte-sprint"));
            AssertNoExceptions();
        }

        /// <summary>
        /// Two programs with the same title both use the mode. Its details must count two and list
        /// both, with the second title given a " (2)" suffix.
        /// </summary>
        [Fact]
        public void J51_TwoProgramsOfTheSameTitleUsingAModeAreBothListedInItsDetails()
        {
            AddMode("nte-sprint", "Focus Sprint", "2025-05-02T10:00:00");
            AddProgram("ntp-zen", "Zen Plan", "core", false, "ph-sprint");
            AddProgram("ntp-zen-restored", "Zen Plan", "core", false, "ph-sprint");
            ProgramCreationManager manager = OpenProgramsPage();
            SessionList list = OpenSessionModes(manager);

            ModeRow(list, "Focus Sprint").Button.onClick.Invoke();
            Assert.Equal("Used in <b>2</b> Programs", SceneBuilder.Text(list, "_usedInText"));
            // Inactive items are included in the search and then filtered on activeSelf, so only
            // the items the dropdown shows are counted.
            DropdownActionItem[] items = SceneBuilder.Get<DropdownAction>(list, "_usedInDropdown").GetComponentsInChildren<DropdownActionItem>(true).Where(i => i.gameObject.activeSelf).ToArray();
            Assert.Equal(new[] { "Zen Plan", "Zen Plan (2)" }, items.Select(i => SceneBuilder.Text(i, "_text")));
            AssertNoExceptions();
        }

        /// <summary>
        /// Creates a custom mode on the core type. It checks the defaults, the type-dependent tabs,
        /// clamping of the target count, the advanced settings, and the stored values.
        /// </summary>
        [Fact]
        public void J52_ACustomSessionModeIsCreated()
        {
            ProgramCreationManager manager = OpenProgramsPage();
            SessionList list = OpenSessionModes(manager);
            SessionCreate create = SceneBuilder.Get<SessionCreate>(list, "_sessionCreate");

            SceneBuilder.Get<Button>(list, "_createButton").onClick.Invoke();
            // Ninety frames let the switch from the list to the create page finish.
            FrameLoop.Run(90);
            Assert.True(create.gameObject.activeSelf && !list.gameObject.activeSelf);
            Assert.Equal(new[] { "4", "8" }, new[] { Number(create, "_targetsInput").Answer.text, Number(create, "_secondsInput").Answer.text });
            Assert.Equal("Track the targets.", SceneBuilder.Text(create, "_sessionTypeDescription"));
            Assert.True(SceneBuilder.Get<GameObject>(create, "_adaptiveView").activeSelf);

            SceneBuilder.Get<TMP_InputField>(create, "_titleField").text = "Night Sprint";
            SceneBuilder.Get<TMP_InputField>(create, "_descriptionField").text = "Late focus.";
            // Dropdown index 1 is the stamina template, which cannot be adaptive, so the adaptive
            // tab is hidden and the fixed view is shown. The test then goes back to core.
            SceneBuilder.Get<TMP_Dropdown>(create, "_sessionTypeDropdown").value = 1;
            Assert.False(SceneBuilder.Get<TabActionItem>(create, "_adaptiveTab").gameObject.activeSelf);
            Assert.True(SceneBuilder.Get<GameObject>(create, "_fixedView").activeSelf);
            SceneBuilder.Get<TMP_Dropdown>(create, "_sessionTypeDropdown").value = 0;
            // Index 0 of the dual-task dropdown is the "None" entry that BuildSessionCreate added,
            // so index 1 is the first real dual task, here dt-react.
            SceneBuilder.Get<TMP_Dropdown>(create, "_dualTaskDropdown").value = 1;
            Assert.Equal("React to a cue", SceneBuilder.Text(create, "_dualTaskDescription"));
            Assert.Equal("dt-react", DataManager.ChosenDualTask.Instance);
            SceneBuilder.Get<TabActionItem>(create, "_fixedTab").Select();
            Number(create, "_targetsInput").Answer.text = "20";
            // onEndEdit runs UpdateValue, through the listener NumberField added, which clamps to
            // the core template's TargetMax. Typing 20 therefore comes back as 8.
            Number(create, "_targetsInput").Answer.onEndEdit.Invoke("20");
            Assert.Equal("8", Number(create, "_targetsInput").Answer.text);
            // Twelve seconds is inside core's duration range of 3 to 20, so it is kept.
            Number(create, "_secondsInput").SetValue(12);

            SceneBuilder.Get<Button>(create, "_advancedSettingsButton").onClick.Invoke();
            PopupCreateSessionAdvancedSettings advanced = SceneBuilder.Get<PopupCreateSessionAdvancedSettings>(create, "_popupAdvancedSettings");
            FrameLoop.Run(1);
            SceneBuilder.Get<TabActionItem>(advanced, "_numericRangeTab").Select();
            SceneBuilder.Get<InputFieldNumber>(advanced, "_indexTime").SetValue(1.5);
            SceneBuilder.Get<InputFieldNumber>(advanced, "_feedbackTime").SetValue(2);
            SceneBuilder.Get<InputFieldNumber>(advanced, "_startingSpeed").SetValue(0.8);
            advanced.SubmitButton.onClick.Invoke();

            SceneBuilder.Get<Button>(create, "_saveButton").onClick.Invoke();
            RunUntilIdle();

            Assert.Equal("The session has been saved.", NotificationsManager.Notifications.Last().Message);
            GetOrgProgramsResponseNTe saved = Server.Store.NTes.Single(n => n.Item.sTitle == "Night Sprint").Item;
            // The template name is compared in lower case. The speed is rounded to two places,
            // because 0.8 read back from a float need not equal 0.8 exactly. sTrialMode reads
            // "Fixed" because the fixed tab was selected.
            Assert.Equal(new object[] { "core", "Late focus.", "dt-react", 8, 12f, 1.5f, 2f, 0.8f, "Fixed" },
                new object[] { saved.NTeTemplate.ToLower(), saved.sLDesc, saved.sDualTask, saved.iTargets, saved.fTrialDuration, saved.fIndexDuration, saved.fAnswerDuration, (float)Math.Round(saved.fSpeedOverride, 2), saved.sTrialMode });
            // After the save the page returns to the list with the new mode selected and its
            // details shown.
            Assert.True(list.gameObject.activeSelf && !create.gameObject.activeSelf);
            Assert.Equal(new[] { "Night Sprint" }, ModeTitles(list, "_customContainer"));
            Assert.Equal("Night Sprint", SceneBuilder.Text(list, "_title"));
            Assert.Equal("<color=#FFDB99>12</color> Seconds", SceneBuilder.Text(list, "_seconds"));
            AssertNoExceptions();
        }

        /// <summary>
        /// Opens a custom mode for editing with its own values, refuses a bad title on the client,
        /// saves a rename, then has the server refuse a save because the mode was removed.
        /// </summary>
        [Fact]
        public void J52_AModeIsEditedWithItsOwnValuesAndABadNameOrAServerRefusalKeepsThePage()
        {
            AddMode("nte-sprint", "Focus Sprint", "2025-05-02T10:00:00");
            ProgramCreationManager manager = OpenProgramsPage();
            SessionList list = OpenSessionModes(manager);
            SessionCreate create = SceneBuilder.Get<SessionCreate>(list, "_sessionCreate");

            ModeRow(list, "Focus Sprint").Button.onClick.Invoke();
            SceneBuilder.Get<Button>(list, "_edit").onClick.Invoke();
            FrameLoop.Run(90);
            Assert.Equal("Focus Sprint", SceneBuilder.Get<TMP_InputField>(create, "_titleField").text);
            // The edit page shows the mode's stored 3 targets and 10 seconds (set by AddMode), not
            // the template defaults of 4 and 8 seen in J52.
            Assert.Equal(new[] { "3", "10" }, new[] { Number(create, "_targetsInput").Answer.text, Number(create, "_secondsInput").Answer.text });

            SceneBuilder.Get<TMP_InputField>(create, "_titleField").text = "Focus.Sprint";
            SceneBuilder.Get<Button>(create, "_saveButton").onClick.Invoke();
            // A title with a symbol is refused before any request is sent.
            Assert.Equal("The name should not be empty or contain any symbol.", NotificationsManager.Notifications.Last().Message);

            SceneBuilder.Get<TMP_InputField>(create, "_titleField").text = "Focus Sprint Two";
            SceneBuilder.Get<Button>(create, "_saveButton").onClick.Invoke();
            RunUntilIdle();
            GetOrgProgramsResponseNTe saved = Server.Store.FindNTe("nte-sprint").Item;
            // A rename keeps the other stored values as they were.
            Assert.Equal(new object[] { "Focus Sprint Two", 3, 10f }, new object[] { saved.sTitle, saved.iTargets, saved.fTrialDuration });
            Assert.Equal("Focus Sprint Two", SceneBuilder.Text(list, "_title"));

            SceneBuilder.Get<Button>(list, "_edit").onClick.Invoke();
            FrameLoop.Run(90);
            // The mode is removed from the store while the edit page is open, so the next save
            // reaches a server that no longer has it.
            lock (Server.Store.Lock)
            {
                Server.Store.NTes.RemoveAll(n => n.Item.Instance == "nte-sprint");
            }
            SceneBuilder.Get<Button>(create, "_saveButton").onClick.Invoke();
            RunUntilIdle();
            Assert.Equal("Session not found.", NotificationsManager.Notifications.Last().Message);
            Assert.True(create.gameObject.activeSelf);
            // After the refusal the page stays open and its canvas group is interactable again, so
            // the admin can keep working.
            Assert.True(SceneBuilder.Get<CanvasGroup>(create, "_pageCanvasGroup").interactable);
            AssertNoExceptions();
        }

        /// <summary>
        /// Sorts, searches, previews and deletes in the questionnaire library, and opens a program
        /// that uses the default questionnaire.
        /// </summary>
        [Fact]
        public void J53_TheQuestionnaireLibrarySortsSearchesPreviewsAndDeletes()
        {
            AddQuestionnaire("ead-intake", "Intake", "2025-04-01T09:00:00", ("Sleep", "Hours slept?"), ("Mood", "How do you feel?"));
            AddQuestionnaire("ead-exit", "Exit", "2025-06-01T09:00:00", ("", "Anything to add?"));
            ProgramCreationManager manager = OpenProgramsPage();
            QuestionnaireList list = OpenQuestionnaires(manager);

            // The default sort is newest first by CreatedOn, with Wellbeing oldest.
            Assert.Equal(new[] { "Exit", "Intake", "Wellbeing" }, QuestionnaireTitles(list));
            // Intake's details count questions and pages. The default questionnaire shows "Default
            // Questionnaire" where a custom one shows its date, and it reports the one program
            // that uses it.
            Assert.Equal(new[] { "2 questions / 2 pages", "Default Questionnaire", "Used in 1 program" },
                new[] { SceneBuilder.Text(QuestionnaireRowOf(list, "Intake"), "_details"), SceneBuilder.Text(QuestionnaireRowOf(list, "Wellbeing"), "_date"), SceneBuilder.Text(QuestionnaireRowOf(list, "Wellbeing"), "_programsAssignedText") });
            Assert.False(SceneBuilder.Get<Button>(QuestionnaireRowOf(list, "Wellbeing"), "_settings").interactable);
            Assert.False(SceneBuilder.Get<Button>(QuestionnaireRowOf(list, "Wellbeing"), "_delete").interactable);
            // Values follow the options OpenQuestionnaires added: 1 is Oldest and 3 is Z - A. With
            // these titles, both orders give Wellbeing, Intake, Exit.
            SceneBuilder.Get<TMP_Dropdown>(list, "_sortByDropdown").value = 1;
            Assert.Equal(new[] { "Wellbeing", "Intake", "Exit" }, QuestionnaireTitles(list));
            SceneBuilder.Get<TMP_Dropdown>(list, "_sortByDropdown").value = 3;
            Assert.Equal(new[] { "Wellbeing", "Intake", "Exit" }, QuestionnaireTitles(list));
            SceneBuilder.Get<TMP_InputField>(list, "_search").text = "INT";
            Assert.Equal(new[] { "Intake" }, QuestionnaireTitles(list));
            SceneBuilder.Get<TMP_InputField>(list, "_search").text = "";

            // Preview stores the questionnaire in DataManager.EADPreview and loads the additive
            // "Scenes/QuestionnairePreview" scene. Two frames let it load.
            SceneBuilder.Get<Button>(QuestionnaireRowOf(list, "Intake"), "_previewButton").onClick.Invoke();
            FrameLoop.Run(2);
            Assert.Equal("ead-intake", DataManager.EADPreview.Instance);
            Assert.True(SceneManager.GetSceneByName("Scenes/QuestionnairePreview").isLoaded);

            SceneBuilder.Get<Button>(QuestionnaireRowOf(list, "Exit"), "_delete").onClick.Invoke();
            Assert.Equal("ARE YOU SURE YOU WANT TO DELETE THIS QUESTIONNAIRE?", manager.PopupConfirm.MessageText.text);
            manager.PopupConfirm.SubmitButton.onClick.Invoke();
            RunUntilIdle();
            Assert.Equal("The questionnaire has been deleted.", NotificationsManager.Notifications.Last().Message);
            Assert.Null(Server.Store.FindEAD("ead-exit"));
            Assert.Equal(new[] { "Wellbeing", "Intake" }, QuestionnaireTitles(list));

            // Clicking the program in the row's assigned dropdown opens that program's preview.
            SceneBuilder.Get<DropdownAction>(QuestionnaireRowOf(list, "Wellbeing"), "_programsAssignedDropdown").GetComponentInChildren<DropdownActionItem>().GetComponentInChildren<Button>().onClick.Invoke();
            Assert.True(manager.PreviewProgramWrapper.activeSelf);
            Assert.Equal("Foundations", manager.PreviewProgramTitle.text);
            AssertNoExceptions();
        }

        /// <summary>
        /// Adding a second "Foundations" that also uses the default questionnaire must list both
        /// under the row, with the second given a " (2)" suffix.
        /// </summary>
        [Fact]
        public void J53_TwoProgramsOfTheSameTitleUsingAQuestionnaireAreBothListedInItsRow()
        {
            AddProgram("ntp-foundations-restored", "Foundations", "core", false);
            ProgramCreationManager manager = OpenProgramsPage();
            QuestionnaireList list = OpenQuestionnaires(manager);

            QuestionnaireRow row = QuestionnaireRowOf(list, "Wellbeing");
            Assert.Equal("Used in 2 programs", SceneBuilder.Text(row, "_programsAssignedText"));
            Assert.Equal(new[] { "Foundations", "Foundations (2)" }, SceneBuilder.Get<DropdownAction>(row, "_programsAssignedDropdown").GetComponentsInChildren<DropdownActionItem>(true)
                .Where(i => i.gameObject.activeSelf).Select(i => SceneBuilder.Text(i, "_text")));
            AssertNoExceptions();
        }

        /// <summary>
        /// The page popup renames a page and deletes another. Deleting the only page left puts one
        /// blank page in its place, so the questionnaire never has zero pages.
        /// </summary>
        [Fact]
        public void J53_APagePopupRenamesAndDeletesPagesAndTheLastPageIsReplaced()
        {
            AddQuestionnaire("ead-intake", "Intake", "2025-04-01T09:00:00", ("Sleep", "Hours slept?"), ("Mood", "How do you feel?"));
            ProgramCreationManager manager = OpenProgramsPage();
            QuestionnaireList list = OpenQuestionnaires(manager);
            EADBuilder builder = SceneBuilder.Get<EADBuilder>(list, "_eadBuilder");
            EADBuilderPageManager pages = SceneBuilder.Get<EADBuilderPageManager>(builder, "_eadBuilderPageManager");
            PopupCreateEditEADItem popup = SceneBuilder.Get<PopupCreateEditEADItem>(pages, "_popupCreateEditEADItem");
            // The settings button opens the builder with Intake's two pages loaded. Two frames let
            // it build.
            SceneBuilder.Get<Button>(QuestionnaireRowOf(list, "Intake"), "_settings").onClick.Invoke();
            FrameLoop.Run(2);

            SceneBuilder.Get<Button>(pages.GetComponentsInChildren<EADBuilderPage>()[0], "_settings").onClick.Invoke();
            Assert.Equal(new[] { "Edit Page", "Sleep" }, new[] { SceneBuilder.Text(popup, "_headerText"), SceneBuilder.Get<TMP_InputField>(popup, "_nameInput").text });
            SceneBuilder.Get<TMP_InputField>(popup, "_nameInput").text = "Rest";
            popup.SubmitButton.onClick.Invoke();
            // The rename is written straight into the builder's EADItems model, before any save.
            Assert.Equal("Rest", builder.EADItems[0].Title.en);

            SceneBuilder.Get<Button>(pages.GetComponentsInChildren<EADBuilderPage>()[1], "_settings").onClick.Invoke();
            FrameLoop.Run(1);
            SceneBuilder.Get<Button>(popup, "_delete").onClick.Invoke();
            FrameLoop.Run(1);
            // Deleting page 1 leaves only the renamed page, and the popup closes.
            Assert.Equal(new[] { "Rest" }, builder.EADItems.Select(p => p.Title.en).ToArray());
            Assert.False(popup.gameObject.activeSelf);

            SceneBuilder.Get<Button>(pages.GetComponentsInChildren<EADBuilderPage>()[0], "_settings").onClick.Invoke();
            SceneBuilder.Get<Button>(popup, "_delete").onClick.Invoke();
            FrameLoop.Run(1);
            Assert.Equal(new[] { "Page 1" }, pages.GetComponentsInChildren<EADBuilderPage>().Select(p => SceneBuilder.Text(p, "_label")).ToArray());
            // The new page's title may be null or empty, and the ?? "" makes both read as empty.
            // Its single blank question shows the "<EMPTY QUESTION>" placeholder.
            Assert.Equal("", builder.EADItems.Single().Title.en ?? "");
            Assert.Equal("<EMPTY QUESTION>", SceneBuilder.Text(Questions(builder).Single(), "_titleLabel"));
            AssertNoExceptions();
        }

        /// <summary>
        /// With the organisation's questionnaire builder turned off, the library only lists and
        /// previews. Create, edit, delete and the program builder's create-questionnaire entry are
        /// all hidden.
        /// </summary>
        [Fact]
        public void J53_WithoutTheQuestionnaireBuilderTheLibraryOnlyListsAndPreviews()
        {
            AddQuestionnaire("ead-intake", "Intake", "2025-04-01T09:00:00", ("Sleep", "Hours slept?"));
            lock (Server.Store.Lock)
            {
                Server.Store.FindOrg("org-1").IsQuestionnaireBuilderEnabled = false;
            }
            ProgramCreationManager manager = OpenProgramsPage();
            QuestionnaireList list = OpenQuestionnaires(manager);

            Assert.False(manager.IsEnableQuestionnaireBuilder);
            Assert.False(SceneBuilder.Get<Button>(list, "_createButton").gameObject.activeSelf);
            Assert.False(SceneBuilder.Get<GameObject>(QuestionnaireRowOf(list, "Intake"), "_editDeleteGroup").activeSelf);
            Assert.False(manager.CreateQuestionnaire.activeSelf);
            Assert.True(SceneBuilder.Get<Button>(QuestionnaireRowOf(list, "Intake"), "_previewButton").interactable);
            AssertNoExceptions();
        }

        /// <summary>
        /// Builds a two-page questionnaire through the builder's widgets and checks how each page,
        /// question and answer setting is stored.
        /// </summary>
        [Fact]
        public void J54_AQuestionnaireIsBuiltPageByPageAndSaved()
        {
            ProgramCreationManager manager = OpenProgramsPage();
            QuestionnaireList list = OpenQuestionnaires(manager);
            EADBuilder builder = SceneBuilder.Get<EADBuilder>(list, "_eadBuilder");

            SceneBuilder.Get<Button>(list, "_createButton").onClick.Invoke();
            FrameLoop.Run(2);
            // Creating a new questionnaire shows the builder and hides the questionnaires page
            // (SelectionPages[2]).
            Assert.True(builder.gameObject.activeSelf && !manager.SelectionPages[2].activeSelf);
            SceneBuilder.Get<TMP_InputField>(builder, "_titleInput").text = "Check-in";
            EADBuilderQuestionItem first = Questions(builder).Single();
            first.SetQuestionUI("How did you sleep?");
            // Picking "Choice" selects the "select" type. QuestionTypes gives it a widget whose
            // two option rows are filled next.
            ChooseType(first, "Choice");
            EADBuilderQuestionSelectOption[] options = first.GetComponentsInChildren<EADBuilderQuestionSelectOption>();
            options[0].SetValue("Well");
            options[1].SetValue("Badly");
            // Questions start optional; one click on the switch makes this question mandatory, and
            // it is saved with IsOptional False.
            ClickMandatory(first);
            Assert.Equal("Mandatory", SceneBuilder.Text(first, "_mandatoryLabel"));

            SceneBuilder.Get<Button>(SceneBuilder.Get<EADBuilderSection>(SceneBuilder.Get<EADBuilderPageManager>(builder, "_eadBuilderPageManager"), "_eadBuilderSection"), "_addQuestion").onClick.Invoke();
            EADBuilderQuestionItem second = Questions(builder)[1];
            second.SetQuestionUI("Hours of sleep");
            ChooseType(second, "Number");
            EADBuilderQuestionNumber number = second.GetComponentInChildren<EADBuilderQuestionNumber>(true);
            number.SetMinimum("0");
            number.SetMaximum("12");
            // Questions are numbered in page order, so the added question is Q2.
            Assert.Equal("Q2", SceneBuilder.Text(second, "_numberLabel"));

            EADBuilderPageManager pages = SceneBuilder.Get<EADBuilderPageManager>(builder, "_eadBuilderPageManager");
            SceneBuilder.Get<Button>(pages, "_addPage").onClick.Invoke();
            // Adding a page switches the section to the new page. Questions then finds only that
            // page's starting question.
            FrameLoop.Run(3);
            EADBuilderPage page2 = pages.GetComponentsInChildren<EADBuilderPage>()[1];
            Assert.Equal("Page 2", SceneBuilder.Text(page2, "_label"));
            SceneBuilder.Get<Button>(page2, "_settings").onClick.Invoke();
            PopupCreateEditEADItem pagePopup = SceneBuilder.Get<PopupCreateEditEADItem>(pages, "_popupCreateEditEADItem");
            // The page name is trimmed, so " Mood " becomes "Mood".
            SceneBuilder.Get<TMP_InputField>(pagePopup, "_nameInput").text = " Mood ";
            pagePopup.SubmitButton.onClick.Invoke();
            Assert.Equal("Mood", SceneBuilder.Text(page2, "_label"));
            EADBuilderQuestionItem mood = Questions(builder).Single();
            mood.SetQuestionUI("How do you feel?");
            ChooseType(mood, "Scale");
            EADBuilderQuestionRangeInt scale = mood.GetComponentInChildren<EADBuilderQuestionRangeInt>(true);
            // Only the maximum is set, so the stored minimum "0" is the scale's own default.
            scale.SetMaximum(5);
            scale.SetMinimumLabel("Low");
            scale.SetMaximumLabel("High");

            SceneBuilder.Get<Button>(builder, "_save").onClick.Invoke();
            RunUntilIdle();

            Assert.Equal("The questionnaire has been saved.", NotificationsManager.Notifications.Last().Message);
            StoredEAD saved = Server.Store.EADs.Single(e => e.Item.Title.en == "Check-in");
            // The first page is saved with an empty title; "Page 1" was only its placeholder
            // label.
            Assert.Equal(new[] { "", "Mood" }, saved.Item.Items.Select(p => p.Title.en).ToArray());
            EADQuestion[] page1 = saved.Item.Items[0].Items[0].Items.ToArray();
            // Each question is flattened to title, stored type, IsOptional, and either the option
            // texts or min-max. The Choice question becomes "select" with its options in order;
            // the Number question becomes "number" with 0-12.
            Assert.Equal(new[] { "How did you sleep?|select|False|Well,Badly", "Hours of sleep|number|False|0-12" },
                page1.Select(q => q.Title.en + "|" + q.AnswerTemplateKey.Type + "|" + q.IsOptional + "|" + (q.AnswerTemplateKey.Type == "select"
                    ? string.Join(",", q.AnswerTemplateKey.Items.Select(i => i.Text.en)) : q.AnswerTemplateKey.Min + "-" + q.AnswerTemplateKey.Max)).ToArray());
            EADQuestion feel = saved.Item.Items[1].Items[0].Items.Single();
            // The two scale labels are stored together in TitleSecondary, joined by a comma.
            Assert.Equal(new[] { "rangeint", "0", "5", "Low,High" }, new[] { feel.AnswerTemplateKey.Type, feel.AnswerTemplateKey.Min, feel.AnswerTemplateKey.Max, feel.TitleSecondary.en });
            // Every saved question gets a non-empty instance id.
            Assert.True(page1.All(q => !string.IsNullOrEmpty(q.Instance)));

            Assert.False(builder.gameObject.activeSelf);
            Assert.True(manager.SelectionPages[2].activeSelf);
            Assert.Contains("Check-in", QuestionnaireTitles(list));
            Assert.True(manager.OrgEADs.Values.Any(e => e.Title.en == "Check-in"));
            AssertNoExceptions();
        }

        /// <summary>
        /// Moves a page to the right and edits the question it shows. The edit must land on the
        /// moved page's own question, and the pages must be saved in the new order.
        /// </summary>
        [Fact]
        public void J54_AMovedPageKeepsItsOwnQuestionsWhenEdited()
        {
            AddQuestionnaire("ead-intake", "Intake", "2025-04-01T09:00:00", ("Sleep", "Hours slept?"), ("Mood", "How do you feel?"));
            ProgramCreationManager manager = OpenProgramsPage();
            QuestionnaireList list = OpenQuestionnaires(manager);
            EADBuilder builder = SceneBuilder.Get<EADBuilder>(list, "_eadBuilder");
            EADBuilderPageManager pages = SceneBuilder.Get<EADBuilderPageManager>(builder, "_eadBuilderPageManager");

            SceneBuilder.Get<Button>(QuestionnaireRowOf(list, "Intake"), "_settings").onClick.Invoke();
            FrameLoop.Run(2);
            Assert.Equal("Intake", SceneBuilder.Get<TMP_InputField>(builder, "_titleInput").text);
            Assert.Equal(new[] { "Sleep", "Mood" }, pages.GetComponentsInChildren<EADBuilderPage>().Select(p => SceneBuilder.Text(p, "_label")).ToArray());
            Assert.Equal("Hours slept?", SceneBuilder.Text(Questions(builder).Single(), "_titleLabel"));

            SceneBuilder.Get<Button>(pages.GetComponentsInChildren<EADBuilderPage>()[0], "_moveRight").onClick.Invoke();
            Assert.Equal(new[] { "Mood", "Sleep" }, pages.GetComponentsInChildren<EADBuilderPage>().Select(p => SceneBuilder.Text(p, "_label")).ToArray());
            // After the move the section still shows the Sleep page, now second, so this edit
            // belongs to Sleep's question.
            Questions(builder).Single().SetQuestionUI("Hours slept last night?");
            SceneBuilder.Get<Button>(builder, "_save").onClick.Invoke();
            RunUntilIdle();

            EADItem[] saved = Server.Store.FindEAD("ead-intake").Item.Items.ToArray();
            Assert.Equal(new[] { "Mood|How do you feel?", "Sleep|Hours slept last night?" }, saved.Select(p => p.Title.en + "|" + p.Items[0].Items[0].Title.en).ToArray());
            AssertNoExceptions();
        }

        /// <summary>
        /// A new questionnaire cannot be deleted and is refused for an empty question and then for
        /// a bad title. An existing one is deleted from inside the builder.
        /// </summary>
        [Fact]
        public void J54_TheBuilderRefusesEmptyQuestionsAndABadTitleAndDeletesAQuestionnaire()
        {
            AddQuestionnaire("ead-intake", "Intake", "2025-04-01T09:00:00", ("Sleep", "Hours slept?"));
            ProgramCreationManager manager = OpenProgramsPage();
            QuestionnaireList list = OpenQuestionnaires(manager);
            EADBuilder builder = SceneBuilder.Get<EADBuilder>(list, "_eadBuilder");

            SceneBuilder.Get<Button>(list, "_createButton").onClick.Invoke();
            FrameLoop.Run(2);
            // Delete is hidden for a questionnaire that has not been saved yet.
            Assert.False(SceneBuilder.Get<Button>(builder, "_delete").gameObject.activeSelf);
            SceneBuilder.Get<TMP_InputField>(builder, "_titleInput").text = "Exit";
            SceneBuilder.Get<Button>(builder, "_save").onClick.Invoke();
            // Empty questions are listed in a confirmation popup as page label and question
            // number.
            Assert.Equal("Questions cannot be empty:\nPage 1 (Q1)", manager.PopupConfirm.MessageText.text);
            Questions(builder).Single().SetQuestionUI("Anything to add?");
            SceneBuilder.Get<TMP_InputField>(builder, "_titleInput").text = "Exit.Survey";
            SceneBuilder.Get<Button>(builder, "_save").onClick.Invoke();
            Assert.Equal("The name should not be empty or contain any symbol.", NotificationsManager.Notifications.Last().Message);
            Assert.True(builder.gameObject.activeSelf);
            // Closing the builder after the refusals stores nothing.
            SceneBuilder.Get<Button>(builder, "_close").onClick.Invoke();
            Assert.DoesNotContain(Server.Store.EADs, e => e.Item.Title.en.StartsWith("Exit"));

            SceneBuilder.Get<Button>(QuestionnaireRowOf(list, "Intake"), "_settings").onClick.Invoke();
            FrameLoop.Run(2);
            SceneBuilder.Get<Button>(builder, "_delete").onClick.Invoke();
            Assert.Equal("ARE YOU SURE YOU WANT TO DELETE THIS QUESTIONNAIRE?", manager.PopupConfirm.MessageText.text);
            manager.PopupConfirm.SubmitButton.onClick.Invoke();
            RunUntilIdle();
            Assert.Equal("The questionnaire has been deleted.", NotificationsManager.Notifications.Last().Message);
            Assert.Null(Server.Store.FindEAD("ead-intake"));
            Assert.DoesNotContain("Intake", QuestionnaireTitles(list));
            Assert.False(builder.gameObject.activeSelf);
            AssertNoExceptions();
        }

        /// <summary>
        /// Checks the Number and Scale settings: min and max stay in order, non-numbers are
        /// dropped, and switching to Text clears both.
        /// </summary>
        [Fact]
        public void J54_TheNumberAndScaleSettingsKeepMinimumBelowMaximum()
        {
            ProgramCreationManager manager = OpenProgramsPage();
            QuestionnaireList list = OpenQuestionnaires(manager);
            EADBuilder builder = SceneBuilder.Get<EADBuilder>(list, "_eadBuilder");
            SceneBuilder.Get<Button>(list, "_createButton").onClick.Invoke();
            FrameLoop.Run(2);
            EADBuilderQuestionItem question = Questions(builder).Single();
            // data is the builder's model for the only question. It is read after each widget
            // change to see what the widget wrote.
            EADQuestion data = builder.EADItems[0].Items[0].Items[0];

            ChooseType(question, "Number");
            EADBuilderQuestionNumber number = question.GetComponentInChildren<EADBuilderQuestionNumber>(true);
            // Setting the minimum equal to the maximum of 5 pushes the maximum up to 6.
            number.SetMaximum("5");
            number.SetMinimum("5");
            Assert.Equal(new[] { "5", "6" }, new[] { data.AnswerTemplateKey.Min, data.AnswerTemplateKey.Max });
            // Text that does not parse as a number clears the minimum to null.
            number.SetMinimum("abc");
            Assert.Null(data.AnswerTemplateKey.Min);
            number.SetMaximum("-2");
            // A minimum of -2.5 against a maximum of -2 is stored as -3, with the maximum left at
            // -2.
            number.SetMinimum("-2.5");
            Assert.Equal(new[] { "-3", "-2" }, new[] { data.AnswerTemplateKey.Min, data.AnswerTemplateKey.Max });

            ChooseType(question, "Scale");
            EADBuilderQuestionRangeInt scale = question.GetComponentInChildren<EADBuilderQuestionRangeInt>(true);
            // Clicks every active option of both Scale dropdowns in turn. Each choice must be
            // stored and must still leave Min below Max.
            foreach (string field in new[] { "_minimumDropdown", "_maximumDropdown" })
            {
                foreach (DropdownActionItem option in SceneBuilder.Get<DropdownAction>(scale, field).GetComponentsInChildren<DropdownActionItem>(true).Where(o => o.gameObject.activeSelf))
                {
                    option.GetComponentInChildren<Button>(true).onClick.Invoke();
                    Assert.Equal(SceneBuilder.Text(option, "_text"), field == "_minimumDropdown" ? data.AnswerTemplateKey.Min : data.AnswerTemplateKey.Max);
                    Assert.True(int.Parse(data.AnswerTemplateKey.Min) < int.Parse(data.AnswerTemplateKey.Max));
                }
            }

            // Switching to Text clears both bounds to null.
            ChooseType(question, "Text");
            Assert.Null(data.AnswerTemplateKey.Min);
            Assert.Null(data.AnswerTemplateKey.Max);
            AssertNoExceptions();
        }

        /// <summary>
        /// Opens the shared questionnaire builder from the program wizard's questionnaire pill,
        /// saves and then deletes the questionnaire, and checks that only the session slot holding
        /// it changes.
        /// </summary>
        [Fact]
        public void J54_AQuestionnaireSavedOrDeletedFromTheProgramBuilderOnlyChangesTheSessionsThatUseIt()
        {
            AddQuestionnaire("ead-intake", "Intake", "2025-04-01T09:00:00", ("Sleep", "Hours slept?"));
            ProgramCreationManager manager = OpenProgramsPage();
            // The builder is made before the wizard opens, because the pill's settings button
            // opens the same builder the library uses.
            EADBuilder builder = UseEADBuilder(manager);
            manager.CreateProgram();
            ProgramManager.SessionGroup core1 = PhaseSlots(manager.ProgramPhaseManager)[1].GetComponentsInChildren<ProgramManager.SessionGroup>()[0];
            Drag(Pill(manager.ProgramCustomQuestionnaireList, "Intake"), SceneBuilder.Get<QuestionnaireSlot>(core1, "_questionnaireSlotPost"));
            // Lists each session group's pre and post questionnaire ids as "pre/post", in phase
            // and group order. An empty side leaves the slash alone, so "/ead-intake" has no pre
            // questionnaire.
            Func<string[]> slots = () => PhaseManager.Data.PhaseDict.Values.SelectMany(p => p.SessionGroupDict.Values).Select(g => g.sEADIdPre + "/" + g.sEADIdPost).ToArray();
            Assert.Equal(new[] { "ead-wellbeing/", "/ead-intake", "/ead-wellbeing" }, slots());

            // The pill's settings button hides the wizard and opens the builder. Saving there
            // brings the wizard back with every slot as it was.
            SceneBuilder.Get<Button>(Pill(manager.ProgramCustomQuestionnaireList, "Intake"), "_settingsButton").onClick.Invoke();
            FrameLoop.Run(2);
            Assert.True(builder.gameObject.activeSelf && !manager.CreateProgramWrapper.activeSelf);
            Questions(builder).Single().SetQuestionUI("Hours slept last night?");
            SceneBuilder.Get<Button>(builder, "_save").onClick.Invoke();
            RunUntilIdle();
            Assert.True(manager.CreateProgramWrapper.activeSelf);
            Assert.Equal("Hours slept last night?", Server.Store.FindEAD("ead-intake").Item.Items[0].Items[0].Items[0].Title.en);
            Assert.Equal(new[] { "ead-wellbeing/", "/ead-intake", "/ead-wellbeing" }, slots());

            SceneBuilder.Get<Button>(Pill(manager.ProgramCustomQuestionnaireList, "Intake"), "_settingsButton").onClick.Invoke();
            FrameLoop.Run(2);
            // Deleting the questionnaire clears only the slot that held it, so its string becomes
            // "/". The other slots stay, and its pill leaves the custom list.
            SceneBuilder.Get<Button>(builder, "_delete").onClick.Invoke();
            manager.PopupConfirm.SubmitButton.onClick.Invoke();
            RunUntilIdle();
            Assert.Null(Server.Store.FindEAD("ead-intake"));
            Assert.Equal(new[] { "ead-wellbeing/", "/", "/ead-wellbeing" }, slots());
            Assert.Empty(manager.ProgramCustomQuestionnaireList.GetComponentsInChildren<Pill>());
            AssertNoExceptions();
        }

        /// <summary>
        /// Walks the additive preview scene forward and back through two pages. An answer survives
        /// going back, and the final button unloads the scene.
        /// </summary>
        [Fact]
        public void J55_APreviewWalksTheQuestionnairePagesAndCloses()
        {
            AddQuestionnaire("ead-intake", "Intake", "2025-04-01T09:00:00", ("Sleep", "Hours slept?"), ("Mood", "How do you feel?"));
            ProgramCreationManager manager = OpenProgramsPage();
            QuestionnaireList list = OpenQuestionnaires(manager);
            SceneBuilder.Get<Button>(QuestionnaireRowOf(list, "Intake"), "_previewButton").onClick.Invoke();
            // Waits until the additive scene reports that it is loaded, then builds its preview
            // screen.
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetSceneByName("Scenes/QuestionnairePreview").isLoaded, 5));
            EadPreview preview = OpenQuestionnairePreview();

            Assert.Equal(new[] { "Sleep", "Next" }, new[] { SceneBuilder.Text(preview, "_headerText"), SceneBuilder.Text(preview, "_nextPageButtonText") });
            Assert.False(SceneBuilder.Get<Button>(preview, "_previousPageArrowBtn").gameObject.activeSelf);
            Assert.True(SceneBuilder.Get<Button>(preview, "_skipButton").gameObject.activeSelf);
            // One step circle is made for each page of the questionnaire.
            Assert.Equal(2, SceneBuilder.Get<Transform>(preview, "_stepNavigator").childCount);
            EADQuestionText answer = preview.GetComponentInChildren<EADQuestionText>();
            // A mandatory question's title ends with an asterisk inside colour markup.
            Assert.Equal("Hours slept?<color=#D23C3C>*</color>", SceneBuilder.Text(answer, "_titleUI"));
            SceneBuilder.Get<TMP_InputField>(answer, "_answer").text = "Seven";

            SceneBuilder.Get<Button>(preview, "_nextPageButton").onClick.Invoke();
            FrameLoop.Run(2);
            // On the last page the next button reads "End Preview", the next arrow is hidden and
            // the previous arrow is shown.
            Assert.Equal(new[] { "Mood", "End Preview" }, new[] { SceneBuilder.Text(preview, "_headerText"), SceneBuilder.Text(preview, "_nextPageButtonText") });
            Assert.False(SceneBuilder.Get<Button>(preview, "_nextPageArrowBtn").gameObject.activeSelf);
            Assert.True(SceneBuilder.Get<Button>(preview, "_previousPageArrowBtn").gameObject.activeSelf);

            SceneBuilder.Get<Button>(preview, "_previousPageArrowBtn").onClick.Invoke();
            FrameLoop.Run(2);
            Assert.Equal("Sleep", SceneBuilder.Text(preview, "_headerText"));
            // Going back to the first page shows the answer typed there.
            Assert.Equal("Seven", SceneBuilder.Get<TMP_InputField>(preview.GetComponentInChildren<EADQuestionText>(), "_answer").text);

            SceneBuilder.Get<Button>(preview, "_nextPageButton").onClick.Invoke();
            // The second click is the one on the last page, and it ends the preview. The loader
            // shows until the scene is unloaded two frames later.
            SceneBuilder.Get<Button>(preview, "_nextPageButton").onClick.Invoke();
            Assert.True(SceneBuilder.Get<GameObject>(preview, "_loader").activeSelf);
            FrameLoop.Run(2);
            Assert.False(SceneManager.GetSceneByName("Scenes/QuestionnairePreview").isLoaded);
            Assert.True(manager.SelectionPages[2].activeSelf);
            AssertNoExceptions();
        }

        /// <summary>
        /// Builds one widget for each answer type, checks which ones start invalid, answers them
        /// all, and checks that a second section prefilled from those answers gives back the same
        /// strings.
        /// </summary>
        [Fact]
        public void J56_EachAnswerTypeIsCheckedAnsweredAndPrefilled()
        {
            // The answer widgets are run as an ordinary user.
            Login("user@example.com");
            EADSubItem questions = AllAnswerTypes();
            EADSection section = Section(questions);
            System.Collections.Generic.List<EADQuestionWidget> widgets = section.QuestionWidgets;

            // The section makes one widget for each question, in question order, so widget i
            // answers question i.
            Assert.Equal(questions.Items.Count, widgets.Count);
            Assert.Equal("Any comments?", SceneBuilder.Text(widgets[11], "_titleUI"));
            Assert.Equal("Hours slept?<color=#D23C3C>*</color>", SceneBuilder.Text(widgets[1], "_titleUI"));
            // Keeps the questions whose widget fails validation while empty, skipping optional
            // ones left blank. The six listed types start invalid; the others are valid before any
            // answer.
            Assert.Equal(new[] { "text", "boolean", "date", "rangedate", "rangeint", "select" }, questions.Items
                .Where((q, i) => !(widgets[i].IsOptional && string.IsNullOrWhiteSpace(widgets[i].GetAnswer())) && !widgets[i].IsInputValid())
                .Select(q => q.AnswerTemplateKey.Type).ToArray());
            // The empty yes/no widget shows "Select an option" as its error.
            Assert.Equal("Select an option", SceneBuilder.Text(widgets[2], "_errorMessageUI"));

            ((EADQuestionText)widgets[0]).SetValue("  Slept well  ");
            // Text set on the input field is only read after UpdateValue, which the next line
            // calls.
            SceneBuilder.Get<TMP_InputField>(widgets[1], "_answer").text = "7";
            widgets[1].UpdateValue();
            Click(SceneBuilder.Get<EADQuestionSelectSimpleOption>(widgets[2], "_optionTrue"));
            ((EADQuestionDate)widgets[3]).SetValue("2/14/2025");
            ((EADQuestionRangeDate)widgets[4]).SetValue("2/1/2025");
            ((EADQuestionRangeDate)widgets[4]).SetValue2("2/14/2025");
            SceneBuilder.Get<Slider>(widgets[5], "_slider").value = 6;
            widgets[5].UpdateValue();
            Click(widgets[6].GetComponentsInChildren<EADQuestionSelectSimpleOption>()[2]);
            widgets[7].GetComponentsInChildren<EADQuestionRangeSelectOption>()[1].GetComponent<Button>().onClick.Invoke();
            Click(widgets[8].GetComponentsInChildren<EADQuestionSelectSimpleOption>()[1]);
            foreach (int i in new[] { 0, 2 })
            {
                SceneBuilder.Get<Button>(widgets[9].GetComponentsInChildren<EADQuestionSelectMultiOption>()[i], "_button").onClick.Invoke();
            }
            ((EADQuestionList)widgets[10]).SetValue(1);
            ((EADQuestionText)widgets[11]).SetValue("None");

            string[] answers = widgets.Select(w => w.GetAnswer()).ToArray();
            // The widgets answer in order: the text trimmed, the number, the yes option as "1",
            // dates month-first with two-digit month and day, the date range joined by a comma,
            // the slider value, the chosen options of the scale, range-select and choice widgets,
            // the multi-choice indices joined by a comma, the list index, and the optional text.
            Assert.Equal(new[] { "Slept well", "7", "1", "02/14/2025", "02/01/2025,02/14/2025", "6", "2", "2", "1", "0,2", "1", "None" }, answers);
            Assert.True(widgets.All(w => w.IsInputValid()));
            // A valid answer clears the yes/no widget's error text.
            Assert.Equal("", SceneBuilder.Text(widgets[2], "_errorMessageUI"));

            EADSection prefilled = Section(questions);
            // Keys are the question instance ids. AllAnswerTypes builds them from the type, which
            // differs for each question, so ToDictionary finds no duplicate keys.
            System.Collections.Generic.Dictionary<string, string> saved = questions.Items.Select((q, i) => (q.Instance, answers[i])).ToDictionary(a => a.Instance, a => a.Item2);
            foreach (EADQuestionWidget widget in prefilled.QuestionWidgets)
            {
                widget.AutocompleteAnswer(saved);
            }
            Assert.Equal(answers, prefilled.QuestionWidgets.Select(w => w.GetAnswer()).ToArray());
            AssertNoExceptions();
        }

        /// <summary>
        /// The number widget is clamped to its bounds, text is cut to its maximum length, a
        /// day-first date is refused, and saved answers that match no option are ignored.
        /// </summary>
        [Fact]
        public void J56_NumbersAndTextsAreKeptInBoundsAndStaleSavedAnswersAreIgnored()
        {
            Login("user@example.com");
            EADSubItem questions = AllAnswerTypes();
            System.Collections.Generic.List<EADQuestionWidget> widgets = Section(questions).QuestionWidgets;

            EADQuestionNumber hours = (EADQuestionNumber)widgets[1];
            // The number starts at its minimum of 0, so decrease is disabled.
            Assert.Equal("0", hours.GetAnswer());
            Assert.False(SceneBuilder.Get<Button>(hours, "_decreaseBtn").interactable);
            SceneBuilder.Get<TMP_InputField>(hours, "_answer").text = "20";
            hours.UpdateValue();
            // Twenty is over the maximum of 12, so it is clamped to 12 and increase is disabled.
            // One decrease then gives 11.
            Assert.Equal("12", hours.GetAnswer());
            Assert.False(SceneBuilder.Get<Button>(hours, "_increaseBtn").interactable);
            hours.DecreaseValue();
            Assert.Equal("11", hours.GetAnswer());

            ((EADQuestionText)widgets[0]).SetValue("A very long answer");
            // The text question's Max of "10" limits answers to ten characters.
            Assert.Equal("A very lon", widgets[0].GetAnswer());
            ((EADQuestionDate)widgets[3]).SetValue("14/02/2025");
            // A day-first date does not parse month-first, so the answer stays empty and the
            // widget's error gives a format example.
            Assert.Equal("", widgets[3].GetAnswer());
            Assert.False(widgets[3].IsInputValid());
            Assert.StartsWith("Select a date (e.g. ", SceneBuilder.Text(widgets[3], "_errorMessageUI"));

            // Every question gets the saved answer "9".
            System.Collections.Generic.Dictionary<string, string> stale = questions.Items.ToDictionary(q => q.Instance, q => "9");
            foreach (EADQuestionWidget widget in widgets)
            {
                widget.AutocompleteAnswer(stale);
            }
            // The select, choice and multi-choice widgets have no option that "9" matches, so they
            // ignore it and stay empty.
            Assert.Equal(new[] { "", "", "" }, new[] { widgets[6].GetAnswer(), widgets[8].GetAnswer(), widgets[9].GetAnswer() });
            // The number widget accepts 9 because it lies within 0 to 12.
            Assert.Equal("9", widgets[1].GetAnswer());
            AssertNoExceptions();
        }

        /// <summary>
        /// Opens the date widget's calendar empty and then with a value set, moves to the next
        /// month, picks a day and confirms.
        /// </summary>
        [Fact]
        public void J57_ADateFieldIsFilledFromTheCalendar()
        {
            Login("user@example.com");
            EADQuestionDate date = (EADQuestionDate)Section(AllAnswerTypes()).QuestionWidgets[3];
            Transform canvas = date.GetComponentInParent<Canvas>().transform;

            date.ShowCalendar();
            CalendarPopup calendar = canvas.GetComponentInChildren<CalendarPopup>();
            // With no value set, the calendar opens on the current month, and confirm stays
            // disabled until a day is picked.
            Assert.Equal(DateTime.Now.ToString("MMMM yyyy"), SceneBuilder.Text(calendar, "_monthYearUI"));
            Assert.False(SceneBuilder.Get<Button>(calendar, "_confirm").interactable);
            UnityEngine.Object.Destroy(calendar.gameObject);
            // Destroy takes effect at the end of the frame. The frame run here keeps the next
            // GetComponentInChildren from finding the old popup.
            FrameLoop.Run(1);

            date.SetValue("02/14/2025");
            date.ShowCalendar();
            calendar = canvas.GetComponentInChildren<CalendarPopup>();
            Button[] days = SceneBuilder.Get<Button[]>(calendar, "_dayButtons");
            Assert.Equal("February 2025", SceneBuilder.Text(calendar, "_monthYearUI"));
            // The first week is padded with the last six days of the month before, so the first of
            // the month is in the seventh cell.
            Assert.Equal(new[] { "26", "27", "28", "29", "30", "31", "1" }, days.Take(7).Select(d => d.GetComponentInChildren<TMP_Text>().text).ToArray());
            Assert.True(SceneBuilder.Get<Button>(calendar, "_confirm").interactable);
            // The set day is highlighted. With six padding cells, day fourteen sits at index 6 +
            // 13 = 19.
            Assert.Equal(new Color(1f, 0.65882355f, 0f), days[19].colors.normalColor);

            calendar.NextMonth();
            Assert.Equal("March 2025", SceneBuilder.Text(calendar, "_monthYearUI"));
            // The next month's first week is padded with the end of the month before, and none of
            // those days is "3". First therefore finds the third of the new month.
            days.First(d => d.GetComponentInChildren<TMP_Text>().text == "3").onClick.Invoke();
            calendar.ConfirmSelection();
            FrameLoop.Run(1);
            // Confirming writes the picked day into the answer, month-first, and one frame later
            // the popup is gone.
            Assert.Equal("03/03/2025", date.GetAnswer());
            Assert.Null(canvas.GetComponentInChildren<CalendarPopup>());
            AssertNoExceptions();
        }

        // ---- building the screens as the organisation dashboard scene holds them ----

        private Transform _prefabs;

        /// <summary>
        /// Logs in as the organisation's admin (an advanced admin) and opens the Programs page.
        /// </summary>
        private ProgramCreationManager OpenProgramsPage(string email = "admin@example.com", bool advancedAdmin = true)
        {
            // AdvancedAdmin is set on the stored user before Login, so the login reply carries it.
            // The set happens under the store's lock, like every store change here.
            lock (Server.Store.Lock)
            {
                Server.Store.FindUserByEmail(email).AdvancedAdmin = advancedAdmin;
            }
            Login(email);
            // The setup lambda wires the manager's tab lists, pages, pill prefabs, slots,
            // sub-screens and popups. RunUntilIdle after it then lets the catalogue load.
            ProgramCreationManager manager = SceneBuilder.Screen<ProgramCreationManager>(m =>
            {
                // The selection page has three tabs and three pages: programs, session modes
                // (SelectionPages[1]) and questionnaires (SelectionPages[2]), which the Open...
                // helpers use by index.
                m.SelectionPageTabs.Tabs = Tabs(m.SelectionPageTabs.transform, 3);
                m.SelectionPages = Objects(m.transform, "SelectionPage", 3);
                m.ProgramWizard.Tabs = Objects(m.CreateProgramWrapper.transform, "WizardTab", 2);
                m.ProgramSessionQuestionnaireTabs.Tabs = Tabs(m.ProgramSessionQuestionnaireTabs.transform, 2);
                m.ProgramSessionQuestionnairePages = Objects(m.CreateProgramWrapper.transform, "SessionQuestionnairePage", 2);
                // The create buttons for a new session and a new questionnaire are moved into the
                // custom lists, beside the custom pills.
                m.CreateNewSessionButton.transform.SetParent(m.ProgramCustomSessionList, false);
                m.CreateQuestionnaire.transform.SetParent(m.ProgramCustomQuestionnaireList, false);
                m.SessionPillPrefab = Prefab<Pill>().gameObject;
                m.QuestionnairePillPrefab = Prefab<Pill>().gameObject;
                // The wizard's all-pre and all-post slots become questionnaire slots. J44 drops a
                // questionnaire on the all-pre one.
                QuestionnaireSlotOf(m.QuestionnaireAllSlotPre, QuestionnaireSlotType.Pre);
                QuestionnaireSlotOf(m.QuestionnaireAllSlotPost, QuestionnaireSlotType.Post);
                BuildProgramList(m.ProgramList);
                BuildPurposesGrid(m.PurposesGrid);
                BuildPhaseManager(m.ProgramPhaseManager);
                BuildPhaseManager(m.PreviewPhaseManager);
                m.CategoryDropdown.options.AddRange(new[] { "Program", "Assessment", "Add-On" }.Select(o => new TMP_Dropdown.OptionData(o)));
                SceneBuilder.Screen<ProgramVisibilityItem>(null, SceneBuilder.Get<Transform>(m.PopupTrainerProgramVisibility, "_content"));
                SceneBuilder.Get<Button>(m.PopupEditProgram, "_editButton").gameObject.AddComponent<HoverStyling>();
                // All four popups start hidden, so each test can check that a popup opens when it
                // should.
                foreach (PopupManager popup in new PopupManager[] { m.PopupConfirm, m.PopupTrainerProgramVisibility, m.PopupEditProgram, m.PopupDeleteProgramError })
                {
                    popup.gameObject.SetActive(false);
                }
                m.SessionList.gameObject.SetActive(false);
                m.SessionCreate.gameObject.SetActive(false);
                m.EADBuilder.gameObject.SetActive(false);
                m.PopupsParent.SetActive(false);
                SceneBuilder.SerializedDefaults(m.gameObject);
                foreach (DropSlot slot in m.GetComponentsInChildren<DropSlot>(true).Concat(_prefabs.GetComponentsInChildren<DropSlot>(true)))
                {
                    SceneBuilder.Get<GameObject>(slot, "_hoverImage").SetActive(false);
                }
            });
            RunUntilIdle();
            // The drag layer is built after the page, because the pills' drag handlers need
            // PillDragged and a main camera to exist.
            DragLayer();
            return manager;
        }

        /// <summary>
        /// Wires the program list's headers, row template, archive toggle, header arrow animation
        /// and the page tab selector with its user table.
        /// </summary>
        private void BuildProgramList(ProgramList list)
        {
            SceneBuilder.Set(list, "_tableHeaderTitle", Header(list.transform, "Title"));
            SceneBuilder.Set(list, "_tableHeaderUser", Header(list.transform, "User"));
            SceneBuilder.Set(list, "_tableHeaderType", Header(list.transform, "Type"));
            SceneBuilder.Screen<ProgramRow>(null, SceneBuilder.Get<Transform>(list, "_programRowContainer"));
            ToggleHoverStyling archive = SceneBuilder.Get<ToggleHoverStyling>(list, "_archiveToggle");
            // Without a toggle group, turning the archive toggle on and off is left to the list
            // alone.
            archive.group = null;
            SceneBuilder.Get<PlayUIAnimation>(list, "_arrowAnimation").gameObject.AddComponent<Animation>();
            archive.isOn = false;
            TabSelector pages = SceneBuilder.Get<TabSelector>(list, "PagesTabSelector");
            // The dashboard tabs are named in order, so tab 0 is Organization and tab 3 is
            // Programs, where the list starts.
            pages.TabGameObjects = new[] { "Organization", "Stats", "Home", "Programs" }.Select(n => SceneBuilder.Child<RectTransform>(pages.transform, n).gameObject).ToArray();
            pages.CurrentTab = 3;
            OrgTableSelector tables = SceneBuilder.Get<OrgTableSelector>(list, "OrgTableSelector");
            // The user table is built under the Organization tab, pointing at the shared managers
            // through UseSingletons, so the used-by filter in J43 reaches it.
            TableUsers users = SceneBuilder.Screen<TableUsers>(t => UseSingletons(t), pages.TabGameObjects[0].transform);
            SceneBuilder.Set(tables, "_tableUsers", users);
            // A text child in the used-by popup container gives each listed user a label, which
            // J43 reads from child 0.
            SceneBuilder.Child<TextMeshProUGUI>(SceneBuilder.Get<Transform>(list, "_usedByPopupListContainer"), "UserName");
        }

        /// <summary>
        /// ProgramList.TableHeader is a nonpublic nested type, so the header is created and filled
        /// through reflection. Its Button and Arrow come from children named after the header, such
        /// as "TitleHeader" and "TitleArrow".
        /// </summary>
        private static object Header(Transform parent, string name)
        {
            Type type = typeof(ProgramList).GetNestedType("TableHeader", System.Reflection.BindingFlags.NonPublic);
            object header = Activator.CreateInstance(type);
            type.GetField("Button").SetValue(header, SceneBuilder.Child<Button>(parent, name + "Header"));
            type.GetField("Arrow").SetValue(header, SceneBuilder.Child<RectTransform>(parent, name + "Arrow"));
            return header;
        }

        /// <summary>
        /// A toggle group with allowSwitchOff false keeps exactly one purpose on once one is
        /// picked. The template toggle has Title, Description and InputField children; Purpose()
        /// finds options by Title, and the Other option's text goes in the InputField.
        /// </summary>
        private static void BuildPurposesGrid(CheckboxesGrid grid)
        {
            ToggleGroup group = grid.gameObject.AddComponent<ToggleGroup>();
            group.allowSwitchOff = false;
            GameObject template = new GameObject("Purpose", typeof(RectTransform));
            template.transform.SetParent(grid.OptionContainer, false);
            Toggle toggle = template.AddComponent<Toggle>();
            toggle.group = group;
            SceneBuilder.Child<TextMeshProUGUI>(template.transform, "Title");
            SceneBuilder.Child<TextMeshProUGUI>(template.transform, "Description");
            SceneBuilder.Child<TMP_InputField>(template.transform, "InputField");
        }

        /// <summary>
        /// Nests the templates that the phase manager copies: a phase slot holding session groups,
        /// and each group holding three option slots plus one pre and one post questionnaire slot.
        /// Both the wizard and the preview use the same structure.
        /// </summary>
        private void BuildPhaseManager(PhaseManager phases)
        {
            SceneBuilder.Set(phases, "_phaseSlotPrefab", Prefab<PhaseSlot>(slot =>
            {
                SceneBuilder.Set(slot, "_SessionGroupPrefab", Prefab<ProgramManager.SessionGroup>(group =>
                {
                    SceneBuilder.Set(group, "_optionSlots", Enumerable.Range(0, 3)
                        .Select(i => SceneBuilder.Screen<OptionSlot>(null, group.transform)).ToArray());
                    QuestionnaireSlotOf(SceneBuilder.Get<QuestionnaireSlot>(group, "_questionnaireSlotPre"), QuestionnaireSlotType.Pre);
                    QuestionnaireSlotOf(SceneBuilder.Get<QuestionnaireSlot>(group, "_questionnaireSlotPost"), QuestionnaireSlotType.Post);
                }).gameObject);
            }).gameObject);
            // The phase popup is given the outline and label its name input and submit button use,
            // and it starts hidden until add or edit opens it.
            PopupCreateEditPhase popup = SceneBuilder.Get<PopupCreateEditPhase>(phases, "_createEditPhasePopup");
            popup.NameInput.gameObject.AddComponent<CustomOutline>();
            SceneBuilder.Child<TextMeshProUGUI>(popup.SubmitButton.transform, "Label");
            popup.gameObject.SetActive(false);
        }

        /// <summary>
        /// The dashboard's drag layer: the pill that follows the pointer, over the main camera.
        /// </summary>
        private static void DragLayer()
        {
            // The camera is tagged MainCamera so Camera.main finds it. The canvas is placed at z
            // 100, in front of it.
            GameObject camera = new GameObject("Main Camera");
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
            Canvas canvas = new GameObject("Canvas", typeof(RectTransform)).AddComponent<Canvas>();
            canvas.transform.position = new Vector3(0, 0, 100);
            // PillDragged comes with a canvas of its own from SceneBuilder. That canvas is
            // destroyed and replaced with the one in front of the camera, which the dragged pill
            // then moves on.
            SceneBuilder.Screen<PillDragged>(p =>
            {
                UnityEngine.Object.DestroyImmediate(SceneBuilder.Get<Canvas>(p, "_canvas").gameObject);
                SceneBuilder.Set(p, "_canvas", canvas);
            }, canvas.transform);
        }

        /// <summary>
        /// Drags a pill of the builder's lists onto a drop target, as the pointer does.
        /// </summary>
        private static void Drag(Pill pill, DropSlot target)
        {
            // Calls the handlers in the order a real drag fires them: begin, drag, enter, drop,
            // end. The drop has to come before end, because ending the drag clears the dragged
            // data. The pointer event carries no position; J45 moves the pointer through Input
            // instead.
            PointerEventData pointer = new PointerEventData(EventSystem.current);
            pill.OnBeginDrag(pointer);
            pill.OnDrag(pointer);
            target.OnPointerEnter(pointer);
            target.OnDrop(pointer);
            pill.OnEndDrag(pointer);
        }

        /// <summary>
        /// Single throws if the list has no pill with that title or more than one, so titles must
        /// be unique within a list.
        /// </summary>
        private static Pill Pill(Transform list, string title)
        {
            return list.GetComponentsInChildren<Pill>().Single(p => SceneBuilder.Text(p, "_text") == title);
        }

        /// <summary>
        /// Only the slot container is searched, so inactive or template slots outside it are not
        /// counted.
        /// </summary>
        private static PhaseSlot[] PhaseSlots(PhaseManager phases)
        {
            return SceneBuilder.Get<Transform>(phases, "_phaseSlotContainer").GetComponentsInChildren<PhaseSlot>();
        }

        /// <summary>
        /// Finds the purpose toggle by the text of its Title child, as BuildPurposesGrid laid it
        /// out.
        /// </summary>
        private static Toggle Purpose(ProgramCreationManager manager, string title)
        {
            return manager.PurposesGrid.OptionContainer.GetComponentsInChildren<Toggle>()
                .Single(t => t.transform.Find("Title").GetComponent<TMP_Text>().text == title);
        }

        /// <summary>
        /// Adds a phase of that name through the phase popup; returns its slot, the last one.
        /// </summary>
        private static PhaseSlot AddPhase(ProgramCreationManager manager, string name)
        {
            // Returning Last relies on a new phase being added after the existing ones, as the
            // stored order in J44 confirms.
            SceneBuilder.Get<Button>(manager.ProgramPhaseManager, "_addPhaseButton").onClick.Invoke();
            PopupCreateEditPhase phasePopup = SceneBuilder.Get<PopupCreateEditPhase>(manager.ProgramPhaseManager, "_createEditPhasePopup");
            phasePopup.NameInput.text = name;
            phasePopup.SubmitButton.onClick.Invoke();
            return PhaseSlots(manager.ProgramPhaseManager).Last();
        }

        /// <summary>
        /// Creates "Focus Plan" in the wizard, as the admin does: the default phases and a phase
        /// "Extra" holding two dragged Quick Core groups; saved and returned from the store.
        /// </summary>
        private StoredNTp SaveFocusPlanWithTwoDraggedGroups(ProgramCreationManager manager)
        {
            // Same steps as J44's wizard, without the questionnaire and visibility changes. The
            // check for "[2 Sessions]" before saving makes sure the two drags made two sessions.
            SceneBuilder.Get<Button>(manager.ProgramList, "_createProgramButton").onClick.Invoke();
            manager.ProgramName.text = "Focus Plan";
            Purpose(manager, "Wellness").isOn = true;
            manager.ValidateProgramNameAndPurpose();
            PhaseSlot extra = AddPhase(manager, "Extra");
            Drag(Pill(manager.ProgramDefaultSessionList, "Quick Core"), SceneBuilder.Get<AddSessionGroupSlot>(extra, "_sessionGroupSlot"));
            Drag(Pill(manager.ProgramDefaultSessionList, "Quick Core"), SceneBuilder.Get<AddSessionGroupSlot>(extra, "_sessionGroupSlot"));
            Assert.Equal("[2 Sessions]", SceneBuilder.Text(extra, "_phaseDetail"));
            manager.SaveProgram();
            RunUntilIdle();
            return Server.Store.NTps.Single(p => p.Item.sTitle == "Focus Plan");
        }

        /// <summary>
        /// The program's phase is created only when that id does not exist yet, so the default
        /// "ph-core" is shared with the seeded programs. A new id gets one group of three sessions
        /// on nte-sprint, which AddMode has to add for that mode to exist.
        /// </summary>
        private void AddProgram(string instance, string title, string category, bool archived, string phase = "ph-core")
        {
            lock (Server.Store.Lock)
            {
                if (Server.Store.FindPhase(phase) == null)
                {
                    Server.Store.Phases.Add(new StoredPhase
                    {
                        OrgId = "org-1",
                        Item = new GetOrgProgramsResponseNTPPh
                        {
                            Instance = phase, sTitle = "Sprints", sLDesc = "",
                            SessionGroups = new[] { new GetOrgProgramsResponseNTPPhGroups { Seq = 1, NumSessions = 3, Option1 = "nte-sprint", Option2 = "", Option3 = "", sEADIdPre = "", sEADIdPost = "" } },
                        },
                    });
                }
                // Every added program belongs to org-1 with owner user-admin, the same CreatedOn,
                // purpose "purpose-wellness" and no hidden admins. Only the id, title, category,
                // archived flag and phase differ.
                Server.Store.NTps.Add(new StoredNTp
                {
                    OrgId = "org-1",
                    OwnerId = "user-admin",
                    Item = new GetOrgProgramsResponseNTP
                    {
                        Instance = instance, sTitle = title, sLDesc = "", CreatedOn = "2025-03-01T10:00:00", Purpose = "purpose-wellness",
                        NTPPh = new[] { phase }, Category = category, bDeleted = archived, ExcludedAdmins = "",
                    },
                });
            }
        }

        /// <summary>
        /// A custom session mode of the organisation, on the core template.
        /// </summary>
        private void AddMode(string instance, string title, string createdOn)
        {
            // nte-core is copied through a JsonUtility round trip, so the changes below touch only
            // the new mode and not the stored core mode. Each custom mode gets 3 targets and 10
            // seconds, which J52 expects on the edit page.
            lock (Server.Store.Lock)
            {
                GetOrgProgramsResponseNTe mode = JsonUtility.FromJson<GetOrgProgramsResponseNTe>(JsonUtility.ToJson(Server.Store.FindNTe("nte-core").Item));
                mode.Instance = instance;
                mode.sTitle = title;
                mode.sLDesc = title + " mode.";
                mode.CreatedOn = createdOn;
                mode.IsDefault = false;
                mode.iTargets = 3;
                mode.fTrialDuration = 10;
                Server.Store.NTes.Add(new StoredNTe { OrgId = "org-1", IsPreset = false, Item = mode });
            }
        }

        /// <summary>
        /// A questionnaire of the organisation, one page per (page title, question) pair, each
        /// question a mandatory text question.
        /// </summary>
        private void AddQuestionnaire(string instance, string title, string createdOn, params (string Page, string Question)[] pages)
        {
            // Question ids are the questionnaire id plus "-q" and the page index, so they are
            // unique across pages. IsOptional is left at its default, and J55 shows these
            // questions as mandatory.
            lock (Server.Store.Lock)
            {
                Server.Store.EADs.Add(new StoredEAD
                {
                    OrgId = "org-1",
                    Item = new GetOrgProgramsResponseEAD
                    {
                        Instance = instance, CreatedOn = createdOn, Title = new MultiLanguageText { en = title },
                        Items = pages.Select((p, i) => new EADItem
                        {
                            Title = new MultiLanguageText { en = p.Page }, Type = "QA",
                            Items = new System.Collections.Generic.List<EADSubItem> { new EADSubItem { Items = new System.Collections.Generic.List<EADQuestion>
                            {
                                new EADQuestion { Instance = instance + "-q" + i, Title = new MultiLanguageText { en = p.Question }, AnswerTemplateKey = new AnswerTemplateKey { Type = "text" } },
                            } } },
                        }).ToList(),
                    },
                });
            }
        }

        /// <summary>
        /// Only active rows are searched, so the hidden row template from OpenQuestionnaires is
        /// skipped. Single needs the titles to be unique.
        /// </summary>
        private static QuestionnaireRow QuestionnaireRowOf(QuestionnaireList list, string title)
        {
            return SceneBuilder.Get<Transform>(list, "_container").GetComponentsInChildren<QuestionnaireRow>().Single(r => SceneBuilder.Text(r, "_previewText") == title);
        }

        /// <summary>
        /// One mandatory question of each answer type, and an optional last one.
        /// </summary>
        private static EADSubItem AllAnswerTypes()
        {
            // The instance id joins the type with the title length. Because every type appears
            // once, the ids are unique. Types starting with "range" get "Low,High" as their
            // secondary title, and options are numbered from 1 in Sequence.
            Func<string, string, string, string, string[], EADQuestion> question = (type, title, min, max, options) => new EADQuestion
            {
                Instance = "q-" + type + "-" + title.Length, Title = new MultiLanguageText { en = title },
                TitleSecondary = new MultiLanguageText { en = type.StartsWith("range") ? "Low,High" : "" },
                AnswerTemplateKey = new AnswerTemplateKey
                {
                    Type = type, Min = min, Max = max,
                    Items = options.Select((o, i) => new AnswerItem { Sequence = i + 1, Text = new MultiLanguageText { en = o } }).ToList(),
                },
            };
            EADSubItem section = new EADSubItem { Title = new MultiLanguageText { en = "About you" } };
            // The text question's Max of "10" is what cuts long answers to ten characters in J56.
            section.Items.Add(question("text", "Your night", null, "10", new string[0]));
            section.Items.Add(question("number", "Hours slept?", "0", "12", new string[0]));
            section.Items.Add(question("boolean", "Did you nap?", null, null, new string[0]));
            section.Items.Add(question("date", "Last check-up", null, null, new string[0]));
            section.Items.Add(question("rangedate", "Holidays", null, null, new string[0]));
            section.Items.Add(question("range", "Energy", "0", "10", new string[0]));
            section.Items.Add(question("rangeint", "Stress", "1", "5", new string[0]));
            section.Items.Add(question("rangeselect", "Focus", "1", "3", new string[0]));
            section.Items.Add(question("select", "Mood", null, null, new[] { "Calm", "Tense", "Tired" }));
            section.Items.Add(question("selectmulti", "Sports", null, null, new[] { "Run", "Swim", "Bike" }));
            section.Items.Add(question("list", "Shift", null, null, new[] { "Day", "Night" }));
            section.Items.Add(question("textmultiline", "Any comments?", null, null, new string[0]));
            // The last question is the only optional one, which is why its title has no asterisk.
            section.Items.Last().IsOptional = true;
            return section;
        }

        /// <summary>
        /// A questionnaire section as the pre-session page builds it, on a canvas.
        /// </summary>
        private EADSection Section(EADSubItem questions)
        {
            // Each call makes a new canvas, so the date widgets' calendars open under their own
            // canvas. J57 finds the calendar there.
            Canvas canvas = new GameObject("Canvas", typeof(RectTransform)).AddComponent<Canvas>();
            EADSection section = UnityEngine.Object.Instantiate(SectionPrefab().gameObject, canvas.transform).GetComponent<EADSection>();
            // One frame after Init lets the section finish building its widgets.
            section.Init(questions, true);
            FrameLoop.Run(1);
            return section;
        }

        /// <summary>
        /// A click on a choice, through its button.
        /// </summary>
        private static void Click(EADQuestionSelectSimpleOption option)
        {
            // Answer options take clicks through their private "_button", which is invoked as a
            // pointer click would.
            SceneBuilder.Get<Button>(option, "_button").onClick.Invoke();
        }

        /// <summary>
        /// Only the questions of the page the section is showing are returned.
        /// </summary>
        private static EADBuilderQuestionItem[] Questions(EADBuilder builder)
        {
            EADBuilderSection section = SceneBuilder.Get<EADBuilderSection>(SceneBuilder.Get<EADBuilderPageManager>(builder, "_eadBuilderPageManager"), "_eadBuilderSection");
            return SceneBuilder.Get<Transform>(section, "_questionContainer").GetComponentsInChildren<EADBuilderQuestionItem>();
        }

        /// <summary>
        /// Picks an answer type in a question's type dropdown.
        /// </summary>
        private static void ChooseType(EADBuilderQuestionItem question, string label)
        {
            // The type is chosen by its label ("Choice", "Number", "Scale", "Text") and the
            // matching item's button is clicked, inactive items included.
            SceneBuilder.Get<DropdownAction>(question, "_typeDropdown").GetComponentsInChildren<DropdownActionItem>(true)
                .Single(i => SceneBuilder.Text(i, "_text") == label).GetComponentInChildren<Button>(true).onClick.Invoke();
        }

        /// <summary>
        /// A click on a question's mandatory switch: the toggle flips, then its button reports it.
        /// </summary>
        private static void ClickMandatory(EADBuilderQuestionItem question)
        {
            // The toggle is flipped first because the button's handler reads it.
            Toggle toggle = SceneBuilder.Get<Toggle>(question, "_mandatoryToggle");
            toggle.isOn = !toggle.isOn;
            SceneBuilder.Get<Button>(question, "_mandatoryToggleButton").onClick.Invoke();
        }

        /// <summary>
        /// Children are read in sibling order and hidden ones are dropped, so the titles come in
        /// screen order, without hidden or pooled rows.
        /// </summary>
        private static string[] QuestionnaireTitles(QuestionnaireList list)
        {
            Transform rows = SceneBuilder.Get<Transform>(list, "_container");
            return Enumerable.Range(0, rows.childCount).Select(i => rows.GetChild(i)).Where(t => t.gameObject.activeSelf)
                .Select(t => SceneBuilder.Text(t.GetComponent<QuestionnaireRow>(), "_previewText")).ToArray();
        }

        /// <summary>
        /// Shortcut to one of the create page's number inputs, used for "_targetsInput" and
        /// "_secondsInput".
        /// </summary>
        private static InputFieldNumber Number(SessionCreate create, string field)
        {
            return SceneBuilder.Get<InputFieldNumber>(create, field);
        }

        /// <summary>
        /// Walks one container's children in order and keeps the active ones, so the rows come out
        /// in the order the list shows them.
        /// </summary>
        private static SessionRow[] ModeRows(SessionList list, string container)
        {
            Transform rows = SceneBuilder.Get<Transform>(list, container);
            return Enumerable.Range(0, rows.childCount).Select(i => rows.GetChild(i)).Where(t => t.gameObject.activeSelf)
                .Select(t => t.GetComponent<SessionRow>()).ToArray();
        }

        /// <summary>
        /// Maps each visible row of one container to its title text, for comparing whole lists.
        /// </summary>
        private static string[] ModeTitles(SessionList list, string container)
        {
            return ModeRows(list, container).Select(r => SceneBuilder.Text(r, "_title")).ToArray();
        }

        /// <summary>
        /// Both containers are searched. Single needs a mode title to be unique across default and
        /// custom modes.
        /// </summary>
        private static SessionRow ModeRow(SessionList list, string title)
        {
            return ModeRows(list, "_defaultContainer").Concat(ModeRows(list, "_customContainer")).Single(r => SceneBuilder.Text(r, "_title") == title);
        }

        /// <summary>
        /// Rows are read in sibling order and filtered on activeSelf, so the list's search, sort
        /// and archive view show up directly in the array.
        /// </summary>
        private static ProgramRow[] Rows(ProgramList list)
        {
            Transform container = SceneBuilder.Get<Transform>(list, "_programRowContainer");
            return Enumerable.Range(0, container.childCount).Select(i => container.GetChild(i))
                .Where(t => t.gameObject.activeSelf).Select(t => t.GetComponent<ProgramRow>()).ToArray();
        }

        /// <summary>
        /// Maps each visible program row to its name text, in screen order.
        /// </summary>
        private static string[] RowTitles(ProgramList list)
        {
            return Rows(list).Select(r => SceneBuilder.Text(r, "_nameText")).ToArray();
        }


        /// <summary>
        /// Clicks a table header of the program list.
        /// </summary>
        private static void Click(ProgramList list, string header)
        {
            // The header field holds a TableHeader object, so its Button is read through
            // reflection and clicked.
            object value = SceneBuilder.Get<object>(list, header);
            ((Button)value.GetType().GetField("Button").GetValue(value)).onClick.Invoke();
        }

        /// <summary>
        /// The scene points a screen's manager fields at the one manager of the app rather than at
        /// a new one.
        /// </summary>
        private static void UseSingletons(MonoBehaviour screen)
        {
            // Walks from the screen's own type up to MonoBehaviour. DeclaredOnly makes each level
            // list only its own private fields, so each field is seen once.
            for (Type type = screen.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (System.Reflection.FieldInfo field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    // Only fields of the two manager types that already point at a component are
                    // replaced. The object made for them is destroyed, and the field then points
                    // at DataManager.Instance or DataEditManager.Instance.
                    if ((field.FieldType == typeof(DataManager) || field.FieldType == typeof(DataEditManager)) && field.GetValue(screen) is Component made)
                    {
                        UnityEngine.Object.DestroyImmediate(made.gameObject);
                        field.SetValue(screen, field.FieldType == typeof(DataManager) ? (object)DataManager.Instance : DataEditManager.Instance);
                    }
                }
            }
        }

        /// <summary>
        /// The Session Modes page: the library, with the page that creates and edits a mode.
        /// </summary>
        private SessionList OpenSessionModes(ProgramCreationManager manager)
        {
            // The create page is built first so the list can point at it. SelectionPages[1] is
            // activated before the list is parented under it.
            SessionCreate create = BuildSessionCreate(manager);
            manager.SelectionPages[1].SetActive(true);
            SessionList list = SceneBuilder.Screen<SessionList>(s =>
            {
                Replace(s, "_programCreationManager", manager);
                Replace(s, "_sessionCreate", create);
                Replace(s, "_popupConfirm", manager.PopupConfirm);
                SceneBuilder.Set(s, "_sessionTemplate", Templates());
                SceneBuilder.Screen<SessionRow>(null, SceneBuilder.Get<Transform>(s, "_defaultContainer"));
                SceneBuilder.Screen<SessionRow>(null, SceneBuilder.Get<Transform>(s, "_customContainer"));
                DropdownTemplate(SceneBuilder.Get<DropdownAction>(s, "_usedInDropdown"));
                SceneBuilder.Get<Button>(s, "_delete").gameObject.AddComponent<HoverStyling>();
                SceneBuilder.Get<Button>(s, "_delete").gameObject.AddComponent<SyleRio.Tooltip.TooltipHoverItem>();
                // The order of these options sets the sort values used in the tests: 0 Newest, 1
                // Oldest, 2 A - Z, 3 Z - A.
                SceneBuilder.Get<TMP_Dropdown>(s, "_sortByDropdown").options.AddRange(new[] { "Newest", "Oldest", "A - Z", "Z - A" }.Select(o => new TMP_Dropdown.OptionData(o)));
                // The detail panel has two tab strips, adaptive/fixed and user default/numeric
                // range. Each strip gets its own TabActionManager.
                TabGroup(SceneBuilder.Get<TabActionItem>(s, "_adaptiveTab"), SceneBuilder.Get<TabActionItem>(s, "_fixedTab"));
                TabGroup(SceneBuilder.Get<TabActionItem>(s, "_userDefaultTab"), SceneBuilder.Get<TabActionItem>(s, "_numericRangeTab"));
            }, manager.SelectionPages[1].transform);
            // Ninety frames let the page's opening transition and first list build finish.
            FrameLoop.Run(90);
            return list;
        }

        /// <summary>
        /// Builds the mode create page under the manager with the templates asset, target and theme
        /// selector, advanced-settings popup and number inputs. It starts hidden until create or
        /// edit is pressed.
        /// </summary>
        private SessionCreate BuildSessionCreate(ProgramCreationManager manager)
        {
            SessionCreate create = SceneBuilder.Screen<SessionCreate>(c =>
            {
                SceneBuilder.Set(c, "_sessionTemplate", Templates());
                Replace(c, "_targetSettingSelector", SceneBuilder.Screen<TargetSettingSelector>(t =>
                    SceneBuilder.Screen<ThemeOption>(null, SceneBuilder.Get<Transform>(t, "_themesContainer")), c.transform));
                Replace(c, "_popupAdvancedSettings", SceneBuilder.Screen<PopupCreateSessionAdvancedSettings>(p =>
                {
                    TabGroup(SceneBuilder.Get<TabActionItem>(p, "_userDefaultTab"), SceneBuilder.Get<TabActionItem>(p, "_numericRangeTab"));
                    foreach (string field in new[] { "_indexTime", "_feedbackTime", "_startingSpeed" })
                    {
                        // The advanced inputs take decimals (Numeric), while targets and seconds
                        // below take whole numbers (Integer).
                        NumberField(SceneBuilder.Get<InputFieldNumber>(p, field), NumberType.Numeric);
                    }
                    p.gameObject.SetActive(false);
                }, c.transform));
                NumberField(SceneBuilder.Get<InputFieldNumber>(c, "_targetsInput"), NumberType.Integer);
                NumberField(SceneBuilder.Get<InputFieldNumber>(c, "_secondsInput"), NumberType.Integer);
                // "None" becomes entry 0 of the dual-task dropdown. In J52, entry 1 is dt-react.
                SceneBuilder.Get<TMP_Dropdown>(c, "_dualTaskDropdown").options.Add(new TMP_Dropdown.OptionData("None"));
                TabGroup(SceneBuilder.Get<TabActionItem>(c, "_adaptiveTab"), SceneBuilder.Get<TabActionItem>(c, "_fixedTab"));
                SceneBuilder.Get<TabActionItem>(c, "_fixedTab").gameObject.AddComponent<Image>();
            }, manager.transform);
            create.gameObject.SetActive(false);
            return create;
        }

        /// <summary>
        /// The Questionnaires page: the library, with the builder that creates and edits one.
        /// </summary>
        private QuestionnaireList OpenQuestionnaires(ProgramCreationManager manager)
        {
            // The builder comes from UseEADBuilder, so the library and the program wizard share
            // one builder.
            EADBuilder builder = UseEADBuilder(manager);
            manager.SelectionPages[2].SetActive(true);
            QuestionnaireList list = SceneBuilder.Screen<QuestionnaireList>(q =>
            {
                Replace(q, "_programCreationManager", manager);
                Replace(q, "_eadBuilder", builder);
                Replace(q, "_popupConfirm", manager.PopupConfirm);
                SceneBuilder.Set(q, "_selectionPage", manager.SelectionPages[2]);
                // The row template gets an item for its assigned-programs dropdown and is then
                // hidden, so the title helpers do not count it.
                SceneBuilder.Screen<QuestionnaireRow>(r => DropdownTemplate(SceneBuilder.Get<DropdownAction>(r, "_programsAssignedDropdown")),
                    SceneBuilder.Get<Transform>(q, "_container")).gameObject.SetActive(false);
                // Same option order as the session modes page: 0 Newest, 1 Oldest, 2 A - Z, 3 Z -
                // A.
                SceneBuilder.Get<TMP_Dropdown>(q, "_sortByDropdown").options.AddRange(new[] { "Newest", "Oldest", "A - Z", "Z - A" }.Select(o => new TMP_Dropdown.OptionData(o)));
            }, manager.SelectionPages[2].transform);
            FrameLoop.Run(2);
            return list;
        }

        /// <summary>
        /// The page's questionnaire builder, shared by the library and the program builder.
        /// </summary>
        private EADBuilder UseEADBuilder(ProgramCreationManager manager)
        {
            // A null section field means the builder has not been built yet. It is rebuilt only
            // then, so a second call returns the same builder.
            if (SceneBuilder.Get<EADBuilderSection>(SceneBuilder.Get<EADBuilderPageManager>(manager.EADBuilder, "_eadBuilderPageManager"), "_eadBuilderSection") == null)
            {
                UnityEngine.Object.DestroyImmediate(manager.EADBuilder.gameObject);
                manager.EADBuilder = BuildEADBuilder(manager);
            }
            return manager.EADBuilder;
        }

        private EADBuilder BuildEADBuilder(ProgramCreationManager manager)
        {
            // Nests the page manager and its section inside the builder. The section gets the
            // question template and the answer types from QuestionTypes, and each scroll rect gets
            // a scrollbar.
            EADBuilder builder = SceneBuilder.Screen<EADBuilder>(b =>
            {
                Replace(b, "PopupConfirm", manager.PopupConfirm);
                Replace(b, "_eadBuilderPageManager", SceneBuilder.Screen<EADBuilderPageManager>(pages =>
                {
                    pages.gameObject.AddComponent<HorizontalLayoutGroup>();
                    SceneBuilder.Set(pages, "_eadBuilderPageGO", Prefab<EADBuilderPage>(page =>
                    {
                        Button settings = SceneBuilder.Get<Button>(page, "_settings");
                        // The settings button gets an Image as its target graphic.
                        settings.targetGraphic = settings.gameObject.AddComponent<Image>();
                    }).gameObject);
                    Replace(pages, "_eadBuilderSection", SceneBuilder.Screen<EADBuilderSection>(section =>
                    {
                        SceneBuilder.Set(section, "_eadBuilderQuestionItem", Prefab<EADBuilderQuestionItem>(item =>
                            DropdownTemplate(SceneBuilder.Get<DropdownAction>(item, "_typeDropdown"))).gameObject);
                        SceneBuilder.Set(section, "_questionTypes", QuestionTypes());
                        SceneBuilder.Get<ScrollRect>(section, "_scrollRect").verticalScrollbar = SceneBuilder.Child<Scrollbar>(section.transform, "Scrollbar");
                    }, b.transform));
                    SceneBuilder.Get<ScrollRect>(pages, "_scrollRect").horizontalScrollbar = SceneBuilder.Child<Scrollbar>(pages.transform, "Scrollbar");
                    // The page popup starts hidden and opens from a page's settings button.
                    PopupCreateEditEADItem popup = SceneBuilder.Get<PopupCreateEditEADItem>(pages, "_popupCreateEditEADItem");
                    SceneBuilder.Child<TextMeshProUGUI>(popup.SubmitButton.transform, "Label");
                    popup.gameObject.SetActive(false);
                }, b.transform));
            }, manager.transform);
            builder.gameObject.SetActive(false);
            return builder;
        }

        /// <summary>
        /// The answer types the builder offers, with the settings widget of each.
        /// </summary>
        private System.Collections.Generic.List<EADQuestionType> QuestionTypes()
        {
            // Each label maps to a stored type: "Choice" is select, "Number" is number and "Scale"
            // is rangeint, which J54 checks. Text, yes/no and date have no settings widget.
            return new System.Collections.Generic.List<EADQuestionType>
            {
                new EADQuestionType { Instance = "text", Label = "Text" },
                new EADQuestionType { Instance = "boolean", Label = "Yes / No" },
                new EADQuestionType { Instance = "date", Label = "Date" },
                new EADQuestionType { Instance = "number", Label = "Number", Content = Prefab<EADBuilderQuestionNumber>(w =>
                    DropdownTemplate(SceneBuilder.Get<DropdownAction>(w, "_numberTypeDropdown"))).gameObject },
                new EADQuestionType { Instance = "range", Label = "Slider", Content = Prefab<EADBuilderQuestionRange>().gameObject },
                new EADQuestionType { Instance = "rangeint", Label = "Scale", Content = Prefab<EADBuilderQuestionRangeInt>(w =>
                {
                    DropdownTemplate(SceneBuilder.Get<DropdownAction>(w, "_minimumDropdown"));
                    DropdownTemplate(SceneBuilder.Get<DropdownAction>(w, "_maximumDropdown"));
                }).gameObject },
                new EADQuestionType { Instance = "select", Label = "Choice", Content = Prefab<EADBuilderQuestionSelect>(w =>
                    SceneBuilder.Set(w, "_optionGO", Prefab<EADBuilderQuestionSelectOption>().gameObject)).gameObject },
            };
        }

        /// <summary>
        /// The questionnaire section prefab with the widget prefab of each answer type, under a
        /// canvas where the widgets' calendars open.
        /// </summary>
        private EADSection SectionPrefab()
        {
            // Sets a widget template for each answer type the section can build. The two text
            // types share EADQuestionText, and each date widget gets its own calendar template.
            return Prefab<EADSection>(section =>
            {
                SceneBuilder.Set(section, "_eadQuestionText", Widget<EADQuestionText>());
                SceneBuilder.Set(section, "_eadQuestionTextMultiline", Widget<EADQuestionText>());
                SceneBuilder.Set(section, "_eadQuestionNumber", Widget<EADQuestionNumber>(w => NumberText(SceneBuilder.Get<TMP_InputField>(w, "_answer"))));
                SceneBuilder.Set(section, "_eadQuestionBoolean", Widget<EADQuestionBoolean>(w => Options(w, "_optionTrue", "_optionFalse")));
                SceneBuilder.Set(section, "_eadQuestionDate", Widget<EADQuestionDate>(w => SceneBuilder.Set(w, "_calendarPopup", CalendarPrefab())));
                SceneBuilder.Set(section, "_eadQuestionRangeDate", Widget<EADQuestionRangeDate>(w => SceneBuilder.Set(w, "_calendarPopup", CalendarPrefab())));
                SceneBuilder.Set(section, "_eadQuestionRange", Widget<EADQuestionRange>(w =>
                    SceneBuilder.Set(w, "_sliderSteps", Enumerable.Range(0, 3).Select(i => SceneBuilder.Child<TextMeshProUGUI>(w.transform, "Step" + i)).ToArray())));
                SceneBuilder.Set(section, "_eadQuestionRangeInt", Widget<EADQuestionRangeInt>(w => SceneBuilder.Set(w, "_eadQuestionRangeIntOptionGO", Prefab<EADQuestionSelectSimpleOption>().gameObject)));
                SceneBuilder.Set(section, "_eadQuestionRangeSelect", Widget<EADQuestionRangeSelect>(w => SceneBuilder.Set(w, "_eadQuestionRangeSelectOptionGO", Prefab<EADQuestionRangeSelectOption>(o =>
                {
                    o.gameObject.AddComponent<Image>();
                    o.gameObject.AddComponent<Button>();
                }).gameObject)));
                SceneBuilder.Set(section, "_eadQuestionRangeSelectMeter", Prefab<EADQuestionRangeSelectMeter>(m =>
                    SceneBuilder.Set(m, "_eadQuestionRangeSelectMeterNumberGO", SceneBuilder.Child<TextMeshProUGUI>(m.transform, "Number").gameObject)).gameObject);
                SceneBuilder.Set(section, "_eadQuestionSelect", Widget<EADQuestionSelectSimple>(w => SceneBuilder.Set(w, "_eadQuestionSelectSimpleOptionGO", Prefab<EADQuestionSelectSimpleOption>().gameObject)));
                SceneBuilder.Set(section, "_eadQuestionSelectMulti", Widget<EADQuestionSelectMulti>(w => SceneBuilder.Set(w, "_eadQuestionSelectMultiOptionGO", Prefab<EADQuestionSelectMultiOption>().gameObject)));
                SceneBuilder.Set(section, "_eadQuestionList", Widget<EADQuestionList>());
                SceneBuilder.Set(section, "_rangeSelectGradient", new Gradient());
            });
        }

        /// <summary>
        /// Every answer widget gets one Outline as its answer outline before its type-specific
        /// setup runs.
        /// </summary>
        private GameObject Widget<T>(Action<T> setup = null) where T : EADQuestionWidget
        {
            return Prefab<T>(w =>
            {
                SceneBuilder.Set(w, "_answerOutlines", new[] { w.gameObject.AddComponent<Outline>() });
                setup?.Invoke(w);
            }).gameObject;
        }

        /// <summary>
        /// A widget's yes/no options share one container of their own.
        /// </summary>
        private static void Options(Component widget, params string[] fields)
        {
            // Moves the listed option fields under a shared "Options" child, so the yes and no
            // options sit in one container.
            Transform container = SceneBuilder.Child<RectTransform>(widget.transform, "Options");
            foreach (string field in fields)
            {
                SceneBuilder.Get<Component>(widget, field).transform.SetParent(container, false);
            }
        }

        /// <summary>
        /// Gives the number widget's input field a text child to display through.
        /// </summary>
        private static void NumberText(TMP_InputField field)
        {
            field.textComponent = SceneBuilder.Child<TextMeshProUGUI>(field.transform, "Text");
        }

        /// <summary>
        /// The date picker: a month title, six weeks of day buttons and a confirm button.
        /// </summary>
        private GameObject CalendarPrefab()
        {
            // Forty-two day buttons make six rows of seven days, enough for any month with its
            // padding. Each gets a label child, which J57 reads.
            return Prefab<CalendarPopup>(c =>
            {
                SceneBuilder.Set(c, "_dayButtons", Enumerable.Range(0, 42).Select(i =>
                {
                    Button day = SceneBuilder.Child<Button>(c.transform, "Day" + i);
                    SceneBuilder.Child<TextMeshProUGUI>(day.transform, "Label");
                    return day;
                }).ToArray());
                SceneBuilder.Get<Button>(c, "_confirm").gameObject.AddComponent<HoverStyling>().GraphicsToTransition = new HoverStyling.GraphicStyling[0];
            }).gameObject;
        }

        /// <summary>
        /// The additive "Scenes/QuestionnairePreview" scene: its preview screen.
        /// </summary>
        private EadPreview OpenQuestionnairePreview()
        {
            // The recorded-data manager is destroyed and its field set to null. The loader starts
            // hidden, and J55 expects it to show only when the preview ends.
            EadPreview preview = SceneBuilder.Screen<EadPreview>(p =>
            {
                UnityEngine.Object.DestroyImmediate(SceneBuilder.Get<RecordedDataManager>(p, "_recordedDataManager").gameObject);
                SceneBuilder.Set(p, "_recordedDataManager", null);
                SceneBuilder.Set(p, "_eadSectionPrefab", SectionPrefab().gameObject);
                SceneBuilder.Set(p, "_stepCirclePrefab", Prefab<StepCircle>().gameObject);
                SceneBuilder.Get<GameObject>(p, "_loader").SetActive(false);
            });
            FrameLoop.Run(2);
            return preview;
        }

        /// <summary>
        /// The session templates asset: the session types a mode is built on.
        /// </summary>
        private static SessionTemplate Templates()
        {
            // Index 0 is core and index 1 is stamina, the order the create page's type dropdown
            // uses in J52. Core allows 1 to 8 targets and 3 to 20 seconds, and can be adaptive;
            // stamina cannot.
            SessionTemplate templates = ScriptableObject.CreateInstance<SessionTemplate>();
            templates.Data = new[]
            {
                new SessionTemplateData { Instance = "core", Title = "Core", Description = "Track the targets.", DurationMin = 3, DurationMax = 20, TargetMin = 1, TargetMax = 8, CanBeAdaptive = true },
                new SessionTemplateData { Instance = "stamina", Title = "Stamina", Description = "Track as long as you can.", DurationMin = 5, DurationMax = 30, TargetMin = 1, TargetMax = 6, CanBeAdaptive = false, IsUseLives = true },
            };
            return templates;
        }

        /// <summary>
        /// A number field of the scene: its text component, and its end of edit read back.
        /// </summary>
        private static void NumberField(InputFieldNumber field, NumberType type)
        {
            // Without the onEndEdit listener, typed text would not be read back or clamped; J52
            // depends on it.
            field.Answer.textComponent = SceneBuilder.Child<TextMeshProUGUI>(field.Answer.transform, "Text");
            field.Answer.onEndEdit.AddListener(_ => field.UpdateValue());
            field.SetNumberType(type);
        }

        /// <summary>
        /// Tabs of one strip, under their manager.
        /// </summary>
        private static void TabGroup(params TabActionItem[] tabs)
        {
            // The holder stays inactive until Tabs is set. Unity delays Awake and OnEnable until a
            // GameObject becomes active, so the manager sees its tabs when it first runs.
            GameObject holder = new GameObject("Tabs", typeof(RectTransform));
            holder.SetActive(false);
            holder.transform.SetParent(tabs[0].transform.parent, false);
            TabActionManager manager = holder.AddComponent<TabActionManager>();
            manager.Tabs = tabs;
            foreach (TabActionItem tab in tabs)
            {
                // Each tab gets its own HoverStyling in its "_hoverStyling" field.
                SceneBuilder.Set(tab, "_hoverStyling", tab.gameObject.AddComponent<HoverStyling>());
            }
            holder.SetActive(true);
        }

        /// <summary>
        /// Adds an item template to the dropdown's container; the used-in and assigned-program
        /// lists in J51 and J53 read these items.
        /// </summary>
        private static void DropdownTemplate(DropdownAction dropdown)
        {
            SceneBuilder.Screen<DropdownActionItem>(null, SceneBuilder.Get<Transform>(dropdown, "_container"));
        }

        /// <summary>
        /// Gives a serialized reference the scene's object in place of the stand-in child that
        /// SceneBuilder made for it.
        /// </summary>
        private static void Replace(Component screen, string field, Component value)
        {
            // The object SceneBuilder made for the field is destroyed only when it is a direct
            // child of the screen and is not already the value. A shared object that lives
            // elsewhere, such as the manager's confirm popup, is never destroyed.
            Component made = SceneBuilder.Get<Component>(screen, field);
            if (made != null && made != value && made.transform.parent == screen.transform)
            {
                UnityEngine.Object.DestroyImmediate(made.gameObject);
            }
            SceneBuilder.Set(screen, field, value);
        }

        /// <summary>
        /// A questionnaire drop target of the scene: it takes questionnaire pills, before or after
        /// the sessions.
        /// </summary>
        private static void QuestionnaireSlotOf(DropSlot slot, QuestionnaireSlotType type)
        {
            // Marks a drop slot as accepting questionnaire pills, before or after the sessions
            // depending on type.
            SceneBuilder.Set(slot, "_slotType", PillDataType.Questionnaire);
            SceneBuilder.Set(slot, "_questionnaireSlotType", type);
        }

        /// <summary>
        /// A prefab: built as its asset holds it, kept under an inactive root so that only its
        /// copies run.
        /// </summary>
        private T Prefab<T>(Action<T> setup = null) where T : MonoBehaviour
        {
            // The root is made on first use, kept inactive, and marked DontDestroyOnLoad, so the
            // templates last through scene loads such as the preview scene. _prefabs is then the
            // parent of every later template.
            if (_prefabs == null)
            {
                GameObject root = new GameObject("Prefabs");
                root.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(root);
                _prefabs = root.transform;
            }
            return SceneBuilder.Screen(setup, _prefabs);
        }

        /// <summary>
        /// Makes count tab items under one parent, in order.
        /// </summary>
        private static TabActionItem[] Tabs(Transform parent, int count)
        {
            return Enumerable.Range(0, count).Select(i => SceneBuilder.Screen<TabActionItem>(null, parent)).ToArray();
        }

        /// <summary>
        /// Page objects are named with their index, so the three selection pages are
        /// "SelectionPage0" to "SelectionPage2".
        /// </summary>
        private static GameObject[] Objects(Transform parent, string name, int count)
        {
            return Enumerable.Range(0, count).Select(i =>
            {
                GameObject page = new GameObject(name + i, typeof(RectTransform));
                page.transform.SetParent(parent, false);
                return page;
            }).ToArray();
        }
    }
}
