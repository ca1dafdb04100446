using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SyleRioServer;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace SyleRio.Tests
{
    /// <summary>
    /// Billing (J119–J125): the billing page as its scene holds it, for the organisation's super
    /// admin and for an end user, with its address and cancellation popups, the invoice row
    /// template and the item and tax prefabs; the header's licence-expiry notice.
    /// </summary>
    public class BillingTests : AppTest
    {
        private const string Admin = "admin@example.com";
        private const string EndUser = "user@example.com";
        /// <summary>
        /// The test's own home folder. Downloads under it is where an invoice PDF is expected,
        /// unless a test deletes that folder.
        /// </summary>
        private readonly string _home;
        /// <summary>
        /// Holds the result SubmitUpdatePaymentInfo hands its callback. FillCard sets it to null
        /// before each submit, so a callback that never fires stays distinguishable from one that
        /// reported false.
        /// </summary>
        private bool? _saved;

        /// <summary>
        /// HomeOfItsOwn must run before any download, because the page resolves the Downloads
        /// folder from HOME.
        /// </summary>
        public BillingTests()
        {
            // Invoices are saved to ~/Downloads.
            _home = HomeOfItsOwn();
        }

        // ---- J119: licence usage per plan ----

        [Fact]
        public void J119_AnUpfrontPlanShowsTheLicencesLeftTheirColourAndWhatIsSetToRenew()
        {
            // The seed's upfront plan has 10 licences with one in use, which gives 9 remaining. At
            // that count the page uses the low colour and shows the tooltip icon's holder.
            Login(Admin);
            // The page is built after login, so its start sees the user's data already loaded.
            // RunUntilIdle then waits for the licence request the page makes.
            Billing billing = BillingScreen();
            RunUntilIdle();

            Assert.True(billing.UpfrontWrapper.activeSelf);
            // The loader must be hidden once the counts arrive, and the pay-as-you-go block must
            // stay hidden for an upfront plan.
            Assert.False(billing.PAYGWrapper.activeSelf || billing.LicensesInfoLoader.activeSelf);
            Assert.Equal("9", billing.UpfrontRemainingLicenses.text);
            Assert.Equal("Total: 10", billing.UpfrontRemainingLicensesTotal.text);
            Assert.Equal(billing.RemainingLicenseLowColor, billing.UpfrontRemainingLicenses.color);
            Assert.True(billing.UpfrontRemainingLicensesTooltipIcon.transform.parent.gameObject.activeSelf);
            // The one licence in use counts as set to renew. No invitations are pending in the
            // seed.
            Assert.Equal("1 Licenses Set To Renew", billing.UpfrontLicensesToRenewLabel.text);
            Assert.Equal("0 Pending Invitations", billing.UpfrontPendingInvitationsLabel.text);
            Assert.Equal("Total: 5", billing.UpfrontRemainingBaselineLicensesTotal.text);
            AssertNoException();
        }

        [Fact]
        public void J119_PayAsYouGoAndRestrictionPlansShowTheirOwnUsage()
        {
            // The plan type is changed on the server before login, so the first licence load
            // already sees pay-as-you-go.
            SetPlan("pay-as-you-go");
            DataManager data = Login(Admin);
            Billing billing = BillingScreen();
            RunUntilIdle();
            Assert.True(billing.PAYGWrapper.activeSelf);
            Assert.False(billing.UpfrontWrapper.activeSelf);
            // Unpaid, nothing was renewed: the period holds the one user set to renew.
            Assert.Equal("1", billing.PAYGCurrentPeriodCount.text);
            Assert.Equal("0 Renewed Licenses", billing.PAYGRenewedLicensesLabel.text);
            // An unpaid account has never been charged: no previous period.
            Assert.False(billing.PAYGRadialChartPreviousPeriod.gameObject.activeSelf);

            // Each restriction plan type maps to the package name the page shows. The page is
            // reloaded after every change, so each pass tests the mapping on its own.
            foreach ((string plan, string shown) in new[] { ("restriction-small", "Professional"), ("restriction-mid", "Business"), ("restriction-enterprise", "Enterprise") })
            {
                SetPlan(plan);
                // Reopen fetches the licence counts again and re-enables the page. Without it the
                // page would still show the previous plan.
                Reopen(data, billing);
                Assert.True(billing.RestrictionWrapper.activeSelf);
                Assert.Equal(shown + " / Yearly", billing.RestrictionPackageValue.text);
            }
            // After the loop the last plan (enterprise) is shown. The same 9 remaining end users
            // as the upfront case appear in bold, and 2 admin seats remain.
            Assert.Equal("<b>9</b> Remaining", billing.RestrictionEndusersRemaining.text);
            Assert.Equal("<b>2</b> Remaining", billing.RestrictionAdminsRemaining.text);
            Assert.Equal("Independent Users", billing.RestrictionExternalUserLabel.text);
            // With independent users the external-organisation slider's holder is hidden. The
            // holder exists only because BillingScreen wrapped the slider.
            Assert.False(billing.RestrictionExternalOrgSliderWidget.transform.parent.gameObject.activeSelf);
            AssertNoException();
        }

        [Fact]
        public void J119_TheRemainingCountTurnsToTheNoneColourAtZeroAndNormalAboveFifteen()
        {
            // With a total of 1 and the one seeded user using it, 0 remain, which must switch to
            // the none colour.
            SetTotal("Full", 1);
            DataManager data = Login(Admin);
            Billing billing = BillingScreen();
            RunUntilIdle();
            Assert.Equal("0", billing.UpfrontRemainingLicenses.text);
            Assert.Equal(billing.RemainingLicenseNoneColor, billing.UpfrontRemainingLicenses.color);

            // A total of 30 leaves 29, which is above the low band, so the normal colour is used
            // and the tooltip holder is hidden.
            SetTotal("Full", 30);
            Reopen(data, billing);
            Assert.Equal("29", billing.UpfrontRemainingLicenses.text);
            Assert.Equal(billing.RemainingLicenseNormalColor, billing.UpfrontRemainingLicenses.color);
            Assert.False(billing.UpfrontRemainingLicensesTooltipIcon.transform.parent.gameObject.activeSelf);
        }

        // ---- J120: invoices ----

        [Fact]
        public void J120_InvoicesAreListedByYearWithItemsTaxesAndNumbersAndThePdfIsSavedAndOpened()
        {
            // The seed organisation is unpaid and has no invoices, so the year dropdown has no
            // options.
            Login(Admin);
            Billing billing = BillingScreen();
            RunUntilIdle();
            // An unpaid organisation has no invoices: no year to choose.
            Assert.Empty(billing.DropdownInvoices.options);
            // The address lines are joined with <br>. The trailing <br> is the empty telephone
            // slot of the billing address.
            Assert.Equal("Demo Organisation<br>1 Main Street<br>Montreal<br>QC H2X 1Y4, Canada<br>", billing.OrgBillingAddress.text);

            // AddInvoices marks the org paid and adds three invoices across two years. A fresh
            // page is built so it loads them.
            AddInvoices();
            billing = BillingScreen();
            RunUntilIdle();
            // Years are listed newest first, one option per year that has an invoice.
            Assert.Equal(new[] { "2025", "2024" }, billing.DropdownInvoices.options.Select(o => o.text));
            // Index 1 picks the older year. That year holds two invoices, and the rows come back
            // with the later month first.
            billing.DropdownInvoices.value = 1;
            BillingTableInvoice[] rows = Rows(billing);
            Assert.Equal(new[] { "March", "January" }, rows.Select(r => r.Month.text));
            // The amount shown is the invoice's stored total: subtotal 100 plus GST 5.00 plus QST
            // 9.98 gives 114.98.
            Assert.Equal("CA$ 114.98", rows[1].Amount.text);
            Assert.Equal("5", rows[1].NumberOfUsers.text);

            // Opening the preview fills the details panel from the same invoice, including the
            // one-year billing cycle that starts on the invoice date.
            rows[1].ClickPreview();
            Assert.True(billing.InvoiceDetails.activeSelf);
            Assert.Equal("January 2024 INVOICE", billing.InvoiceDetailTitle.text);
            Assert.Equal("CA$ 114.98", billing.TotalValue.text);
            Assert.Equal("January 15, 2024 - January 14, 2025", billing.EndBillCycleDate.text);
            InvoiceItemRow item = billing.InvoiceItemContainer.GetChild(0).GetComponent<InvoiceItemRow>();
            // For the licence item, base 100 with 15% off gives a line total of 85.00. The
            // discount shows as a percentage because its type is "percentage".
            Assert.Equal(new[] { "Licences", "Yearly", "5", "CA$ 100.00", "15%", "CA$ 85.00" },
                new[] { "_name", "_type", "_quantity", "_amount", "_discount", "_total" }.Select(f => SceneBuilder.Get<TextMeshProUGUI>(item, f).text));
            // Each tax row pairs its name and rate with its stored value.
            Assert.Equal(new[] { "GST (5%) CA$ 5.00", "QST (9.975%) CA$ 9.98" }, Enumerable.Range(0, billing.TaxContainer.childCount)
                .Select(i => billing.TaxContainer.GetChild(i).GetComponent<InvoiceTaxItem>()).Select(t => SceneBuilder.Get<TextMeshProUGUI>(t, "_label").text + " " + SceneBuilder.Get<TextMeshProUGUI>(t, "_value").text));
            // The org's PST number appears under the QST label. HST is empty, so its line is
            // hidden.
            Assert.Equal("GST: #123456789", billing.GSTNum.text);
            Assert.Equal("QST: #1234567890", billing.QSTNum.text);
            Assert.False(billing.HSTNum.gameObject.activeSelf);
            // The subtotal is the invoice's stored subtotal, not the sum of the discounted item
            // totals.
            Assert.Equal("CA$ 100.00", billing.Subtotal.text);

            // The download is a request, so RunUntilIdle is needed before the file exists. The
            // file name carries the invoice number.
            rows[1].ClickDownload();
            RunUntilIdle();
            string file = Path.Combine(_home, "Downloads", "VELVOLIO-Invoice-INV-1.pdf");
            // The saved PDF is opened right after it is written, so it is the last URL opened.
            Assert.Equal(file, Application.OpenedURLs.Last());
            Assert.Contains("Invoice number: INV-1", File.ReadAllText(file));
            Assert.Equal("The invoice has been saved to your Downloads folder.", NotificationsManager.Notifications.Last().Message);
            AssertNoException();
        }

        [Fact]
        public void J120_WithoutADownloadsFolderThePdfIsSavedInTheAppDataAndAMissingInvoiceIsReported()
        {
            // Removing Downloads forces the fallback folder. The invoices are added before login,
            // so the first page load already lists them.
            Directory.Delete(Path.Combine(_home, "Downloads"));
            AddInvoices();
            Login(Admin);
            Billing billing = BillingScreen();
            RunUntilIdle();
            // Index 0 is the newest year, which has the single invoice INV-3.
            billing.DropdownInvoices.value = 0;
            BillingTableInvoice row = Rows(billing)[0];

            row.ClickDownload();
            RunUntilIdle();
            // With no Downloads folder, the file goes to the app's persistent data folder.
            string file = Path.Combine(Application.persistentDataPath, "VELVOLIO-Invoice-INV-3.pdf");
            Assert.Equal(file, Application.OpenedURLs.Last());
            Assert.True(File.Exists(file));
            // The fallback notice must not claim the file went to Downloads.
            Assert.DoesNotContain("Downloads", NotificationsManager.Notifications.Last().Message);

            // The store is shared with the server's request threads, so it is changed under its
            // lock.
            lock (Server.Store.Lock)
            {
                Server.Store.Orgs[0].Invoices.Clear();
            }
            // The same row is downloaded again after the server lost every invoice. The page must
            // report it, hide the row's loader, and open no second PDF.
            row.ClickDownload();
            RunUntilIdle();
            Assert.Equal("Invoice not found.", NotificationsManager.Notifications.Last().Message);
            Assert.False(row.Loader.activeSelf);
            Assert.Single(Application.OpenedURLs, u => u.EndsWith(".pdf"));
        }

        // ---- J121: the payment card ----

        [Fact]
        public void J121_TheCardIsChangedOnTheExternalPageOrThroughTheFormAndTheAccountStaysUnpaid()
        {
            DataManager data = Login(Admin);
            Billing billing = BillingScreen();
            RunUntilIdle();
            Assert.False(billing.PaymentLoader.activeSelf);

            // The change button does two things. It masks the card number with asterisks, and it
            // opens the external update page, built from the login URL plus the access token.
            billing.ChangePaymentButton.onClick.Invoke();
            Assert.Equal("****************", billing.CardNumberInput.text);
            Assert.Equal(data.ConfigData.LoginURL + "update-cc/" + data.AccessToken + "/", Application.OpenedURLs.Last());

            FillCard(billing, "Ada", "Admin", "4242 4242 4242 4242", "123");
            RunUntilIdle();
            // _saved is true only when the callback reported success.
            Assert.True(_saved);
            Assert.Equal("Payment information updated successfully", NotificationsManager.Notifications.Last().Message);
            // After a save, the form shows the card number masked down to its last four digits.
            // The expiry dropdowns show the two-digit month and year.
            Assert.Equal("************4242", billing.CardNumberInput.text);
            Assert.Equal("03", billing.MonthInput.text);
            Assert.Equal(((DateTime.Now.Year + 1) % 100).ToString("00"), billing.YearInput.text);
            lock (Server.Store.Lock)
            {
                Org org = Server.Store.Orgs[0];
                // The server stored the masked number, the first name and month 3. Saving a card
                // does not mark the org as paid.
                Assert.Equal(("************4242", "Ada", 3), (org.MaskedCardNumber, org.CardFirstName, org.CardExpirationMonth));
                Assert.False(org.IsPaid);
            }
            AssertNoException();
        }

        [Fact]
        public void J121_AnEmptyFormAShortCardARefusedCardAndAnUnreachableServerAreReported()
        {
            Login(Admin);
            Billing billing = BillingScreen();
            RunUntilIdle();
            // Reads the Image that the CustomOutline added in BillingScreen colours, so a field's
            // error state can be checked.
            Image Outline(Component field) => SceneBuilder.Get<Image>(field.GetComponent<CustomOutline>(), "_outline");

            // Submitting the untouched form fails at once. Assert.False on a nullable fails on
            // null, so this also proves the callback ran.
            billing.SubmitUpdatePaymentInfo(ok => _saved = ok);
            Assert.False(_saved);
            Assert.Equal("Please enter in your new payment information", NotificationsManager.Notifications.Last().Message);
            // On an empty form the year dropdown's outline turns to the error colour.
            Assert.Equal(billing.ErrorColor, Outline(billing.YearInputUpdate).color);

            // Cleared so the next check can compare the whole list of messages in order.
            NotificationsManager.Notifications.Clear();
            // The last name is blank, the card has 4 digits and the CVV has 2. Each raises its own
            // message in field order, while the valid first name keeps a normal outline.
            FillCard(billing, "Ada", " ", "4242", "12");
            Assert.False(_saved);
            Assert.Equal(new[] { "Please enter a valid last name", "Please enter a valid card number", "Please enter a valid 3 digit CVV" }, NotificationsManager.Notifications.Select(n => n.Message));
            Assert.NotEqual(billing.ErrorColor, Outline(billing.FirstNameInputUpdate).color);
            Assert.Equal(billing.ErrorColor, Outline(billing.CVVInputUpdate).color);

            // This number passes the form's checks but the server refuses it, so the callback
            // reports false with the server's message.
            FillCard(billing, "Ada", "Admin", "4242 4242 4242 4241", "123");
            RunUntilIdle();
            Assert.False(_saved);
            Assert.Equal("Card information does not match any records. Please check that the information is correct", NotificationsManager.Notifications.Last().Message);

            DataManager.ConfigData.WebserviceURL = "http://127.0.0.1:9";
            FillCard(billing, "Ada", "Admin", "4242 4242 4242 4242", "123");
            RunUntilIdle();
            Assert.False(_saved);
            lock (Server.Store.Lock)
            {
                Assert.Equal("", Server.Store.Orgs[0].MaskedCardNumber);
            }
        }

        // ---- J122: billing and shipping addresses ----

        [Fact]
        public void J122_TheShippingAddressIsEditedInThePopupSavedAndShownAndReopensAsSaved()
        {
            Login(Admin);
            Billing billing = BillingScreen();
            RunUntilIdle();
            // One popup serves both addresses. Its title and fields depend on which edit method
            // opened it.
            PopupChangeAddresses popup = billing.UpdateAddressPopup;

            billing.EditShippingAddress();
            Assert.True(popup.gameObject.activeInHierarchy);
            Assert.Equal("Shipping Address", popup.Addr_Title.text);
            // The popup opens on the stored shipping address, shown as the country and state
            // names.
            Assert.Equal(("Canada", "Quebec"), (Shown(popup.Addr_Country), Shown(popup.Addr_State)));
            // Unticking same-as gives separate fields, with the full country list and the current
            // country's 13 states.
            popup.Addr_SameAs.isOn = false;
            Assert.Equal((249, 13), (popup.Addr_Country.options.Count, popup.Addr_State.options.Count));
            // Index 1 is the country whose list has 51 states. The state list reloads as soon as
            // the country changes.
            popup.Addr_Country.value = 1;
            Assert.Equal(51, popup.Addr_State.options.Count);
            // The state is picked by its name rather than a fixed index, so the list's order
            // doesn't matter.
            popup.Addr_State.value = popup.Addr_State.options.FindIndex(o => o.text == "New York");
            popup.Addr_Line1.text = "5 Broadway";
            popup.Addr_City.text = "New York";
            popup.Addr_PostalCode.text = "10004";
            popup.Addr_Telephone.text = "555-0100";
            popup.SubmitButton.onClick.Invoke();
            RunUntilIdle();

            // A successful save closes the popup, and the page text now shows the new shipping
            // address ending with its telephone.
            Assert.False(popup.gameObject.activeSelf);
            Assert.Equal("Your addresses have been updated successfully", NotificationsManager.Notifications.Last().Message);
            Assert.Equal("Demo Organisation<br>5 Broadway<br>New York<br>NY 10004, US<br>555-0100", billing.OrgShippingAddress.text);
            // The billing address must be untouched, since same-as was turned off.
            Assert.Equal("Demo Organisation<br>1 Main Street<br>Montreal<br>QC H2X 1Y4, Canada<br>", billing.OrgBillingAddress.text);
            lock (Server.Store.Lock)
            {
                Org org = Server.Store.Orgs[0];
                // The server stores the country and state as codes. It also records that billing
                // is no longer the same as shipping.
                Assert.Equal(("US", "NY", "Ada Admin", false), (org.ShippingAddress.Country, org.ShippingAddress.State, org.ShippingAddress.ContactName, org.IsBillingSameAsShipping));
                Assert.Equal("", org.BillingAddress.Telephone);
            }

            // Reopening reads the saved codes back into names.
            billing.EditShippingAddress();
            Assert.Equal(("United States", "New York"), (Shown(popup.Addr_Country), Shown(popup.Addr_State)));
            AssertNoException();
        }

        [Fact]
        public void J122_AMissingFieldIsRefusedAndAnUnreachableServerGivesThePopupBack()
        {
            Login(Admin);
            Billing billing = BillingScreen();
            RunUntilIdle();
            PopupChangeAddresses popup = billing.UpdateAddressPopup;

            billing.EditShippingAddress();
            // The shipping form has a contact and phone row. Its empty telephone is the first
            // field refused.
            Assert.True(popup.ContactAndPhoneRow.activeSelf);
            popup.SubmitButton.onClick.Invoke();
            Assert.Equal("Please enter a telephone number", NotificationsManager.Notifications.Last().Message);
            // A refused form stays open and can still be submitted.
            Assert.True(popup.gameObject.activeSelf && popup.SubmitButton.interactable);

            billing.EditBillingAddress();
            // The billing form has no contact or phone row.
            Assert.False(popup.ContactAndPhoneRow.activeSelf);
            // Index 2 is a country without a state list, so the free-text state input is shown
            // instead.
            popup.Addr_Country.value = 2;
            Assert.True(popup.Addr_StateInput.gameObject.activeSelf);
            // A city of only a space counts as missing.
            popup.Addr_City.text = " ";
            popup.SubmitButton.onClick.Invoke();
            Assert.Equal("Please enter a city", NotificationsManager.Notifications.Last().Message);

            popup.Addr_City.text = "Paris";
            // A failed save hides the loader and keeps the popup open and submittable. The
            // server's billing city stays as seeded.
            DataManager.ConfigData.WebserviceURL = "http://127.0.0.1:9";
            popup.SubmitButton.onClick.Invoke();
            RunUntilIdle();
            Assert.False(popup.Addr_Loader.activeSelf);
            Assert.True(popup.gameObject.activeSelf && popup.SubmitButton.interactable);
            lock (Server.Store.Lock)
            {
                Assert.Equal("Montreal", Server.Store.Orgs[0].BillingAddress.City);
            }
        }

        // ---- J123: countries and states by code ----

        [Fact]
        public void J123_CountriesAndStatesAreFoundByTheirCode()
        {
            Login(Admin);
            // The lookups exercise the country and state tables the address popup uses, and they
            // need the login's loaded data.
            Assert.Equal("United States", Utils.CountryHelper.GetCountryByCode("US").CountryName);
            Assert.Equal("New York", Utils.CountryHelper.GetUSStateByCode("NY").StateName);
            Assert.Equal("Quebec", Utils.CountryHelper.GetCAStateByCode("QC").StateName);
            Assert.Equal(("Germany", "Florida", "Alberta"), (Utils.CountryHelper.GetCountryByCode("DE").CountryName, Utils.CountryHelper.GetUSStateByCode("FL").StateName, Utils.CountryHelper.GetCAStateByCode("AB").StateName));
            // Codes are matched exactly, so a lower-case code finds nothing.
            Assert.Null(Utils.CountryHelper.GetCountryByCode("us"));
            // A US state code is not found among the Canadian provinces.
            Assert.Null(Utils.CountryHelper.GetCAStateByCode("NY"));
        }

        // ---- J124: the end user's subscription ----

        [Fact]
        public void J124_TheEndUserTurnsAutoRenewOffWithAReasonAndOnAgain()
        {
            Login(EndUser);
            // The true argument builds the end-user variant of the page.
            Billing billing = BillingScreen(true);
            RunUntilIdle();
            // Unpaid: no subscription to show.
            Assert.Equal("Your subscription could not be retrieved. Please contact support@helpdesk.example for help.", billing.LicenseTitle.text);
            Assert.False(billing.LicenseToggle.transform.parent.gameObject.activeSelf);

            // A fresh page is built after the server flips to paid, so the subscription is fetched
            // again.
            Server.Store.SetPaid("org-1", true);
            billing = BillingScreen(true);
            RunUntilIdle();
            Assert.True(billing.LicenseToggle.IsOn);
            Assert.Equal("VELVOLIO Yearly", billing.LicenseTitle.text);
            Assert.Equal("Account renewal date:", billing.LicenseExpirationDateLabel.text);
            // The renewal charge comes from the seed's price, shown with tax excluded.
            Assert.Equal("You will be charged <b>CA$ 0.00</b> upon renewal (Tax not incl.)", billing.LicenseStatus.text);

            PopupSubscriptionCancellation popup = billing.PopupCancelRenewal;
            // Turning auto-renew off does not call the server directly. It opens the cancellation
            // popup first.
            Toggle(billing.LicenseToggle);
            Assert.True(popup.gameObject.activeInHierarchy);
            // Next stays disabled until a reason is chosen. OnToggleSwitched, wired in
            // BillingScreen, enables it.
            Assert.False(popup.NextPageBtn.interactable);
            // Child 0 is the first reason BillingScreen created, "Too expensive", which is why the
            // server later stores that reason.
            popup.ToggleGroup.transform.GetChild(0).GetComponent<Toggle>().isOn = true;
            Assert.True(popup.NextPageBtn.interactable);
            popup.SwitchToPage(2);
            popup.Feedback.text = "Maybe next year.";
            popup.SubmitButton.onClick.Invoke();
            RunUntilIdle();

            Assert.False(popup.gameObject.activeSelf);
            Assert.Equal("Auto-renew has been turned off.", NotificationsManager.Notifications.Last().Message);
            // With auto-renew off, the label changes to an expiry date and the renewal charge line
            // is hidden.
            Assert.Equal("Expiry date:", billing.LicenseExpirationDateLabel.text);
            Assert.False(billing.LicenseStatus.gameObject.activeSelf);
            Assert.False(DataManager.AllUserInfo.Data.LicenseIsAutoRenew);
            // The stored user keeps the reason and the typed feedback alongside the flag.
            Assert.Equal(StoredUser(u => (u.IsAutoRenew, u.CancelReason, u.CancelFeedback)), (false, "Too expensive", "Maybe next year."));

            // Turning auto-renew back on calls the server straight away, without any popup.
            Toggle(billing.LicenseToggle);
            RunUntilIdle();
            Assert.Equal("Auto-renew has been turned on.", NotificationsManager.Notifications.Last().Message);
            Assert.True(StoredUser(u => u.IsAutoRenew));
            Assert.False(billing.LicenseLoader.activeSelf);
            AssertNoException();
        }

        [Fact]
        public void J124_AnExpiredSubscriptionIsReactivatedOnlyOnceTheAccountIsPaid()
        {
            // The licence expired three days ago and the org is paid, so the page offers
            // reactivation instead of the toggle.
            StoredUser(u => u.LicenseExpirationDate = Store.ToApiDate(DateTime.UtcNow.AddDays(-3)));
            Server.Store.SetPaid("org-1", true);
            Login(EndUser);
            Billing billing = BillingScreen(true);
            RunUntilIdle();
            Assert.True(billing.LicenseReactivate.activeSelf);
            Assert.False(billing.LicenseToggle.transform.parent.gameObject.activeSelf);

            // The server goes unpaid after the page loaded, so the reactivation request is
            // refused.
            Server.Store.SetPaid("org-1", false);
            billing.LicenseReactivateButton.onClick.Invoke();
            // The confirm popup names the plan and the charge before anything is sent.
            Assert.Equal("Are you sure you want to renew your subscription to VELVOLIO Yearly?\n\nYour method of payment will be charged CA$ 0.00.", billing.PopupConfirm.MessageText.text);
            billing.PopupConfirm.SubmitButton.onClick.Invoke();
            RunUntilIdle();
            Assert.Equal("We weren't able to re-activate your subscription. Please contact us at support@helpdesk.example.", NotificationsManager.Notifications.Last().Message);
            // A refused reactivation leaves the button usable so it can be tried again.
            Assert.True(billing.LicenseReactivateButton.interactable);

            Server.Store.SetPaid("org-1", true);
            billing.LicenseReactivateButton.onClick.Invoke();
            billing.PopupConfirm.SubmitButton.onClick.Invoke();
            RunUntilIdle();
            // Success hides the reactivate section, turns the toggle on, and hides the dashboard's
            // start-button lock.
            Assert.Equal("Your SyleRio subscription has been re-activated.", NotificationsManager.Notifications.Last().Message);
            Assert.False(billing.LicenseReactivate.activeSelf);
            Assert.True(billing.LicenseToggle.IsOn);
            Assert.False(billing.PopulateEndUserDashboard.LockStartExercises[0].gameObject.activeSelf);
            Assert.True(StoredUser(u => u.IsAutoRenew));
            AssertNoException();
        }

        [Fact]
        public void J124_AFailedOrUnreachableCancellationLeavesTheToggleUsable()
        {
            Server.Store.SetPaid("org-1", true);
            Login(EndUser);
            Billing billing = BillingScreen(true);
            RunUntilIdle();
            PopupSubscriptionCancellation popup = billing.PopupCancelRenewal;

            // The toggle opens the popup and its submit is pressed at once. With the request
            // failing, the popup must close with its loader hidden, the toggle's button must stay
            // usable, and the stored flag must stay on.
            DataManager.ConfigData.WebserviceURL = "http://127.0.0.1:9";
            Toggle(billing.LicenseToggle);
            popup.SubmitButton.onClick.Invoke();
            RunUntilIdle();
            Assert.False(popup.Loader.activeSelf);
            Assert.False(popup.gameObject.activeSelf);
            Assert.True(SceneBuilder.Get<Button>(billing.LicenseToggle, "_toggleButton").interactable);
            Assert.Equal("Oops, something went wrong. Please try again later.", NotificationsManager.Notifications.Last().Message);
            Assert.True(StoredUser(u => u.IsAutoRenew));
        }

        [Fact]
        public void J124_WithAutoRenewOffTheDaysLeftCountDownWithTheAlertAtFiveAndTheHeaderFollows()
        {
            Server.Store.SetPaid("org-1", true);
            StoredUser(u => u.IsAutoRenew = false);
            DataManager data = Login(EndUser);
            // Each case sets a new expiry on the server and builds a fresh page. 8 days shows no
            // alert, while 3 and 1 are within the five-day band and show it.
            foreach ((int days, string text, bool alert) in new[] { (8, "8 days left", false), (3, "3 days left", true), (1, "1 day left", true) })
            {
                // The extra hour keeps the expiry past the whole-day mark, so a cutoff landing
                // exactly on it doesn't lose a day. For example, 3 days and an hour still reads as
                // 3.
                StoredUser(u => u.LicenseExpirationDate = Store.ToApiDate(DateTime.UtcNow.AddDays(days).AddHours(1)));
                Billing billing = BillingScreen(true);
                RunUntilIdle();
                Assert.Equal("Expiry date:", billing.LicenseExpirationDateLabel.text);
                Assert.False(billing.LicenseToggle.IsOn);
                Assert.Equal((text, alert), (billing.LicenseExpirationRemainingDays.text, billing.LicenseExpirationAlertIconBackground.enabled));
                Assert.True(billing.LicenseExpirationRemainingDaysSection.activeSelf);
                // Only in the alert band does the page update the header's tooltip text. The
                // header's text drops " left" and ends with a full stop.
                if (alert)
                {
                    // The page refreshes the header's notice with the new termination date.
                    Assert.Equal("Your account is set to expire in " + text.Replace(" left", "."), SceneBuilder.Get<SyleRio.Tooltip.TooltipHoverItem>(billing.LicenseStatusManager, "_licenseExpirationHeaderTooltip").Text);
                }
                // The page also updates the user's termination date, which must land the same
                // number of days after today.
                Assert.Equal(days, (data.AllUserInfo.Data.LicenseTerminationDate.ToDateTimeAPI(true) - DateTime.Today).Days);
            }
            AssertNoException();
        }

        // ---- J125: the header's licence-expiry notice ----

        [Fact]
        public void J125_TheHeaderShowsTheExpiryNoticeAtTenDaysAndTheWarningAtFive()
        {
            UserInfo user = Login(EndUser).AllUserInfo.Data;
            // The header's menu, icon and tooltip start hidden, so each check sees only what the
            // refresh turned on.
            LicenseStatusManager header = SceneBuilder.Screen<LicenseStatusManager>(h =>
            {
                foreach (string field in new[] { "_licenseExpirationMenu", "_licenseExpirationMenuIcon" })
                {
                    SceneBuilder.Get<GameObject>(h, field).SetActive(false);
                }
                SceneBuilder.Get<SyleRio.Tooltip.TooltipHoverItem>(h, "_licenseExpirationHeaderTooltip").gameObject.SetActive(false);
            });
            GameObject menu = SceneBuilder.Get<GameObject>(header, "_licenseExpirationMenu");
            GameObject icon = SceneBuilder.Get<GameObject>(header, "_licenseExpirationMenuIcon");
            SyleRio.Tooltip.TooltipHoverItem tooltip = SceneBuilder.Get<SyleRio.Tooltip.TooltipHoverItem>(header, "_licenseExpirationHeaderTooltip");

            // The seeded user renews automatically, so the header shows nothing.
            header.RefreshHeaderExpirationStatus(user);
            Assert.False(menu.activeSelf);

            user.LicenseIsAutoRenew = false;
            // Days out, whether the menu shows, whether the warning icon shows, and the tooltip
            // text. The notice shows within ten days and the warning within five. A date already
            // past reads as today.
            foreach ((int days, bool shown, bool warned, string text) in new[] { (20, false, false, null), (8, true, false, null), (3, true, true, "Your account is set to expire in 3 days."),
                (1, true, true, "Your account is set to expire in 1 day."), (-2, true, true, "Your account is set to expire today.") })
            {
                // Noon on the target day keeps the day count whole whatever the current time.
                user.LicenseTerminationDate = DateTime.Today.AddDays(days).AddHours(12).ToStringAPI();
                header.RefreshHeaderExpirationStatus(user);
                // days is kept in the tuple so a failure message says which case broke.
                Assert.Equal((days, shown, warned), (days, menu.activeSelf, icon.activeSelf));
                if (text != null)
                {
                    Assert.Equal(text, tooltip.Text);
                }
            }

            // With auto-renew on again, both the menu and the tooltip are hidden whatever the
            // date.
            user.LicenseIsAutoRenew = true;
            header.RefreshHeaderExpirationStatus(user);
            Assert.False(menu.activeSelf || tooltip.gameObject.activeSelf);
        }

        // ---- helpers ----

        /// <summary>
        /// The billing page: the parts the code shows or hides through their holder each in a
        /// holder of their own, the popups on the page's popup layer, the invoice row template as
        /// the list's first child, the item and tax prefabs, the card form's dropdowns and outlines.
        /// </summary>
        private static Billing BillingScreen(bool endUser = false, Action<Billing> beforeAwake = null)
        {
            // Runs the setup below on the page's objects. Every change here must be in place
            // before the page uses them.
            return SceneBuilder.Screen<Billing>(b =>
            {
                b.IsEndUser = endUser;
                b.RemainingLicenseNormalColor = Color.white;
                b.RemainingLicenseLowColor = new Color(1f, 0.8f, 0f);
                b.RemainingLicenseNoneColor = Color.red;
                // Each listed part gets its own holder. The page shows or hides a part through its
                // parent, and without the holder that would toggle the part's siblings too.
                foreach (Component part in new Component[] { b.UpfrontRemainingLicensesTooltipIcon, b.UpfrontRemainingBaselineLicensesTotal, b.PAYGPreviousPeriodTooltip,
                    b.PAYGRemainingBaselineLicensesTotal, b.RestrictionExternalOrgSliderWidget, b.RestrictionExternalUserLabel, b.RestrictionBaselineSliderWidget,
                    b.RestrictionEndusersSliderWidget, b.RestrictionAdminsSliderWidget, b.LicenseExpirationDateLabel, b.LicenseToggle })
                {
                    Transform holder = new GameObject(part.name + "Holder", typeof(RectTransform)).transform;
                    holder.SetParent(part.transform.parent, false);
                    part.transform.SetParent(holder, false);
                }
                // Each ring of a radial chart is a filled image.
                foreach (RadialChart chart in new[] { b.UpfrontRadialChart, b.PAYGRadialChartPreviousPeriod, b.PAYGRadialChartCurrentPeriod })
                {
                    SceneBuilder.Get<RadialChartFill>(chart, "_radialChartFill1").gameObject.AddComponent<Image>();
                    SceneBuilder.Get<RadialChartFill>(chart, "_radialChartFill2").gameObject.AddComponent<Image>();
                }
                // The popups sit under one inactive layer and start closed. Each popup is told
                // that layer is its parent, so opening one shows it.
                GameObject popups = new GameObject("Popups", typeof(RectTransform));
                popups.transform.SetParent(b.transform, false);
                foreach (PopupManager popup in new PopupManager[] { b.PopupConfirm, b.PopupCancelRenewal, b.UpdateAddressPopup })
                {
                    popup.gameObject.SetActive(false);
                    popup.transform.SetParent(popups.transform, false);
                    popup.PopupParent = popups;
                }
                popups.SetActive(false);
                // The address popup comes with a Billing of its own, which is destroyed so the
                // popup works on this page instead.
                UnityEngine.Object.DestroyImmediate(b.UpdateAddressPopup.Billing.gameObject);
                b.UpdateAddressPopup.Billing = b;
                // The end-user dashboard holding the page: only its start-button locks are used.
                b.PopulateEndUserDashboard.gameObject.SetActive(false);
                // A single lock stands in for the start-button locks, which the reactivation test
                // checks.
                b.PopulateEndUserDashboard.LockStartExercises = new[] { SceneBuilder.Screen<SyleRio.Tooltip.TooltipHoverLock>(null, b.transform) };
                // The invoice row template is the list's first child, which is why Rows skips
                // child 0.
                b.InvoiceListItem = SceneBuilder.Screen<BillingTableInvoice>(null, b.InvoiceListContent).gameObject;
                // Item rows share the header's widths: name 3 and discount 1.
                b.InvoiceItemPrefab = Prefab<InvoiceItemRow>(row =>
                {
                    SceneBuilder.Get<TextMeshProUGUI>(row, "_name").gameObject.AddComponent<LayoutElement>().flexibleWidth = 3;
                    SceneBuilder.Get<TextMeshProUGUI>(row, "_discount").gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
                }).gameObject;
                b.TaxPrefab = Prefab<InvoiceTaxItem>().gameObject;
                b.ItemNameHeader.flexibleWidth = 3;
                b.ItemDiscountHeader.flexibleWidth = 1;
                // Each dropdown gets a hidden Label and a Placeholder child.
                foreach (DropdownPlaceholder dropdown in new[] { b.MonthInputUpdate, b.YearInputUpdate, b.DropdownInvoices, b.UpdateAddressPopup.Addr_Country, b.UpdateAddressPopup.Addr_State })
                {
                    SceneBuilder.Child<TextMeshProUGUI>(dropdown, "Label").gameObject.SetActive(false);
                    SceneBuilder.Child<TextMeshProUGUI>(dropdown, "Placeholder");
                }
                // Each card-form field gets a CustomOutline whose image is a child named Outline.
                // The tests read its colour to tell whether the field is in error.
                foreach (Component field in new Component[] { b.FirstNameInputUpdate, b.LastNameInputUpdate, b.CardNumberInputUpdate, b.CVVInputUpdate, b.MonthInputUpdate, b.YearInputUpdate })
                {
                    SceneBuilder.Set(field.gameObject.AddComponent<CustomOutline>(), "_outline", SceneBuilder.Child<Image>(field, "Outline"));
                }
                // Month options run 01 to 12, so index 2 is "03". Year options are ten years from
                // the current one, so index 1 is next year.
                b.MonthInputUpdate.options = Enumerable.Range(1, 12).Select(m => new DropdownPlaceholder.OptionData(m.ToString("00"))).ToList();
                b.YearInputUpdate.options = Enumerable.Range(DateTime.Now.Year, 10).Select(y => new DropdownPlaceholder.OptionData(y.ToString())).ToList();
                ToggleGroup reasons = b.PopupCancelRenewal.ToggleGroup;
                // The reasons are grouped toggles, each with a label and wired to the popup's
                // handler. Their order sets which reason child 0 is.
                foreach (string reason in new[] { "Too expensive", "Not using it enough", "Other" })
                {
                    Toggle toggle = SceneBuilder.Child<Toggle>(reasons, reason);
                    toggle.group = reasons;
                    SceneBuilder.Child<TextMeshProUGUI>(toggle, "Label").text = reason;
                    toggle.onValueChanged.AddListener(b.PopupCancelRenewal.OnToggleSwitched);
                }
                // Runs last, so a caller's changes come after all of the above.
                beforeAwake?.Invoke(b);
            });
        }

        /// <summary>
        /// Changes only the full licence's payment type. The page sees it on its next licence load.
        /// </summary>
        private void SetPlan(string paymentType)
        {
            lock (Server.Store.Lock)
            {
                Server.Store.Orgs[0].Licences.First(l => l.Type == "Full").PaymentType = paymentType;
            }
        }

        /// <summary>
        /// Changes a licence type's total, which sets the remaining count at its next load.
        /// </summary>
        private void SetTotal(string type, int total)
        {
            lock (Server.Store.Lock)
            {
                Server.Store.Orgs[0].Licences.First(l => l.Type == type).Total = total;
            }
        }

        /// <summary>
        /// The licence counts loaded again, as the dashboard does, and the page opened again.
        /// </summary>
        private static void Reopen(DataManager data, Billing billing)
        {
            // The new counts are fetched first. Switching the page off and on then makes it redraw
            // from them.
            data.GetUserLicensesAvailability();
            RunUntilIdle();
            billing.gameObject.SetActive(false);
            billing.gameObject.SetActive(true);
            RunUntilIdle();
        }

        /// <summary>
        /// Runs under the store's lock on the end user's record. The lambdas here either read
        /// fields or assign one; an assignment yields the value assigned.
        /// </summary>
        private T StoredUser<T>(Func<User, T> read)
        {
            lock (Server.Store.Lock)
            {
                return read(Server.Store.FindUserByEmail(EndUser));
            }
        }

        /// <summary>
        /// Three CAD invoices, two in 2024 (January: 5 licences at 15% off, GST and QST) and one
        /// in 2025, and the organisation's tax numbers: it has paid.
        /// </summary>
        private void AddInvoices()
        {
            // Paid first, since an unpaid org has no invoices to show.
            Server.Store.SetPaid("org-1", true);
            // Every invoice has the same two items and taxes. The discounted licence line comes to
            // 85, and the one-off setup has no discount and no user count.
            InvoiceListInfo Invoice(string number, string date, float subtotal, float amount) => new InvoiceListInfo
            {
                InvoiceNumber = number, InvoiceDate = date, InvoiceSubtotal = subtotal, InvoiceAmount = amount, InvoiceCurrency = "CAD",
                Items = new[]
                {
                    new InvoiceItem { Name = "Licences", Type = "Yearly", BaseAmount = 100, Discount = 0.15f, DiscountType = "percentage", NbOfUsers = "5" },
                    new InvoiceItem { Name = "Setup", Type = "OneTime", BaseAmount = 15, Discount = 0, DiscountType = "amount", NbOfUsers = "" },
                },
                Taxes = new[] { new InvoiceTax { Name = "GST", Rate = 0.05, Value = 5f }, new InvoiceTax { Name = "QST", Rate = 0.09975, Value = 9.98f } },
            };
            lock (Server.Store.Lock)
            {
                Org org = Server.Store.Orgs[0];
                // Added newest first, but the page still sorts by year and month.
                org.Invoices.Add(Invoice("INV-3", "2025-01-15T10:00:00", 100, 114.98f));
                org.Invoices.Add(Invoice("INV-2", "2024-03-15T10:00:00", 100, 114.98f));
                org.Invoices.Add(Invoice("INV-1", "2024-01-15T10:00:00", 100, 114.98f));
                // Only GST and PST are set. The empty HST is what hides the HST line.
                org.TaxNumbers = new TaxNumbers { GST = "123456789", PST = "1234567890", HST = "" };
            }
        }

        private static BillingTableInvoice[] Rows(Billing billing)
        {
            // Starts at 1 to skip the template. The result has childCount minus one rows, in the
            // page's display order.
            return Enumerable.Range(1, billing.InvoiceListContent.childCount - 1).Select(i => billing.InvoiceListContent.GetChild(i).GetComponent<BillingTableInvoice>()).ToArray();
        }

        /// <summary>
        /// Fills the in-app card form (expiring in March next year) and submits it.
        /// </summary>
        private void FillCard(Billing billing, string first, string last, string card, string cvv)
        {
            billing.FirstNameInputUpdate.text = first;
            billing.LastNameInputUpdate.text = last;
            billing.CardNumberInputUpdate.text = card;
            billing.CVVInputUpdate.text = cvv;
            // Index 2 is "03", which is March.
            billing.MonthInputUpdate.value = 2;
            // Index 1 is next year, given the options BillingScreen builds.
            billing.YearInputUpdate.value = 1;
            // Cleared so the assertions see only this submit's result.
            _saved = null;
            billing.SubmitUpdatePaymentInfo(ok => _saved = ok);
        }

        private static string Shown(DropdownPlaceholder dropdown)
        {
            // The text of the selected option, which is what the dropdown displays.
            return dropdown.options[dropdown.value].text;
        }

        /// <summary>
        /// A press on the switch's button.
        /// </summary>
        private static void Toggle(ToggleSwitch toggle)
        {
            // The switch is pressed through its button, as a click would, rather than by setting
            // its state, so the page's handler runs.
            SceneBuilder.Get<Button>(toggle, "_toggleButton").onClick.Invoke();
        }

        /// <summary>
        /// A prefab: built as its scene object would be, held under an inactive object so that it
        /// does not run, while its copies come out active.
        /// </summary>
        private static T Prefab<T>(Action<T> beforeAwake = null) where T : MonoBehaviour
        {
            // Each call makes a new inactive holder. The built object stays dormant there, while
            // the copies the page makes come out active.
            GameObject assets = new GameObject("Prefabs");
            assets.SetActive(false);
            return SceneBuilder.Screen(beforeAwake, assets.transform);
        }


        private void AssertNoException()
        {
            // Any exception the engine logged during the test fails it, and the log entries are
            // shown in the message.
            string[] entries = LoggedExceptions();
            Assert.True(entries.Length == 0, string.Join("\n", entries));
        }
    }
}
