/*
 * Drives a billing screen in Unity: it loads license usage, invoices, addresses and payment
 * details through web API calls and writes them into the UI fields assigned below. Start issues
 * the invoice-list and payment-info requests. The invoice callback fills a year dropdown, whose
 * changes build invoice rows, and each row either opens the detail panel or downloads its PDF.
 * OnEnable fetches license usage again for admins each time the object is enabled, and picks the
 * upfront, pay-as-you-go or restriction layout from the stored payment type. For end users,
 * license status is requested only inside the payment-info callback, after the currency prefix is
 * cached, so license amounts can be formatted. invoicesList, currency and licenseStatus are shared
 * state filled by these callbacks and read by the edit, popup and toggle handlers.
 */
using System;
using System.Linq;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// MonoBehaviour whose public fields are serialized references set in the inspector; each [Header]
/// group matches the screen section it fills.
/// </summary>
public class Billing : MonoBehaviour
{
    /// <summary>
    /// IsEndUser picks the mode. When true, the license usage panel is skipped and the license
    /// status section with its auto-renew toggle is used. When false, that section is hidden and
    /// usage is fetched in OnEnable. The flag is also passed to every invoice row.
    /// </summary>
    [Header("UI")]
    public bool IsEndUser;
    public TextMeshProUGUI NumberOfUsersHeader;

    [Header("License Status")]
    public GameObject LicenseStatusSection;
    public TMP_Text LicenseTitle;
    public TMP_Text LicenseStatus;
    public TMP_Text LicenseExpirationDateLabel;
    public TMP_Text LicenseExpirationDate;
    public GameObject LicenseExpirationRemainingDaysSection;
    public Image LicenseExpirationAlertIconBackground;
    public TMP_Text LicenseExpirationRemainingDays;
    public ToggleSwitch LicenseToggle;
    public GameObject LicenseReactivate;
    public Button LicenseReactivateButton;
    public GameObject LicenseLoader;
    public PopupSubscriptionCancellation PopupCancelRenewal;
    public LicenseStatusManager LicenseStatusManager;
    public PopupConfirm PopupConfirm;
    public PopulateEndUserDashboard PopulateEndUserDashboard;

    /// <summary>
    /// Colors for the upfront remaining-licenses count: normal above 15, low from 1 to 15, none at
    /// 0 or below.
    /// </summary>
    [Header("Color")]
    public Color RemainingLicenseNormalColor;
    public Color RemainingLicenseLowColor;
    public Color RemainingLicenseNoneColor;
    
    [Header("Licenses Info")]
    public GameObject UpfrontWrapper;
    public GameObject PAYGWrapper;
    public GameObject RestrictionWrapper;
    public GameObject LicensesInfoLoader;
    
    [Header("Upfront LicensesInfo")]
    public TextMeshProUGUI UpfrontRemainingLicenses;
    public TextMeshProUGUI UpfrontRemainingLicensesTotal;
    public Image UpfrontRemainingLicensesTooltipIcon;
    public TextMeshProUGUI UpfrontRemainingBaselineLicenses;
    public TextMeshProUGUI UpfrontRemainingBaselineLicensesTotal;
    public RadialChart UpfrontRadialChart;
    public TextMeshProUGUI UpfrontLicensesToRenewLabel;
    public TextMeshProUGUI UpfrontPendingInvitationsLabel;
    public SyleRio.Tooltip.TooltipHoverItem UpfrontCurrentPeriodTooltip;
    
    [Header("PAYG LicensesInfo")]
    public RadialChart PAYGRadialChartPreviousPeriod;
    public RadialChart PAYGRadialChartCurrentPeriod;
    public TextMeshProUGUI PAYGPreviousPeriodCount;
    public TextMeshProUGUI PAYGCurrentPeriodCount;
    public SyleRio.Tooltip.TooltipHoverItem PAYGPreviousPeriodTooltip;
    public SyleRio.Tooltip.TooltipHoverItem PAYGCurrentPeriodTooltip;
    public TextMeshProUGUI PAYGRenewedLicensesLabel;
    public TextMeshProUGUI PAYGLicensesToRenewLabel;
    public TextMeshProUGUI PAYGPendingInvitationsLabel;
    public TextMeshProUGUI PAYGRemainingBaselineLicenses;
    public TextMeshProUGUI PAYGRemainingBaselineLicensesTotal;
    
    /// <summary>
    /// Each restriction slider shows used licenses against the total, with a remaining count beside
    /// it.
    /// </summary>
    [Header("Restriction LicensesInfo")]
    public TextMeshProUGUI RestrictionPackageValue;
    public TextMeshProUGUI RestrictionExternalUserLabel;
    public TextMeshProUGUI RestrictionExternalUserValue;
    public TextMeshProUGUI RestrictionExternalOrgLabel;
    public SliderWidget RestrictionExternalOrgSliderWidget;
    public TextMeshProUGUI RestrictionExternalOrgRemaining;
    public SliderWidget RestrictionBaselineSliderWidget;
    public TextMeshProUGUI RestrictionBaselineRemaining;
    public SliderWidget RestrictionEndusersSliderWidget;
    public TextMeshProUGUI RestrictionEndusersRemaining;
    public SliderWidget RestrictionAdminsSliderWidget;
    public TextMeshProUGUI RestrictionAdminsRemaining;
    
    [Header("InvoiceList")]
    public GameObject InvoiceList;
    public TextMeshProUGUI InvoiceListTitle;
    public Transform InvoiceListContent;
    public GameObject InvoiceListItem;

    [Header("Invoices")]
    public DropdownPlaceholder DropdownInvoices;
    public GameObject DropdownLoader;
    public GameObject InvoiceDetails;
    public TextMeshProUGUI InvoiceDetailTitle;
    public TextMeshProUGUI TotalValue;
    public TextMeshProUGUI RequiredPaymentDate;
    public TextMeshProUGUI EndBillCycleDate;
    public TextMeshProUGUI ShippingAddress;
    public TextMeshProUGUI BillingAddress;
    public LayoutElement ItemNameHeader;
    public LayoutElement ItemDiscountHeader;
    
    [Header("Items")]
    public TextMeshProUGUI RecurringInfoText;
    public GameObject InvoiceItemPrefab;
    public Transform InvoiceItemContainer;
    public TextMeshProUGUI Subtotal;
    public TextMeshProUGUI Total;
    
    [Header("Taxes")]
    public GameObject TaxPrefab;
    public Transform TaxContainer;
    
    [Header("Addresses")]
    public GameObject AdressLoader;
    public TextMeshProUGUI OrgBillingAddress;
    public TextMeshProUGUI OrgShippingAddress;

    /// <summary>
    /// Read-only view of the stored card. ChangePaymentButton opens the card update page externally
    /// rather than using the in-app form below.
    /// </summary>
    [Header("PaymentsShow")]
    public InputField CardNumberInput;
    public InputField MonthInput;
    public InputField YearInput;
    public Button ChangePaymentButton;

