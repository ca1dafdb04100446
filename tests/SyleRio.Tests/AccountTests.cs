/*
 * Drives the account screens end to end: each test logs in as one of the users the server's store
 * holds, builds the screen pieces it needs through SceneBuilder, types into fields, clicks, and
 * runs the frame loop until pending requests finish. It then checks the last notification, whether
 * the popup is still open, and what the store now holds. ProfilePage fills the shared popups panel
 * and the e-mail and password popup fields, SupportForm reuses that panel or makes its own, and
 * HelpPage builds on SupportForm. A test must call the builder for its screen before it touches
 * these fields, and every read of the store here takes the store's lock.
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
    /// Account jobs (J114–J118): the e-mail and password changes from the profile page, the
    /// profile picture, the support form and the help page's tiles.
    /// </summary>
    public class AccountTests : AppTest
    {
        /// <summary>
        /// Logins for the three roles; StoreUser looks the first two up in the store by the ids
        /// user-end and user-trainer.
        /// </summary>
        private const string EndUser = "user@example.com";
        private const string Trainer = "trainer@example.com";
        private const string Admin = "admin@example.com";

        // A real 2×4 PNG (RGBA, red).
        private const string Png2x4 = "iVBORw0KGgoAAAANSUhEUgAAAAIAAAAECAYAAACk7+45AAAAEUlEQVR4nGP4z8DwH4QZcDMAHxMP8b9IbMkAAAAASUVORK5CYII=";

        /// <summary>
        /// xUnit makes a new instance for each test, so these start null. ProfilePage fills all
        /// three, and SupportForm creates _popups only if ProfilePage has not already done so in
        /// the same test.
        /// </summary>
        private Transform _popups;
        private PopupChangeEmail _emailPopup;
        private PopupChangePassword _passwordPopup;

        // ----- J114: change the e-mail -----

        [Fact]
        public void J114_OwnEmailIsChangedFromTheProfilePage()
        {
            DataManager dataManager = Login(EndUser);
            UpdateUserInfo profile = ProfilePage();
            TMP_Text shown = SceneBuilder.Get<TMP_Text>(profile, "_emailText");
            // The page shows the logged-in address before any change; the later check on this same
            // text object proves that it was refreshed.
            Assert.Equal(EndUser, shown.text);

            // Opened from the profile page, the popup leaves its own fade off; opened from a
            // trainer's edit popup, as in the third test, it turns the fade on.
            _emailPopup.ShowPopup();
            Assert.False(_emailPopup.BackgroundFade.activeSelf);
            // The spaces around the address are typed on purpose: the page, the DataManager copy
            // and the store must all end up with the trimmed address.
            _emailPopup.EmailInput.text = " eve@example.com ";
            Click(_emailPopup.SubmitButton);
            // The change goes to the service, so the frame loop runs until the request and its
            // callbacks have finished before anything is checked.
            RunUntilIdle();

            Assert.Equal("Email changed successfully", LastNotification());
            Assert.False(_emailPopup.gameObject.activeSelf);
            Assert.Equal("eve@example.com", shown.text);
            Assert.Equal("eve@example.com", dataManager.AllUserInfo.Data.sEmail);
            Assert.Equal("eve@example.com", StoreUser("user-end").Email);
        }

        [Fact]
        public void J114_AnEmptyInvalidSameOrTakenEmailIsRefusedAndThePopupStaysOpen()
        {
            Login(EndUser);
            ProfilePage();
            _emailPopup.ShowPopup();

            // The four cases are refused in turn: an empty field, an address with no dot after the
            // @, the current address in capitals (so the comparison with the current address
            // ignores case), and an address another user already has.
            foreach ((string typed, string message) in new[] { ("", "Please enter a new email"), ("eve@example", "Please enter a valid email"), ("USER@example.com", "Please enter a new email"), (Trainer, "This e-mail is already in use.") })
            {
                _emailPopup.EmailInput.text = typed;
                Click(_emailPopup.SubmitButton);
                RunUntilIdle();
                Assert.Equal(message, LastNotification());
                Assert.Equal(Color.red, SceneBuilder.Outline(_emailPopup.EmailInput).color);
                // After each refusal the popup stays open with Submit enabled again, so the next
                // case can be typed into the same popup.
                Assert.True(_emailPopup.gameObject.activeSelf && _emailPopup.SubmitButton.interactable);
            }
            // None of the four refused addresses reached the store.
            Assert.Equal(EndUser, StoreUser("user-end").Email);

            // An unreachable service keeps the address too.
            DataManager.ConfigData.WebserviceURL = "http://127.0.0.1:1";
            // With the service pointed at port 1 on the local host, where the request fails, a
            // valid address gets past the checks but still leaves the logged-in data unchanged.
            _emailPopup.EmailInput.text = "eve@example.com";
            Click(_emailPopup.SubmitButton);
            RunUntilIdle();
            Assert.Equal("There was an error while updating your profile", LastNotification());
            Assert.Equal(EndUser, DataManager.AllUserInfo.Data.sEmail);

            // Closing clears the field and its error outline.
            Click(_emailPopup.CancelButton);
            Assert.Equal("", _emailPopup.EmailInput.text);
            Assert.NotEqual(Color.red, SceneBuilder.Outline(_emailPopup.EmailInput).color);
        }

        [Fact]
        public void J114_ATrainersEmailIsChangedFromTheTrainersEditPopup()
        {
            DataManager dataManager = Login(Admin);
            ProfilePage();
            // An admin's trainer edit popup is built the way the scene holds it: its four inputs
            // outlined, a CanvasGroup on the licence dates and the delete handler on its button.
            PopupEditTrainer edit = Popup<PopupEditTrainer>(p =>
            {
                foreach (Component field in new Component[] { p.FirstNameInput, p.LastNameInput, p.EmailUpdateInput, p.LicenseFullUserEndOnDates })
                {
                    SceneBuilder.Outlined(field);
                }
                p.LicenseFullUserEndOnDates.gameObject.AddComponent<CanvasGroup>();
                p.DeleteTrainerButton.gameObject.AddComponent<DeleteOrgTrainerData>();
                // The programs page and the other popups are hidden until opened.
                foreach (Component hidden in new Component[] { p.ProgramCreationManager, p.PopupChangeRoleLicense, p.PopupChangeUserPassword })
                {
                    hidden.gameObject.SetActive(false);
                }
            });
            // The e-mail popup is re-pointed from the profile page to the trainer's edit popup and
            // types into that popup's own e-mail field, so a submit changes the trainer and not
            // the logged-in admin.
            _emailPopup.UpdateUserInfo = null;
            _emailPopup.PopupEditTrainer = edit;
            _emailPopup.EmailInput = edit.EmailUpdateInput;
            // The trainer as the admins table lists it.
            OrgAdmin tom = null;
            // The trainer row comes from the admins list request, so the edit popup opens with the
            // record it gets in the app; Single fails the test if the trainer is missing or listed
            // twice.
            dataManager.RunGetCoroutine<OrgAdminsDataResult>("admin/GetAdmins&NumRows=10&PageNum=1&Sort_by=desc(LastSessionDate)", data => tom = data.Data.Users.Single(a => a.Instance == "user-trainer"));
            RunUntilIdle();
            edit.ShowPopup(tom);

            _emailPopup.ShowPopup();
            Assert.True(_emailPopup.BackgroundFade.activeSelf);
            _emailPopup.EmailInput.text = "tom@example.com";
            Click(_emailPopup.SubmitButton);
            RunUntilIdle();

            Assert.Equal("Email changed successfully", LastNotification());
            Assert.False(_emailPopup.gameObject.activeSelf);
            // The address the edit popup shows (EmailInput, not the EmailUpdateInput that was
            // typed into) is refreshed with the new one.
            Assert.Equal("tom@example.com", edit.EmailInput.text);
            Assert.Equal("tom@example.com", StoreUser("user-trainer").Email);
        }

        // ----- J115: change your own password -----

        [Fact]
        public void J115_OwnPasswordIsChangedFromTheProfilePage()
        {
            DataManager dataManager = Login(Trainer);
            ProfilePage();

            _passwordPopup.ShowPopup();
            // The new password has capitals, lowercase letters, a digit and a symbol, and it is 12
            // characters long, so it passes the strength rule that the next test checks.
            TypePasswords(Password, "N3w-Password", "N3w-Password");
            Click(_passwordPopup.SubmitButton);
            RunUntilIdle();

            Assert.Equal("Password changed successfully", LastNotification());
            Assert.False(_passwordPopup.gameObject.activeSelf);
            // The store keeps the SHA-1 text exactly as GetSha1 returns it, while the DataManager
            // copy is its lowercase form, so each side is compared in its own case.
            Assert.Equal(LoginManager.GetSha1("N3w-Password"), StoreUser("user-trainer").Password);
            Assert.Equal(LoginManager.GetSha1("N3w-Password").ToLower(), dataManager.SHA1Password);
        }

        [Fact]
        public void J115_EachMissingMismatchedWeakOrWrongPasswordIsRefusedInTurn()
        {
            Login(Trainer);
            ProfilePage();
            _passwordPopup.ShowPopup();

            // The cases follow the popup's order of checks: current, new, confirm, match,
            // strength, and then the service's check of the current password. Each case names the
            // field that must turn red.
            foreach ((string current, string next, string confirm, string message, InputField outlined) in new[]
            {
                ("", "N3w-Password", "N3w-Password", "Please enter your current password", _passwordPopup.CurrentPasswordInput),
                (Password, "", "N3w-Password", "Please enter a new password", _passwordPopup.NewPasswordInput),
                (Password, "N3w-Password", "", "Please confirm your new password", _passwordPopup.NewPasswordConfirmInput),
                (Password, "N3w-Password", "N3w-Passwort", "Passwords do not match", _passwordPopup.NewPasswordConfirmInput),
                (Password, "newpassword", "newpassword", "Please enter a valid password that is minimum 8 characters long, has both capital and lowercase letters, and either a number or a symbol.", _passwordPopup.NewPasswordInput),
                ("wrong-password", "N3w-Password", "N3w-Password", "The current password is incorrect.", _passwordPopup.CurrentPasswordInput),
            })
            {
                _passwordPopup.ResetFields();
                TypePasswords(current, next, confirm);
                Click(_passwordPopup.SubmitButton);
                RunUntilIdle();
                Assert.Equal(message, LastNotification());
                Assert.Equal(Color.red, SceneBuilder.Outline(outlined).color);
                Assert.True(_passwordPopup.gameObject.activeSelf && _passwordPopup.SubmitButton.interactable);
            }
            // After all six refusals, the stored hash is still that of the original password.
            Assert.Equal(LoginManager.GetSha1(Password), StoreUser("user-trainer").Password);
        }

        // ----- J116: pick a profile picture -----

        [Fact]
        public void J116_APickedPictureIsHandedOnWithItsBytesAndPreviewedToFillItsBox()
        {
            Login(EndUser);
            // The 2×4 PNG is written under the persistent data path, so the pick returns a real
            // file.
            string file = Path.Combine(PersistentDataPath, "me.png");
            File.WriteAllBytes(file, Convert.FromBase64String(Png2x4));
            // handed collects every path and byte array the picture raises through
            // OnImageSelected.
            ProfilePicture picture = PictureFrame(out System.Collections.Generic.List<(string, byte[])> handed);

            // NextSelection sets what the next pick returns.
            SFB.StandaloneFileBrowser.NextSelection = new[] { file };
            Click(picture.Button);
            // The preview is not set at once, so frames run until it has a texture; RunUntil
            // returns false if that never happens within its limit, and the test then fails.
            Assert.True(FrameLoop.RunUntil(() => picture.Image.texture != null, 5));

            Assert.Equal(file, handed.Single().Item1);
            Assert.Equal(File.ReadAllBytes(file), handed.Single().Item2);
            Assert.True(picture.Mask.gameObject.activeSelf);
            // The narrow side fills the box and the rest is masked.
            Assert.Equal(new Vector2(100, 200), picture.Image.GetComponent<RectTransform>().sizeDelta);
            // The same rule applies in the header: the width of 2 scaled to 40 makes the height of
            // 4 scale to 80. The header's holder, which PictureFrame hid, is shown once a picture
            // is set, and its texture keeps the picture's width of 2 pixels.
            Assert.Equal(new Vector2(40, 80), picture.HeaderProfilePic.GetComponent<RectTransform>().sizeDelta);
            Assert.True(picture.HeaderProfilePic.transform.parent.gameObject.activeSelf);
            Assert.Equal(2, picture.HeaderProfilePic.texture.width);
        }

        [Fact]
        public void J116_ACancelledPickOrAFileThatIsNotAnImageHandsNothingOn()
        {
            Login(EndUser);
            string text = Path.Combine(PersistentDataPath, "notes.txt");
            File.WriteAllText(text, "not a picture");
            ProfilePicture picture = PictureFrame(out System.Collections.Generic.List<(string, byte[])> handed);

            // The first click picks nothing, as a cancelled dialog does; the second picks a text
            // file, which is not an image.
            Click(picture.Button);
            SFB.StandaloneFileBrowser.NextSelection = new[] { text };
            Click(picture.Button);
            // Five frames give the bad file time to be turned down before the test checks that
            // nothing was handed on and that the mask stays hidden.
            FrameLoop.Run(5);

            Assert.Empty(handed);
            Assert.False(picture.Mask.gameObject.activeSelf);
            // A path with no file behind it gives null bytes rather than an exception.
            Assert.Null(picture.ImageUpload.GetBytesFromPath(Path.Combine(PersistentDataPath, "gone.png")));
        }

        // ----- J117: the support form -----

        [Fact]
        public void J117_ASalesInquiryIsSentWithItsPurchaseOptionAndQuantity()
        {
            Login(Trainer);
            PopupSupportForm form = SupportForm();
            form.ShowPopup();
            // One frame after the form is shown, it holds the logged-in trainer's first name and
            // e-mail.
            FrameLoop.Run(1);
            Assert.Equal(("Tom", Trainer), (Field(form, "_firstName").text, Field(form, "_email").text));

            // Choose fails unless the dropdown is visible, so picking Sales first is what shows
            // the sales section that holds the purchase choice.
            Choose(form, "_inquiry", "Sales");
            Assert.True(SceneBuilder.Get<GameObject>(form, "_salesSection").activeSelf);
            Choose(form, "_purchase", "1-month remote licenses");
            // A licence purchase needs a quantity, so choosing it shows the quantity row.
            Assert.True(Field(form, "_quantity").gameObject.activeInHierarchy);
            Field(form, "_quantity").text = "5";
            Field(form, "_comment").text = "For the spring group";
            Click(form.SubmitButton);
            RunUntilIdle();

            Assert.Equal("Your inquiry has been submitted.", LastNotification());
            Assert.False(form.gameObject.activeSelf);
            lock (Server.Store.Lock)
            {
                // Single also proves that exactly one request was stored for this submit.
                ContactRequest sent = Server.Store.ContactRequests.Single();
                Assert.Equal(("user-trainer", "Tom", Trainer, "Sales", "1-month remote licenses", "5", "For the spring group"),
                    (sent.UserId, sent.FirstName, sent.Email, sent.Type, sent.PurchaseOption, sent.Quantity, sent.Description));
                Assert.Equal((100000000, 100000000), (sent.PlatformId, sent.OS));
            }
        }

        [Fact]
        public void J117_MissingOrInvalidFieldsAreOutlinedAndNothingIsSent()
        {
            Login(Trainer);
            PopupSupportForm form = SupportForm();
            form.ShowPopup();
            FrameLoop.Run(1);
            // These field checks write their message into the form's own error text at once and
            // send no request, so the cases below need no RunUntilIdle.
            TMP_Text error = SceneBuilder.Get<TMP_Text>(form, "_error");

            Field(form, "_comment").text = "Crashes";
            Click(form.SubmitButton);
            // A comment with no inquiry chosen is refused first, for the missing inquiry.
            Assert.Equal("Please select an inquiry.", error.text);
            Field(form, "_comment").text = "";
            Choose(form, "_inquiry", "Bug");
            Click(form.SubmitButton);
            Assert.Equal("Please leave a comment about your inquiry.", error.text);
            // Without a comment, the comment field is flagged: its InputErrorOutline colours the
            // Image that SupportForm added, and that Image turns this red.
            Assert.Equal(new Color(0.82f, 0.24f, 0.24f), Field(form, "_comment").GetComponent<Image>().color);

            Field(form, "_comment").text = "Crashes";
            // A last name made only of a space counts as missing.
            Field(form, "_lastName").text = " ";
            Click(form.SubmitButton);
            Assert.Equal("Please enter your last name.", error.text);
            // An address with nothing after the @ gets the general required-fields message rather
            // than a message of its own.
            Field(form, "_email").text = "tom@";
            Click(form.SubmitButton);
            Assert.Equal("Please fill in the required fields.", error.text);

            Field(form, "_comment").text = "";
            Field(form, "_lastName").text = "Trainer";
            Field(form, "_email").text = Trainer;
            Choose(form, "_inquiry", "Sales");
            Click(form.SubmitButton);
            // The comment is empty here, yet the missing purchase choice is the error reported.
            Assert.Equal("Please specify what you would like to purchase.", error.text);
            Choose(form, "_purchase", "Glasses");
            // A quantity that is not a number is refused.
            Field(form, "_quantity").text = "a few";
            Click(form.SubmitButton);
            Assert.Equal("Please enter a valid quantity.", error.text);

            // Other purchases ask for no quantity but for a comment.
            Choose(form, "_purchase", "Other (see comments)");
            // Choosing Other hides the quantity row again, so the bad quantity no longer counts
            // and the empty comment is what gets refused.
            Assert.False(Field(form, "_quantity").gameObject.activeInHierarchy);
            Click(form.SubmitButton);
            Assert.Equal("Please leave a comment about your inquiry.", error.text);
            Assert.True(form.gameObject.activeSelf && form.SubmitButton.interactable);
            lock (Server.Store.Lock)
            {
                // None of the failed submits reached the store.
                Assert.Empty(Server.Store.ContactRequests);
            }
        }

        [Fact]
        public void J117_AnUnreachableServiceKeepsTheFormOpenForAnotherTry()
        {
            Login(EndUser);
            PopupSupportForm form = SupportForm();
            form.ShowPopup();
            FrameLoop.Run(1);
            Choose(form, "_inquiry", "General Question");
            Field(form, "_comment").text = "How long is a session?";
            // Pointing the service at port 1 on the local host makes the send fail after the field
            // checks have passed.
            DataManager.ConfigData.WebserviceURL = "http://127.0.0.1:1";

            Click(form.SubmitButton);
            RunUntilIdle();

            Assert.Equal("Oops, something went wrong. Please try again later.", LastNotification());
            // The failure leaves the form open with Submit enabled and the comment kept, so the
            // user can send it again unchanged.
            Assert.True(form.gameObject.activeSelf && form.SubmitButton.interactable);
            Assert.Equal("How long is a session?", Field(form, "_comment").text);
        }

        // ----- J118: the help page's tiles -----

        [Fact]
        public void J118_AnAdminSeesTheSharedAndAdminTilesAndTheSupportForm()
        {
            DataManager dataManager = Login(Admin);
            HelpSquares help = HelpPage();

            // As the organisation dashboard does on start.
            help.SetSquares(dataManager.AllUserInfo.Data.UserGuideURL, "admin");

            // With the guide the admin's data holds here, an admin gets two tiles in this order:
            // the shared FAQ and the administrator guide, each with its own icon.
            Assert.Equal(new[] { "FAQ", "Administrator guide" }, Tiles(help).Select(t => t.Find("Text").GetComponent<TextMeshProUGUI>().text));
            Assert.Equal(new[] { help.BookSprite, help.UserSprite }, Tiles(help).Select(t => t.Find("Icon").GetComponent<Image>().sprite));
            Click(Tiles(help)[1].Find("Button").GetComponent<Button>());
            // The clicked tile's URL is found in Application.OpenedURLs, the list of opened URLs.
            Assert.Equal("https://help.example/admin-guide", Application.OpenedURLs.Single());
            Click(help.SupportButton);
            // Here the support button opens the form; the next test shows a guide with a support
            // address opening a mail instead.
            Assert.True(help.PopupSupportForm.gameObject.activeSelf);
        }

        [Fact]
        public void J118_TilesFollowTheOrgsPaymentTypeAndASupportAddressOpensAMail()
        {
            lock (Server.Store.Lock)
            {
                // The first org's guide is replaced before logging in, so the login's user data
                // carries it. It has three tiles: one for each payment type and one for the
                // partner role.
                Server.Store.Orgs[0].UserGuide = "{\"email\":\"support@help.example\",\"squares\":["
                    + "{\"icon\":\"website\",\"url\":\" https://help.example/upfront \",\"name\":\"Upfront plans\",\"orgPaymentType\":\"upfront\"},"
                    + "{\"icon\":\"bullhorn\",\"url\":\"https://help.example/payg\",\"name\":\"Pay as you go\",\"orgPaymentType\":\"pay-as-you-go\"},"
                    + "{\"icon\":\"email\",\"url\":\"https://help.example/partner\",\"name\":\"Partner\",\"role\":\"partner\"}]}";
            }
            DataManager dataManager = Login(Admin);
            HelpSquares help = HelpPage();
            help.SetSquares(dataManager.AllUserInfo.Data.UserGuideURL, "admin");

            // Only the upfront tile remains: the pay-as-you-go tile drops out by the org's payment
            // type and the partner tile by the admin role. Single fails if any other tile
            // survives.
            Transform tile = Tiles(help).Single();
            Assert.Equal("Upfront plans", tile.Find("Text").GetComponent<TextMeshProUGUI>().text);
            Assert.Equal(help.WebsiteSprite, tile.Find("Icon").GetComponent<Image>().sprite);
            Click(tile.Find("Button").GetComponent<Button>());
            Click(help.SupportButton);
            // The tile's URL is opened without its surrounding spaces, and the support address is
            // opened as a mailto URL instead of the form.
            Assert.Equal(new[] { "https://help.example/upfront", "mailto:support@help.example" }, Application.OpenedURLs);
            Assert.False(help.PopupSupportForm.gameObject.activeSelf);
        }

        // ----- The profile page as the scene holds it -----

        /// <summary>
        /// The profile page's account part with its e-mail and password popups under the popups
        /// panel, each field with its outline.
        /// </summary>
        private UpdateUserInfo ProfilePage()
        {
            // Notifications are cleared, so LastNotification sees only what this test triggers.
            NotificationsManager.Notifications.Clear();
            // A fresh panel: the popups below are built under it and take it as their PopupParent.
            _popups = new GameObject("Popups", typeof(RectTransform)).transform;
            // The fade behind the popups, always on while the panel shows.
            SceneBuilder.Child<Image>(_popups, "Background");
            _emailPopup = Popup<PopupChangeEmail>(p =>
            {
                // The builder fills the popup's references with objects of its own. These are
                // removed and nulled so the popup serves the profile page only, until a test
                // re-points it.
                Replace(p, "PopupEditUser", null);
                Replace(p, "PopupEditTrainer", null);
                Replace(p, "UpdateUserInfo", null);
                SceneBuilder.Outlined(p.EmailInput);
            });
            _passwordPopup = Popup<PopupChangePassword>(p =>
            {
                Replace(p, "UpdateUserInfo", null);
                foreach (InputField field in new[] { p.CurrentPasswordInput, p.NewPasswordInput, p.NewPasswordConfirmInput })
                {
                    SceneBuilder.Outlined(field);
                }
            });
            // The profile screen is built last so its popup fields can point at the two popups;
            // the popups are then pointed back at it, because it did not exist when they were
            // built.
            UpdateUserInfo profile = SceneBuilder.Screen<UpdateUserInfo>(u =>
            {
                Replace(u, "_popupChangeEmail", _emailPopup);
                Replace(u, "_popupChangePassword", _passwordPopup);
            });
            _emailPopup.UpdateUserInfo = profile;
            _passwordPopup.UpdateUserInfo = profile;
            // One frame lets the built components start before a test uses them.
            FrameLoop.Run(1);
            return profile;
        }

        private void TypePasswords(string current, string next, string confirm)
        {
            _passwordPopup.CurrentPasswordInput.text = current;
            _passwordPopup.NewPasswordInput.text = next;
            _passwordPopup.NewPasswordConfirmInput.text = confirm;
        }

        // ----- The picture frame, the support form and the help page as the scene holds them -----

        /// <summary>
        /// The profile picture's frame: a 100×100 preview under its mask, hidden until a picture is
        /// set, and the header's 40×40 picture in its hidden holder. As the page does, a picked
        /// file is kept for upload (here: listed) and previewed.
        /// </summary>
        private static ProfilePicture PictureFrame(out System.Collections.Generic.List<(string, byte[])> handed)
        {
            ProfilePicture picture = SceneBuilder.Screen<ProfilePicture>(p =>
            {
                p.Image.GetComponent<RectTransform>().sizeDelta = new Vector2(100, 100);
                Transform header = SceneBuilder.Child<RectTransform>(p.transform, "Header");
                header.gameObject.SetActive(false);
                p.HeaderProfilePic.transform.SetParent(header, false);
                p.HeaderProfilePic.GetComponent<RectTransform>().sizeDelta = new Vector2(40, 40);
                p.Mask.gameObject.SetActive(false);
            });
            System.Collections.Generic.List<(string, byte[])> list = new System.Collections.Generic.List<(string, byte[])>();
            // The listener does what the page does: it records each pick and then previews it with
            // SetImage, so both the handed bytes and the preview can be checked.
            picture.OnImageSelected.AddListener((path, bytes) =>
            {
                list.Add((path, bytes));
                picture.SetImage(path);
            });
            FrameLoop.Run(1);
            handed = list;
            return picture;
        }

        /// <summary>
        /// The support form under the popups panel: each field outlined, the purchase choice and
        /// the quantity row inside the hidden sales section.
        /// </summary>
        private PopupSupportForm SupportForm()
        {
            NotificationsManager.Notifications.Clear();
            // The panel that ProfilePage made in the same test is reused; otherwise a new one is
            // made.
            _popups = _popups ?? new GameObject("Popups", typeof(RectTransform)).transform;
            return Popup<PopupSupportForm>(p =>
            {
                GameObject sales = SceneBuilder.Get<GameObject>(p, "_salesSection");
                // The purchase dropdown and the quantity row are moved under the sales section, so
                // hiding the section hides both; Choose and activeInHierarchy then see what a user
                // would.
                SceneBuilder.Get<TMP_Dropdown>(p, "_purchase").transform.SetParent(sales.transform, false);
                Transform quantityRow = SceneBuilder.Child<RectTransform>(sales.transform, "QuantityRow");
                Field(p, "_quantity").transform.SetParent(quantityRow, false);
                quantityRow.gameObject.SetActive(false);
                sales.SetActive(false);
                foreach (string name in new[] { "_inquiry", "_purchase" })
                {
                    TMP_Dropdown choice = SceneBuilder.Get<TMP_Dropdown>(p, name);
                    choice.placeholder = SceneBuilder.Child<TextMeshProUGUI>(choice.transform, "Placeholder");
                }
                foreach (string name in new[] { "_firstName", "_lastName", "_email", "_inquiry", "_purchase", "_quantity", "_comment" })
                {
                    Component field = SceneBuilder.Get<Component>(p, name);
                    // Each field gets an Image for its outline to colour, linked through the
                    // outline's _graphic field. This Image is what the colour check on the comment
                    // reads.
                    Image outline = field.gameObject.AddComponent<Image>();
                    SceneBuilder.Set(field.gameObject.AddComponent<InputErrorOutline>(), "_graphic", outline);
                }
            });
        }

        private static TMP_InputField Field(PopupSupportForm form, string name)
        {
            return SceneBuilder.Get<TMP_InputField>(form, name);
        }

        private static void Choose(PopupSupportForm form, string dropdown, string label)
        {
            TMP_Dropdown choice = SceneBuilder.Get<TMP_Dropdown>(form, dropdown);
            // Selects by label. A hidden dropdown fails the test, and a label that is not among
            // the options gives FindIndex's -1.
            Assert.True(choice.gameObject.activeInHierarchy, dropdown + " is hidden");
            choice.value = choice.options.FindIndex(o => o.text == label);
        }

        /// <summary>
        /// The help page: its tile template (icon, text, button), the icons, the support button
        /// and the support form.
        /// </summary>
        private HelpSquares HelpPage()
        {
            // The support form is built first, under the popups panel, and it replaces the one the
            // builder gave the page.
            PopupSupportForm form = SupportForm();
            return SceneBuilder.Screen<HelpSquares>(h =>
            {
                Replace(h, "PopupSupportForm", form);
                // The tile template is the first child of ContentParent, which is why Tiles skips
                // index 0.
                Transform tile = SceneBuilder.Child<RectTransform>(h.ContentParent, "Square");
                SceneBuilder.Child<Image>(tile, "Icon");
                SceneBuilder.Child<TextMeshProUGUI>(tile, "Text");
                SceneBuilder.Child<Button>(tile, "Button");
                h.UserSprite = Icon("user");
                h.EmailSprite = Icon("email");
                h.WebsiteSprite = Icon("website");
                h.BullhornSprite = Icon("bullhorn");
                h.BookSprite = Icon("book");
            });
        }

        private static Sprite Icon(string name)
        {
            // A 1×1 sprite named after its icon; the tests compare sprites by reference.
            Sprite sprite = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
            sprite.name = name;
            return sprite;
        }

        private static Transform[] Tiles(HelpSquares help)
        {
            // Takes children 1 to childCount-1, leaving out the template at 0 and any hidden tile.
            // With only the template present, Range(1, 0) is empty.
            return Enumerable.Range(1, help.ContentParent.childCount - 1).Select(i => help.ContentParent.GetChild(i)).Where(t => t.gameObject.activeSelf).ToArray();
        }

        // ----- Helpers -----

        /// <summary>
        /// A popup under the popups panel, hidden until shown, as the scene holds it.
        /// </summary>
        private T Popup<T>(Action<T> beforeAwake) where T : PopupManager
        {
            // The popup is built under the shared panel and hidden afterwards, so it stays closed
            // until its ShowPopup is called.
            T popup = SceneBuilder.Screen<T>(beforeAwake, _popups);
            popup.PopupParent = _popups.gameObject;
            popup.gameObject.SetActive(false);
            return popup;
        }

        /// <summary>
        /// Puts a part of the scene's own in a field the builder filled, dropping the one it made.
        /// </summary>
        private static void Replace(object target, string field, Component part)
        {
            // The builder's own object is destroyed unless it is the part being put in; passing
            // null leaves the field with no reference at all.
            if (SceneBuilder.Get<object>(target, field) is Component made && made != part)
            {
                UnityEngine.Object.DestroyImmediate(made.gameObject);
            }
            SceneBuilder.Set(target, field, part);
        }





        private User StoreUser(string id)
        {
            // Under the store's lock, as every read of Server.Store in these tests is.
            lock (Server.Store.Lock)
            {
                return Server.Store.FindUser(id);
            }
        }
    }
}