    /// <summary>
    /// In-app card form read by SubmitUpdatePaymentInfo. Each month and year dropdown counts as
    /// chosen when its child named Label is active.
    /// </summary>
    [Header("PaymentsUpdate")]
    public GameObject UpdatePaymentPopup;
    public InputField FirstNameInputUpdate;
    public InputField LastNameInputUpdate;
    public InputField CardNumberInputUpdate;
    public DropdownPlaceholder MonthInputUpdate;
    public DropdownPlaceholder YearInputUpdate;
    public InputField CVVInputUpdate;
    public GameObject PaymentLoader;

    [Header("AddressUpdate")]
    public PopupChangeAddresses UpdateAddressPopup;

    /// <summary>
    /// Tax registration number labels. They are hidden for every preview and shown again only when
    /// the invoice has a matching tax line and the stored number is not blank.
    /// </summary>
    [Header("Business Numbers")]
    public TextMeshProUGUI GSTNum;
    public TextMeshProUGUI QSTNum;
    public TextMeshProUGUI HSTNum;

    /// <summary>
    /// Cached in Awake. Unity calls Awake before OnEnable and Start, so both can use it.
    /// </summary>
    private DataManager dataManager;

    /// <summary>
    /// Invoice list response saved by the Start callback. It stays null until that response
    /// arrives, which is why the edit-address methods check it. A successful address save replaces
    /// its addresses.
    /// </summary>
    private InvoiceListData invoicesList;
    /// <summary>
    /// Lets DownloadInvoice run only one PDF request at a time. Cleared in the response callback.
    /// </summary>
    private bool isDownloading = false;
    /// <summary>
    /// Row currently highlighted in the invoice list. It is deselected when another row is
    /// previewed.
    /// </summary>
    private BillingTableInvoice invoicePreviewed;

    /// <summary>
    /// Flexible width of the name column, captured in Start before any preview can widen it, so
    /// each preview starts again from the original width.
    /// </summary>
    private float itemNameHeaderOriginialWidth;

    /// <summary>
    /// Last non-expired status shown by HandleLicenseStatus. UpdateAutoRenewStatus edits and
    /// redraws it.
    /// </summary>
    private LicenseStatusData licenseStatus;

    /// <summary>
    /// Display prefix from the account payment info, used for license amounts. Invoice amounts use
    /// each invoice's own currency instead.
    /// </summary>
    private string currency;

    /// <summary>
    /// Outline color for invalid payment form fields; ResetErrors removes it.
    /// </summary>
    public Color ErrorColor = Color.red;

    private void Awake()
    {
        dataManager = Singleton<DataManager>.Instance;
    }

    /// <summary>
    /// Runs on every enable, so usage is fetched fresh each time. The upfront and pay-as-you-go
    /// wrappers start hidden so an old layout is not shown while the request is pending.
    /// </summary>
    private void OnEnable()
    {
        PAYGWrapper.SetActive(false);
        UpfrontWrapper.SetActive(false);
        LicensesInfoLoader.SetActive(false);

        if (IsEndUser)
        {
            // End users get a blank user-count header and no usage request.
            NumberOfUsersHeader.text = "";
        }
        else
        {
            // Without a payment type on the full license, no request is made and the usage layouts
            // stay hidden.
            if (!string.IsNullOrWhiteSpace(dataManager.Licenses.Full.PaymentType))
            {
                LicensesInfoLoader.SetActive(true);
                // Started on this component, so Unity stops the call if the object is disabled
                // before the response arrives.
                StartCoroutine(APIUtils.GET_API_Call<LicenseDetailedInfoData>(dataManager, "admin/GetDetailedLicensingInfo", value =>
                {
                    LicensesInfoLoader.SetActive(false);
                    // Any result other than Success hides the loader and leaves every layout off.
                    if (value.Result == "Success")
                    {
                        var orgInfo = value.Data;
                        // Upfront and concurrent plans share one layout.
                        if (dataManager.Licenses.Full.PaymentType == "upfront" || dataManager.Licenses.Full.PaymentType == "concurrent")
                        {
                            UpfrontWrapper.SetActive(true);
                            // Quantity is the remaining count. Negative values are shown and
                            // judged as 0.
                            var renewedLicense = Mathf.Max(0, dataManager.Licenses.Full.Quantity);
                            UpfrontRemainingLicenses.text = renewedLicense.ToString();
                            UpfrontRemainingLicensesTotal.text = $"Total: {dataManager.Licenses.Full.Total}";
                            UpfrontLicensesToRenewLabel.text = $"{orgInfo.LicensesSetToRenew} Licenses Set To Renew";
                            UpfrontPendingInvitationsLabel.text = $"{orgInfo.PendingInvitations} Pending Invitations";
                            UpfrontCurrentPeriodTooltip.Text = orgInfo.CurrentPeriodDate;

                            // The chart is shown only when there is something to split, which also
                            // keeps the division below from using a zero sum. Example: 3 set to
                            // renew and 1 pending give a fill of 3 / 4 = 0.75.
                            UpfrontRadialChart.gameObject.SetActive((orgInfo.LicensesSetToRenew+orgInfo.PendingInvitations) > 0);
                            if ((orgInfo.LicensesSetToRenew+orgInfo.PendingInvitations) > 0)
                            {
                                UpfrontRadialChart.SetFill1((float)orgInfo.LicensesSetToRenew / (float)(orgInfo.LicensesSetToRenew+orgInfo.PendingInvitations));
                            }

                            // Example: 20 remaining uses the normal color and hides the icon row;
                            // 5 uses the low color and 0 the none color, and both of those show
                            // the tinted icon.
                            if (renewedLicense > 15)
                            {
                                UpfrontRemainingLicensesTooltipIcon.transform.parent.gameObject.SetActive(false);
                                UpfrontRemainingLicenses.color = RemainingLicenseNormalColor;
                            }
                            else if (renewedLicense > 0)
                            {
                                UpfrontRemainingLicensesTooltipIcon.transform.parent.gameObject.SetActive(true);
                                UpfrontRemainingLicensesTooltipIcon.color = RemainingLicenseLowColor;
                                UpfrontRemainingLicenses.color = RemainingLicenseLowColor;
                            }
                            else
                            {
                                UpfrontRemainingLicensesTooltipIcon.transform.parent.gameObject.SetActive(true);
                                UpfrontRemainingLicensesTooltipIcon.color = RemainingLicenseNoneColor;
                                UpfrontRemainingLicenses.color = RemainingLicenseNoneColor;
                            }

                            // The baseline row appears only when baseline licenses have a payment
                            // type, with the remaining count clamped at 0.
                            if (!string.IsNullOrWhiteSpace(dataManager.Licenses.Baseline.PaymentType))
                            {
                                UpfrontRemainingBaselineLicensesTotal.transform.parent.gameObject.SetActive(true);
                                UpfrontRemainingBaselineLicenses.text = Mathf.Max(0, dataManager.Licenses.Baseline.Quantity).ToString();
                                UpfrontRemainingBaselineLicensesTotal.text = $"Total: {dataManager.Licenses.Baseline.Total}";
                            }
                            else
                            {
                                UpfrontRemainingBaselineLicensesTotal.transform.parent.gameObject.SetActive(false);
                            }
                        }
                        else if (dataManager.Licenses.Full.PaymentType == "pay-as-you-go")
                        {
                            PAYGWrapper.SetActive(true);

                            // With no previous period, that chart and its tooltip row are hidden
                            // and left unfilled.
                            PAYGRadialChartPreviousPeriod.gameObject.SetActive(!orgInfo.PAYGNoPreviousPeriod);
                            PAYGPreviousPeriodTooltip.transform.parent.gameObject.SetActive(!orgInfo.PAYGNoPreviousPeriod);
                            if (!orgInfo.PAYGNoPreviousPeriod)
                            {
                                PAYGPreviousPeriodTooltip.Text = orgInfo.PreviousPeriodDate;
                                PAYGPreviousPeriodCount.text = orgInfo.PAYGPreviousPeriodRenewedLicenses.ToString();
                                // The previous-period chart is all or nothing: full when any
                                // license was renewed, empty otherwise.
                                PAYGRadialChartPreviousPeriod.SetFill1(orgInfo.PAYGPreviousPeriodRenewedLicenses > 0? 1:0);
                            }
                            

                            PAYGCurrentPeriodTooltip.Text = orgInfo.CurrentPeriodDate;
                            // The current-period count adds renewed, set-to-renew and pending
                            // licenses, e.g. 2 + 1 + 1 = 4.
                            PAYGCurrentPeriodCount.text = (dataManager.Licenses.Full.Quantity + orgInfo.LicensesSetToRenew + orgInfo.PendingInvitations).ToString();
                            PAYGRenewedLicensesLabel.text = dataManager.Licenses.Full.Quantity.ToString() + " Renewed Licenses";
                            PAYGLicensesToRenewLabel.text = $"{orgInfo.LicensesSetToRenew} Licenses Set To Renew";
                            PAYGPendingInvitationsLabel.text = $"{orgInfo.PendingInvitations} Pending Invitations";
                            
                            // Fill1 covers renewed plus set-to-renew, and Fill2 covers renewed
                            // alone, so the two layers stack. With 2 renewed, 1 to renew and 1
                            // pending: fill = 2/4 = 0.5, fill2 = 1/4 = 0.25, Fill1 = 0.75, Fill2 =
                            // 0.5. When all three counts are zero, both fills are set to 0 instead
                            // of dividing.
                            if ((dataManager.Licenses.Full.Quantity > 0) || (orgInfo.LicensesSetToRenew > 0) || (orgInfo.PendingInvitations > 0))
                            {
                                var fill = (float)dataManager.Licenses.Full.Quantity / (dataManager.Licenses.Full.Quantity + orgInfo.LicensesSetToRenew + orgInfo.PendingInvitations);
                                var fill2 = (float)orgInfo.LicensesSetToRenew / (dataManager.Licenses.Full.Quantity + orgInfo.LicensesSetToRenew + orgInfo.PendingInvitations);
                                PAYGRadialChartCurrentPeriod.SetFill1(fill + fill2);
                                PAYGRadialChartCurrentPeriod.SetFill2(fill);
                            }
                            else
                            {
                                PAYGRadialChartCurrentPeriod.SetFill1(0);
                                PAYGRadialChartCurrentPeriod.SetFill2(0);
                            }
                            if (!string.IsNullOrWhiteSpace(dataManager.Licenses.Baseline.PaymentType))
                            {
                                PAYGRemainingBaselineLicensesTotal.transform.parent.gameObject.SetActive(true);
                                PAYGRemainingBaselineLicenses.text = Mathf.Max(0, dataManager.Licenses.Baseline.Quantity).ToString();
                                PAYGRemainingBaselineLicensesTotal.text = $"Total: {dataManager.Licenses.Baseline.Total}";
                            }
                            else
                            {
                                PAYGRemainingBaselineLicensesTotal.transform.parent.gameObject.SetActive(false);
                            }
                        }
                        else if (dataManager.Licenses.Full.PaymentType.Contains("restriction"))
                        {
                            RestrictionWrapper.SetActive(true);
                            string packageValue = "";
                            if (dataManager.Licenses.Full.PaymentType.Contains("small"))
                            {
                                packageValue = "Professional";
                            }
                            else if (dataManager.Licenses.Full.PaymentType.Contains("mid"))
                            {
                                packageValue = "Business";
                            }
                            else
                            {
                                packageValue = "Enterprise";
                            }
                            // Shown as the package name, " / ", then PlanFrequency as sent by the
                            // server.
                            RestrictionPackageValue.text = packageValue + " / " + orgInfo.PlanFrequency;

                            if (!string.IsNullOrWhiteSpace(dataManager.Licenses.External.PaymentType))
                            {
                                RestrictionExternalOrgLabel.text = $"Remote Users";
                                // Sliders take a used count and a total. Example: Total 10 and
                                // Quantity 4 give SetValue(6, 10), and the label reads 4 Remaining
                                // in bold.
                                RestrictionExternalOrgSliderWidget.SetValue(dataManager.Licenses.External.Total - dataManager.Licenses.External.Quantity,dataManager.Licenses.External.Total);
                                RestrictionExternalOrgRemaining.text = $"<b>{Mathf.Max(0,dataManager.Licenses.External.Quantity)}</b> Remaining";
                                RestrictionExternalOrgSliderWidget.transform.parent.gameObject.SetActive(true);
                            }
                            else
                            {
                                RestrictionExternalOrgSliderWidget.transform.parent.gameObject.SetActive(false);
                            }

                            // The independent-users row depends on the organization having a
                            // referral id, not on any license pool.
                            if (!string.IsNullOrWhiteSpace(dataManager.OrganizationInfo.OrgDetails.ReferralId))
                            {
                                RestrictionExternalUserLabel.text = $"Independent Users";
                                RestrictionExternalUserValue.text = orgInfo.ExternalLicensesUserPaid.ToString();
                                RestrictionExternalUserLabel.transform.parent.gameObject.SetActive(true);
                            }
                            else
                            {
                                RestrictionExternalUserLabel.transform.parent.gameObject.SetActive(false);
                            }

                            if (!string.IsNullOrWhiteSpace(dataManager.Licenses.Baseline.PaymentType))
                            {
                                RestrictionBaselineSliderWidget.transform.parent.gameObject.SetActive(true);
                                RestrictionBaselineSliderWidget.SetValue(dataManager.Licenses.Baseline.Total - dataManager.Licenses.Baseline.Quantity,dataManager.Licenses.Baseline.Total);
                                RestrictionBaselineRemaining.text = $"<b>{Mathf.Max(0,dataManager.Licenses.Baseline.Quantity)}</b> Remaining";
                            }
                            else
                            {
                                RestrictionBaselineSliderWidget.transform.parent.gameObject.SetActive(false);
                            }

                            // The end-user slider needs a positive total. The admin slider below
                            // needs more than one admin license; otherwise its row is hidden.
                            if (dataManager.Licenses.Enduser.Total > 0)
                            {
                                RestrictionEndusersSliderWidget.SetValue(dataManager.Licenses.Enduser.Total - dataManager.Licenses.Enduser.Quantity,dataManager.Licenses.Enduser.Total);
                                RestrictionEndusersRemaining.text = $"<b>{Mathf.Max(0,dataManager.Licenses.Enduser.Quantity)}</b> Remaining";
                            }
                            else
                            {
                                RestrictionEndusersSliderWidget.transform.parent.gameObject.SetActive(false);
                            }

                            if (dataManager.Licenses.Admin.Total > 1)
                            {
                                RestrictionAdminsSliderWidget.SetValue(dataManager.Licenses.Admin.Total - dataManager.Licenses.Admin.Quantity,dataManager.Licenses.Admin.Total);
                                RestrictionAdminsRemaining.text = $"<b>{Mathf.Max(0,dataManager.Licenses.Admin.Quantity)}</b> Remaining";
                            }
                            else
                            {
                                RestrictionAdminsSliderWidget.transform.parent.gameObject.SetActive(false);
                            }
                        }
                    }
                }, null, false));
            }
        }
    }

    /// <summary>
    /// Runs once, after the first OnEnable. It puts the invoice and address panels into loading
    /// states, then issues the invoice-list and payment-info requests. Their callbacks can finish
    /// in either order, and each one updates only its own widgets.
    /// </summary>
    void Start()
    {
        InvoiceDetails.SetActive(false);
        InvoiceList.SetActive(false);
        OrgBillingAddress.text = "";
        OrgShippingAddress.text = "";
        AdressLoader.SetActive(true);
        itemNameHeaderOriginialWidth = ItemNameHeader.flexibleWidth;
        DropdownLoader.SetActive(true);
        DropdownInvoices.interactable = false;
        // Listeners are cleared before the handler is added, so only OnYearDropdownChange
        // responds. The options stay empty until the years arrive.
        DropdownInvoices.onValueChanged.RemoveAllListeners();
        DropdownInvoices.options.Clear();
        DropdownInvoices.onValueChanged.AddListener(OnYearDropdownChange);

        Singleton<DataManager>.Instance.RunCoroutine(APIUtils.GET_API_Call<InvoiceList>(dataManager, "Admin/GetInvoiceList", invoices =>
        {
            // On Fail, only a notification is shown, and the dropdown and address loaders stay
            // visible.
            if (invoices.Result == "Fail")
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, invoices.Message, 8);
            }
            else
            {
                DropdownLoader.SetActive(false);
                invoicesList = invoices.Data;
                // The detail panel and the organization panel show the same formatted strings.
                ShippingAddress.text = FormatAddress(invoices.Data.ShippingAddress);
                BillingAddress.text = FormatAddress(invoices.Data.BillingAddress);
                OrgBillingAddress.text = BillingAddress.text;
                OrgShippingAddress.text = ShippingAddress.text;
                AdressLoader.SetActive(false);

                DropdownInvoices.options.Clear();
                // One option per distinct invoice year, in order of first appearance. Nothing here
                // calls OnYearDropdownChange; rows are built when the dropdown value changes.
                var years = invoicesList.List.Select(e => e.InvoiceDate.TryToDateTime(out bool _).Year).Distinct();
                foreach (int year in years)
                {
                    DropdownInvoices.options.Add(new DropdownPlaceholder.OptionData(year.ToString()));
                }

                DropdownInvoices.interactable = true;
            }
        }));

        // End users have the toggle locked behind a loader until GetLicenseStatus answers. Admins
        // do not see the license status section.
        if (IsEndUser)
        {
            LicenseToggle.SetInteractable(false);
            LicenseLoader.SetActive(true);
        }
        else
        {
            LicenseStatusSection.SetActive(false);
        }

        PaymentLoader.SetActive(true);
        Singleton<DataManager>.Instance.RunCoroutine(APIUtils.GET_API_Call<PaymentInfoData>(dataManager, "Account/GetPaymentInfo", (PaymentInfoData data) =>
        {
            if(data.Result == "Success")
            {
                // Set before GetLicenseStatus is called below, so license amounts format with this
                // prefix.
                currency = GetCurrencyFormat(data.Data.Currency);
                PaymentLoader.SetActive(false);
                // The card field keeps its existing text when no masked number comes back.
                if (data.Data.MaskedCardNumber != null && data.Data.MaskedCardNumber.Length > 0)
                {
                    CardNumberInput.text = data.Data.MaskedCardNumber;
                }
                // This handler is attached only after payment info loads. Clicking it masks the
                // field and opens the update page, with the access token and the account's billing
                // id in the path.
                ChangePaymentButton.onClick.AddListener(() =>
                {
                    CardNumberInput.text = "****************";
                    OpenURL.OpenStatic(dataManager.ConfigData.LoginURL + "update-cc/" + dataManager.AccessToken + "/" + data.Data.FusebillId);
                });
            }

            // Runs whether or not payment info succeeded. It is the only place the end-user
            // license status is first requested.
            if (IsEndUser)
            {
                GetLicenseStatus();
            }
        }));
    }

    /// <summary>
    /// Rebuilds the invoice rows for the selected year. Years are compared as strings, matching the
    /// option text built in Start.
    /// </summary>
    void OnYearDropdownChange(int value)
    {
        var year = DropdownInvoices.options[value].text;
        InvoiceListTitle.text = year;

        var invoices = invoicesList.List.Where(e => e.InvoiceDate.TryToDateTime(out bool _).Year.ToString() == year);

        // Children 0 and 1 are kept; later children are rows from an earlier selection. Destroy is
        // deferred to the end of the frame, so childCount does not shrink during the loop.
        for (int i = 2; i < InvoiceListContent.childCount; i++)
        {
            Destroy(InvoiceListContent.GetChild(i).gameObject);
        }

        // The template is hidden so it is not shown as a row. Each clone is activated after
        // FillInfo.
        InvoiceListItem.SetActive(false);

        foreach (var invoice in invoices)
        {
            GameObject tableInvoiceItem = Instantiate(InvoiceListItem, InvoiceListContent);
            var invoiceItemObj = tableInvoiceItem.GetComponent<BillingTableInvoice>();

            // Sums each item's NbOfUsers and skips values that are not integers; e.g. "3", "n/a"
            // and "2" give 5.
            var userCount = 0;
            for (int i = 0; i < invoice.Items.Length; i++)
            {
                if (int.TryParse(invoice.Items[i].NbOfUsers, out var n))
                {
                    userCount += n;
                }
            }

            // Each row gets the month name, amount, user count, invoice number and the invoice's
            // own currency prefix. DownloadInvoice and DisplayDropdownInvoice are passed as its
            // callbacks.
            invoiceItemObj.FillInfo(invoice.InvoiceDate.TryToDateTime(out bool _).ToString("MMMM"), invoice.InvoiceAmount, userCount, invoice.InvoiceNumber, GetCurrencyFormat(invoice.InvoiceCurrency), DownloadInvoice, DisplayDropdownInvoice, IsEndUser);
            tableInvoiceItem.SetActive(true);

        }

        // Choosing a year closes any open invoice details.
        InvoiceList.SetActive(true);
        InvoiceDetails.SetActive(false);
    }

    /// <summary>
    /// Requests the invoice PDF as base64 text, decodes it, writes it to a file and opens that
    /// file.
    /// </summary>
    public void DownloadInvoice(BillingTableInvoice invoice)
    {
        // A click while another download is pending is ignored, not queued.
        if (isDownloading)
        {
            return;
        }

        isDownloading = true;
        invoice.SetLoaderActive(true);

        Singleton<DataManager>.Instance.RunCoroutine(APIUtils.GET_API_Call<GenericResponse>(dataManager, "Admin/GeneratePDFInvoice&invoiceId=" + invoice.InvoiceID, response =>
        {
            // The flag and the row loader are reset before the result is checked, so a failed
            // request also allows a retry.
            isDownloading = false;
            invoice.SetLoaderActive(false);
            if (response.Result == "Fail")
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, response.Message, 8);
            }
            else
            {
                string downloadFilePath;
                string savedFolder = "your Downloads folder";
                // Windows uses the known Downloads folder. Other platforms build the path from
                // HOME plus /Downloads.
                if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer)
                {
                    downloadFilePath = KnownFolders.GetPath(KnownFolder.Downloads) + "/VELVOLIO-Invoice-" + invoice.InvoiceID + ".pdf";
                }
                else
                {
                    downloadFilePath = System.Environment.GetEnvironmentVariable("HOME") + "/Downloads/VELVOLIO-Invoice-" + invoice.InvoiceID + ".pdf";
                }

                // If the first write throws for any reason, such as a missing folder, the file is
                // written under the app's persistent data path. The notification then names that
                // path instead of the Downloads folder.
                try
                {
                    File.WriteAllBytes(downloadFilePath, System.Convert.FromBase64String(response.Data));
                }
                catch(Exception)
                {
                    downloadFilePath = Application.persistentDataPath + "/VELVOLIO-Invoice-" + invoice.InvoiceID + ".pdf";
                    savedFolder = Application.persistentDataPath;
                    File.WriteAllBytes(downloadFilePath, System.Convert.FromBase64String(response.Data));
                }

                // The saved path is opened so the system viewer shows the PDF. The notification
                // names the folder it was saved in.
                OpenURL.OpenStatic(downloadFilePath);                
                NotificationsManager.ShowNotification(NotificationType.SUCCESS, "The invoice has been saved to " + savedFolder + ".", 8);
            }
        }));
    }

    /// <summary>
    /// Finds the clicked row's invoice again by number in invoicesList and fills the detail panel.
    /// An unknown number logs an error and changes nothing, including the selection.
    /// </summary>
    private void DisplayDropdownInvoice(BillingTableInvoice invoiceData)
    {

        var id = invoicesList.List.FirstOrDefault(e => e.InvoiceNumber == invoiceData.InvoiceID);

        if (id == null)
        {
            Debug.LogError("Invalid invoice ID selected in Billing page");
            return;
        }

        // This local shadows the field: detail amounts use the invoice's own currency.
        var currency = GetCurrencyFormat(id.InvoiceCurrency);

        // Tax number labels are hidden first and shown again below for each matching tax line.
        GSTNum.gameObject.SetActive(false);
        QSTNum.gameObject.SetActive(false);
        HSTNum.gameObject.SetActive(false);

        // Only one row stays highlighted: the previous one is cleared before the new one is set.
        if (invoicePreviewed != null)
        {
            invoicePreviewed.SetSelected(false);
        }

        invoicePreviewed = invoiceData;
        invoicePreviewed.SetSelected(true);

        var total = "N/A";
        total = id.InvoiceAmount.ToCurrency(currency);

        TotalValue.text = total;
        var requiredDate = id.InvoiceDate.TryToDateTime(out bool parsed);
        RequiredPaymentDate.text = requiredDate.ToString("MMMM dd, yyyy");
        InvoiceDetailTitle.text = requiredDate.ToString("MMMM yyyy") + " INVOICE";

        // A single nonzero discount on any item turns on the discount column for every row.
        var discountPresent = false;
        for (int i = 0; i < id.Items.Length; i++)
        {
            if (id.Items[i].Discount != 0)
            {
                discountPresent = true;
                break;
            }
        }

        // Without discounts, the name column also takes the discount column's width; e.g. original
        // 2 plus discount 1 gives 3. With discounts, it goes back to the width saved in Start.
        if (discountPresent)
        {
            ItemNameHeader.flexibleWidth = itemNameHeaderOriginialWidth;
            ItemDiscountHeader.gameObject.SetActive(true);
        }
        else
        {
            ItemNameHeader.flexibleWidth = itemNameHeaderOriginialWidth + ItemDiscountHeader.flexibleWidth;
            ItemDiscountHeader.gameObject.SetActive(false);
        }

        var hasMonthly = false;
        var hasYearly = false;

        // Item rows are rebuilt on each preview, and the same is done for tax rows below.
        InvoiceItemContainer.ClearAllChildren(0, true);
        for (int i = 0; i < id.Items.Length; i++)
        {
            // Types are compared in lower case, so "Monthly" and "MONTHLY" both count.
            if (!hasMonthly && id.Items[i].Type.ToLower() == "monthly")
            {
                hasMonthly = true;
            }
            if (!hasYearly && id.Items[i].Type.ToLower() == "yearly")
            {
                hasYearly = true;
            }
            var listItemObj = Instantiate(InvoiceItemPrefab, InvoiceItemContainer);
            var listItem = listItemObj.GetComponent<InvoiceItemRow>();
            listItem.Init(id.Items[i], discountPresent, currency);
        }

        TaxContainer.ClearAllChildren(0, true);
        foreach (var tax in id.Taxes)
        {
            Instantiate(TaxPrefab, TaxContainer).GetComponent<InvoiceTaxItem>().Init(tax.Name, tax.Rate, tax.Value, currency);

            // Tax names are upper-cased and matched by substring, so one line can set several
            // labels if its name contains several codes. PST and QST share QSTNum and the stored
            // PST number, and the label is prefixed with the tax's own name.
            var name = tax.Name.ToUpper();

            if (name.Contains("GST") && invoicesList.TaxNumbers.GST != null && !string.IsNullOrWhiteSpace(invoicesList.TaxNumbers.GST))
            {
                GSTNum.text = "GST: #" + invoicesList.TaxNumbers.GST;
                GSTNum.gameObject.SetActive(true);
            }

            if (name.Contains("PST") || name.Contains("QST"))
            {
                if (invoicesList.TaxNumbers.PST != null && !string.IsNullOrWhiteSpace(invoicesList.TaxNumbers.PST))
                {
                    QSTNum.text = name.ToUpper() + ": #" + invoicesList.TaxNumbers.PST;
                    QSTNum.gameObject.SetActive(true);
                }
            }

            if (name.Contains("HST") && invoicesList.TaxNumbers.HST != null && !string.IsNullOrWhiteSpace(invoicesList.TaxNumbers.HST))
            {
                HSTNum.text = "HST: #" + invoicesList.TaxNumbers.HST;
                HSTNum.gameObject.SetActive(true);
            }
        }

        Subtotal.text = id.InvoiceSubtotal.ToCurrency(currency);
        Total.text = id.InvoiceAmount.ToCurrency(currency);

        RecurringInfoText.gameObject.SetActive(true);
        // Monthly text wins when both monthly and yearly items are present.
        if (hasMonthly)
        {
            RecurringInfoText.text = "The recurring price will be charged onto your credit card every month, beginning the same day that your initial payment is processed. SyleRioX subscriptions are annual contracts, which begin on the date of purchase and renew at the start of each year.";
        }
        else if (hasYearly)
        {
            RecurringInfoText.text = "The recurring price will be charged onto your credit card every year, beginning the same day that your initial payment is processed. SyleRioX subscriptions are annual contracts, which begin on the date of purchase and renew at the start of each year.";
        }
        else
        {
            RecurringInfoText.gameObject.SetActive(false);
        }

        // The cycle runs from the invoice date to one day before the next period. Here yearly
        // wins, unlike the text above, and with neither type it uses a month. Example: an invoice
        // dated the 15th ends on the 14th of the next month, or of the same month a year later for
        // yearly. AddMonths clamps to the month's last day before the day is subtracted.
        var nextRenewalDate = RequiredPaymentDate.text + " - ";
        var tempDate = requiredDate;
        if (hasYearly)
        {
            tempDate = tempDate.AddYears(1).AddDays(-1);
        }
        else
        {
            tempDate = tempDate.AddMonths(1).AddDays(-1);
        }
        nextRenewalDate += tempDate.ToString("MMMM dd, yyyy");

        EndBillCycleDate.text = nextRenewalDate;

        InvoiceDetails.SetActive(true);
    }

    /// <summary>
    /// Checks the in-app card form and outlines each bad field. If any check fails, it calls back
    /// false without sending. Otherwise it sends the form through DataEditManager and passes the
    /// server result to callback.
    /// </summary>
    public void SubmitUpdatePaymentInfo(Action<bool> callback)
    {
        // Outlines from the previous attempt are cleared first, so only current errors stay
        // marked.
        ResetErrors();

        var isMonthValid = MonthInputUpdate.transform.Find("Label").gameObject.activeSelf;
        var isYearValid = YearInputUpdate.transform.Find("Label").gameObject.activeSelf;
        // When every field is empty, one combined message replaces the per-field messages.
        if (!isMonthValid && !isYearValid && string.IsNullOrWhiteSpace(FirstNameInputUpdate.text) && string.IsNullOrWhiteSpace(LastNameInputUpdate.text) && string.IsNullOrWhiteSpace(CardNumberInputUpdate.text) && string.IsNullOrWhiteSpace(CVVInputUpdate.text))
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Please enter in your new payment information", 8);
            FirstNameInputUpdate.GetComponent<CustomOutline>().OverrideColor(ErrorColor);
            LastNameInputUpdate.GetComponent<CustomOutline>().OverrideColor(ErrorColor);
            CardNumberInputUpdate.GetComponent<CustomOutline>().OverrideColor(ErrorColor);
            CVVInputUpdate.GetComponent<CustomOutline>().OverrideColor(ErrorColor);
            MonthInputUpdate.GetComponent<CustomOutline>().OverrideColor(ErrorColor);
            YearInputUpdate.GetComponent<CustomOutline>().OverrideColor(ErrorColor);
            callback.Invoke(false);
            return;
        }

        // The remaining checks all run, so several messages and outlines can appear at once. Names
        // must not be blank, and after trimming the card needs at least 14 characters and the CVV
        // at least 3. Content is not checked for digits.
        var error = false;
        if (string.IsNullOrWhiteSpace(FirstNameInputUpdate.text))
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Please enter a valid first name", 8);
            FirstNameInputUpdate.GetComponent<CustomOutline>().OverrideColor(ErrorColor);
            error = true;
        }

        if (string.IsNullOrWhiteSpace(LastNameInputUpdate.text))
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Please enter a valid last name", 8);
            LastNameInputUpdate.GetComponent<CustomOutline>().OverrideColor(ErrorColor);
            error = true;
        }

        if (CardNumberInputUpdate.text.Trim().Length < 14)
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Please enter a valid card number", 8);
            CardNumberInputUpdate.GetComponent<CustomOutline>().OverrideColor(ErrorColor);
            error = true;
        }

        if (CVVInputUpdate.text.Trim().Length < 3)
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Please enter a valid 3 digit CVV", 8);
            CVVInputUpdate.GetComponent<CustomOutline>().OverrideColor(ErrorColor);
            error = true;
        }

        if (!isMonthValid || !isYearValid)
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Please enter a valid expiry date", 8);
            if (!isMonthValid)
            {
                MonthInputUpdate.GetComponent<CustomOutline>().OverrideColor(ErrorColor);
            }
            if (!isYearValid)
            {
                YearInputUpdate.GetComponent<CustomOutline>().OverrideColor(ErrorColor);
            }
            error = true;
        }

        if (error)
        {
            callback.Invoke(false);
            return;
        }

        // Month and year are sent as the selected option texts, not as indices.
        StartCoroutine(Singleton<DataEditManager>.Instance.EditPaymentInfo(FirstNameInputUpdate.text, LastNameInputUpdate.text, CardNumberInputUpdate.text, MonthInputUpdate.options[MonthInputUpdate.value].text, YearInputUpdate.options[YearInputUpdate.value].text, CVVInputUpdate.text, response =>
        {
            if(response.Result == "Success")
            {
                NotificationsManager.ShowNotification(NotificationType.SUCCESS, "Payment information updated successfully", 8);
                CardNumberInput.text = response.Data.MaskedCardNumber;
                // D2 pads to at least two digits: 3 shows as 03, and a four-digit year is
                // unchanged.
                MonthInput.text = string.Format("{0:D2}", response.Data.ExpirationMonth);
                YearInput.text = string.Format("{0:D2}", response.Data.ExpirationYear);
                callback.Invoke(true);
                return;
            }
            else
            {
                // Every non-success result shows the same card-mismatch message; the server
                // message goes only to the log.
                NotificationsManager.ShowNotification(NotificationType.ERROR, "Card information does not match any records. Please check that the information is correct", 8);
                Debug.LogError("EditPaymentInfo error: " + response.Message);
                callback.Invoke(false);
            }
        }));
    }

    /// <summary>
    /// Builds the full shipping and billing pair from one edited address and the stored pair, then
    /// sends both. On success it stores them in invoicesList and refreshes all four address labels.
    /// </summary>
    public void SubmitUpdateAddresses(AddressType type, InvoiceAddress address, bool isBillingSameAsShipping, Action<bool> callback)
    {
        // Contact name and telephone are kept only on the shipping address. They come from the
        // edited address when shipping is edited (its popup asks for them), otherwise from the
        // stored shipping address. Billing always has them blanked.
        var contactName = type == AddressType.Shipping?address.ContactName:invoicesList.ShippingAddress.ContactName;
        var telephone = type == AddressType.Shipping?address.Telephone:invoicesList.ShippingAddress.Telephone;

        // The edit replaces shipping when shipping is being edited or billing matches shipping,
        // and billing works the same way; otherwise the stored address is reused. Example: editing
        // billing with the flag off sends the stored shipping and the new billing, while with the
        // flag on both come from the edit.
        InvoiceAddress shipping = (type == AddressType.Shipping | isBillingSameAsShipping)? address.DeepClone() : invoicesList.ShippingAddress.DeepClone();
        InvoiceAddress billing = (type == AddressType.Billing | isBillingSameAsShipping)? address.DeepClone() : invoicesList.BillingAddress.DeepClone();

        shipping.ContactName = contactName;
        shipping.Telephone = telephone;

        billing.ContactName = "";
        billing.Telephone = "";

        StartCoroutine(Singleton<DataEditManager>.Instance.EditAddressInfo(shipping, billing, isBillingSameAsShipping, response =>
        {
            if (response.Result == "Success")
            {
                NotificationsManager.ShowNotification(NotificationType.SUCCESS, "Your addresses have been updated successfully", 8);

                // invoicesList changes only after the server accepts, so a failed save leaves the
                // previous addresses for the next popup.
                invoicesList.ShippingAddress = shipping;
                invoicesList.BillingAddress = billing;
                invoicesList.IsBillingSameAsShipping = isBillingSameAsShipping;
                ShippingAddress.text = FormatAddress(shipping);
                BillingAddress.text = FormatAddress(billing);
                OrgBillingAddress.text = BillingAddress.text;
                OrgShippingAddress.text = ShippingAddress.text;
                callback.Invoke(true);
                return;
            }
            else
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "An error occuring while updating your addresses", 8);
                Debug.LogError("EditAddressInfo error: " + response.Message);
                callback.Invoke(false);
            }
            
        }));
    }

    /// <summary>
    /// Does nothing until the invoice list has loaded, since the addresses and the same-as-shipping
    /// flag come from it. EditShippingAddress below follows the same rule.
    /// </summary>
    public void EditBillingAddress()
    {
        if (invoicesList != null)
        {
            UpdateAddressPopup.ShowPopup(AddressType.Billing, invoicesList.BillingAddress, invoicesList.IsBillingSameAsShipping);
        }
    }
    public void EditShippingAddress()
    {
        if (invoicesList != null)
        {
            UpdateAddressPopup.ShowPopup(AddressType.Shipping, invoicesList.ShippingAddress, invoicesList.IsBillingSameAsShipping);
        }
    }

    /// <summary>
    /// Null checks let this run even when a form field is not assigned in the inspector.
    /// </summary>
    void ResetErrors()
    {
        if (FirstNameInputUpdate != null)
        {
            FirstNameInputUpdate.GetComponent<CustomOutline>().RemoveColorOverride();
        }
        if (LastNameInputUpdate != null)
        {
            LastNameInputUpdate.GetComponent<CustomOutline>().RemoveColorOverride();
        }
        if (CardNumberInputUpdate != null)
        {
            CardNumberInputUpdate.GetComponent<CustomOutline>().RemoveColorOverride();
        }
        if (CVVInputUpdate != null)
        {
            CVVInputUpdate.GetComponent<CustomOutline>().RemoveColorOverride();
        }
        if (MonthInputUpdate != null)
        {
            MonthInputUpdate.GetComponent<CustomOutline>().RemoveColorOverride();
        }
        if (YearInputUpdate != null)
        {
            YearInputUpdate.GetComponent<CustomOutline>().RemoveColorOverride();
        }
    }

    /// <summary>
    /// Returns TextMeshPro text with &lt;br&gt; line breaks. A null address, a blank State or a
    /// blank Code gives "Unknown Address". The first line is the company name when present,
    /// otherwise the contact name.
    /// </summary>
    private string FormatAddress(InvoiceAddress address)
    {
        if (address == null || string.IsNullOrWhiteSpace(address.State) || string.IsNullOrWhiteSpace(address.Code))
        {
            return "Unknown Address";
        }
        var formattedAddr = address.ContactName;

        if (!string.IsNullOrWhiteSpace(address.CompanyName))
        {
            formattedAddr = address.CompanyName;
        }

        formattedAddr += "<br>";

        formattedAddr += address.Line1 + "<br>";

        if (!string.IsNullOrWhiteSpace(address.Line2))
        {
            formattedAddr += address.Line2 + "<br>";
        }

        formattedAddr += address.City + "<br>";

        // State and Code are trimmed; e.g. State "XX " and Code " 123" become "XX 123, " followed
        // by Country.
        formattedAddr += address.State.Trim() + " " + address.Code.Trim() + ", " + address.Country + "<br>";

        // The telephone comes last, with no break after it.
        if (!string.IsNullOrWhiteSpace(address.Telephone))
        {
            formattedAddr += address.Telephone;
        }

        return formattedAddr;
    }

    /// <summary>
    /// Fetches the end user's subscription and unlocks the toggle whatever the result. A
    /// RemainingInterval of -1 means auto-renew is on, and the toggle is set from that.
    /// </summary>
    private void GetLicenseStatus()
    {
        Singleton<DataManager>.Instance.RunCoroutine(APIUtils.GET_API_Call<LicenseStatus>(dataManager, "Account/GetLicenseStatus", data =>
        {
            LicenseToggle.SetInteractable(true);
            LicenseLoader.SetActive(false);
            if (data.Result == "Success")
            {
                LicenseToggle.SetValue(data.Data.RemainingInterval == -1);
                LicenseToggle.OnToggle = ToggleLicenseAutoRenew;
                HandleLicenseStatus(data.Data);
            }
            else
            {
                // On failure, the title carries a support message and the date and toggle rows are
                // hidden.
                LicenseTitle.text = "Your subscription could not be retrieved. Please contact support@helpdesk.example for help.";
                LicenseExpirationDateLabel.transform.parent.gameObject.SetActive(false);
                LicenseToggle.transform.parent.gameObject.SetActive(false);
            }
        }));
    }

    /// <summary>
    /// Turning auto-renew on calls the server directly while the loader is shown. Turning it off
    /// goes through the cancellation popup. Both report their outcome to UpdateAutoRenewStatus.
    /// </summary>
    private void ToggleLicenseAutoRenew(bool isAutoRenew)
    {
        if (isAutoRenew)
        {
            LicenseToggle.SetInteractable(false);
            LicenseLoader.SetActive(true);
            StartCoroutine(Singleton<DataEditManager>.Instance.SetLicenseStatus(true, "", "", isSuccess => {
                UpdateAutoRenewStatus(true, isSuccess);
            }));
        }
        else
        {
            PopupCancelRenewal.ShowPopup(isSuccess => {
                UpdateAutoRenewStatus(false, isSuccess);
            });
        }
    }

    /// <summary>
    /// Records the new state as RemainingInterval -1 (on) or 0 (off) in the cached status and the
    /// shared user info, and redraws only when isSuccess is true. It needs licenseStatus, which
    /// HandleLicenseStatus sets for non-expired licenses.
    /// </summary>
    public void UpdateAutoRenewStatus(bool status, bool isSuccess)
    {
        licenseStatus.RemainingInterval = status? -1 : 0;
        dataManager.AllUserInfo.Data.LicenseIsAutoRenew = status;

        LicenseToggle.SetInteractable(true);
        LicenseLoader.SetActive(false);
        if (isSuccess)
        {
            HandleLicenseStatus(licenseStatus);
            NotificationsManager.ShowNotification(NotificationType.SUCCESS, "Auto-renew has been turned " + (status? "on" : "off") + ".", 8);
        }
        else
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Oops, something went wrong. Please try again later.", 8);
        }
    }

    /// <summary>
    /// Shows the active layout, or the reactivate layout when Status is "expired". Active licenses
    /// are cached in licenseStatus. Their auto-renew flag and termination date are written into the
    /// shared user info before the header is refreshed.
    /// </summary>
    private void HandleLicenseStatus(LicenseStatusData license)
    {
        if (license.Status != "expired")
        {
            LicenseToggle.transform.parent.gameObject.SetActive(true);
            LicenseReactivate.SetActive(false);
            licenseStatus = license;
            LicenseTitle.text = license.ProductName;
            LicenseExpirationDate.text = license.NextRechargeDate.ToDateStringPretty("yyyy-MM-dd");

            // -1 means auto-renew is on: the date is labelled as the renewal date, the charge and
            // its tax note are shown, and the termination date is cleared.
            if (license.RemainingInterval == -1)
            {
                LicenseExpirationDateLabel.text = "Account renewal date:";
                var takenIncluded = license.IsTaxIncluded? "Tax incl." : "Tax not incl.";
                LicenseStatus.text = $"You will be charged <b>{license.Amount.ToCurrency(currency)}</b> upon renewal ({takenIncluded})";
                LicenseStatus.gameObject.SetActive(true);
                LicenseExpirationRemainingDaysSection.SetActive(false);
                dataManager.AllUserInfo.Data.LicenseIsAutoRenew = true;
                dataManager.AllUserInfo.Data.LicenseTerminationDate = "";
            }
            else
            {
                // Without auto-renew, expiry is the next recharge date moved by RemainingInterval
                // + FrequencyCount - 1 periods. Example: monthly with RemainingInterval 2 and
                // FrequencyCount 1 adds 2 months; RemainingInterval 0 with FrequencyCount 1 keeps
                // the date.
                var licNextRechargeDate = (license.NextRechargeDate).ToDateTimeAPI(true);
                if (license.Frequency == "Yearly")
                {
                    licNextRechargeDate = licNextRechargeDate.AddYears(license.RemainingInterval + license.FrequencyCount - 1);
                }
                else
                {
                    licNextRechargeDate = licNextRechargeDate.AddMonths(license.RemainingInterval + license.FrequencyCount - 1);
                }

                LicenseExpirationDateLabel.text = "Expiry date:";
                LicenseStatus.gameObject.SetActive(false);

                // TimeSpan.Days drops any partial day, and the result is floored at 0. The
                // countdown shows within 10 days, and the alert background only within 5. Example:
                // 7 days shows "7 days left" without the background, and 0 shows "Expires today".
                var timeSpanUntilRecharge = licNextRechargeDate - DateTime.Today;
                var daysUntilRecharge = Mathf.Max(0, timeSpanUntilRecharge.Days);
                if (daysUntilRecharge <= 10)
                {
                    LicenseExpirationRemainingDaysSection.SetActive(true);
                    LicenseExpirationAlertIconBackground.enabled = daysUntilRecharge <= 5;
                    if (daysUntilRecharge == 0) {
                        LicenseExpirationRemainingDays.text = $"Expires today";
                    }
                    else if (daysUntilRecharge == 1) {
                        LicenseExpirationRemainingDays.text = $"1 day left";
                    }
                    else {
                        LicenseExpirationRemainingDays.text = $"{daysUntilRecharge} days left";
                    }
                }
                else
                {
                    LicenseExpirationRemainingDaysSection.SetActive(false);
                }
                dataManager.AllUserInfo.Data.LicenseIsAutoRenew = false;
                dataManager.AllUserInfo.Data.LicenseTerminationDate = licNextRechargeDate.ToStringAPI();
            }

            // Refreshed after the shared user info is updated, so the header reads the new values.
            LicenseStatusManager.RefreshHeaderExpirationStatus(dataManager.AllUserInfo.Data);
        }
        else
        {
            LicenseToggle.transform.parent.gameObject.SetActive(false);
            LicenseReactivate.SetActive(true);
            // The listener captures this license, so the confirmation names its product and
            // amount.
            LicenseReactivateButton.onClick.AddListener(() => {
                ReactivateLicense(license);
            });
            LicenseExpirationDate.text = license.NextRechargeDate.ToDateStringPretty("yyyy-MM-dd");
            LicenseTitle.text = license.ProductName;
        }
    }

    /// <summary>
    /// Asks for confirmation on the shared PopupConfirm, then posts the reactivation. OnContinue is
    /// cleared first so listeners left from other uses of the popup do not run.
    /// </summary>
    private void ReactivateLicense(LicenseStatusData license)
    {
        PopupConfirm.ShowPopup("Are you sure you want to renew your subscription to " + license.ProductName + "?\n\nYour method of payment will be charged " + license.Amount.ToCurrency(currency) + ".", WarningColor.Hidden, "Resubscribe", "No", false, false, null, true);
        PopupConfirm.OnContinue.RemoveAllListeners();
        PopupConfirm.OnContinue.AddListener(() =>
        {
            LicenseLoader.SetActive(true);
            LicenseReactivateButton.interactable = false;
            // The button is disabled while the request runs and enabled again whatever the
            // outcome. On success, the returned status is handled like a fresh GetLicenseStatus
            // result, and the dashboard is told the account is active again.
            Singleton<DataManager>.Instance.RunCoroutine(APIUtils.POST_API_Call<LicenseStatus>(dataManager, "Account/ReactivateSubscription", "", null, data =>
            {
                LicenseLoader.SetActive(false);
                LicenseReactivateButton.interactable = true;
                if (data.Result == "Success")
                {
                    LicenseToggle.SetValue(data.Data.RemainingInterval == -1);
                    LicenseToggle.OnToggle = ToggleLicenseAutoRenew;
                    PopulateEndUserDashboard.ReactivateAccount();
                    HandleLicenseStatus(data.Data);
                    NotificationsManager.ShowNotification(NotificationType.SUCCESS, "Your SyleRio subscription has been re-activated.", 8);
                }
                else
                {
                    NotificationsManager.ShowNotification(NotificationType.ERROR, "We weren't able to re-activate your subscription. Please contact us at support@helpdesk.example.", 8);
                }
            }, null, false, false));
        });
    }

    /// <summary>
    /// Maps a currency code to a display prefix with a trailing space. Only CAD differs; any other
    /// code, including null, falls to the US prefix.
    /// </summary>
    private string GetCurrencyFormat(string currency)
    {
        switch (currency)
        {
            case "CAD":
                return "CA$ ";
            case "USD":
            default:
                return "US$ ";
        }
    }
}
