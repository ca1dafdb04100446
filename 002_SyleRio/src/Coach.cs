/*
 * Drives the coach page: the referral-link tools, the coach's network table and the news articles.
 * Start first triggers the onboarding event for the "coach" page and then sets up each section. An
 * org-id check decides between the regular referral form and a business-address form. The
 * business-address form runs as a three-state display (0 enter address, 1 show link, 2 change
 * address). The address submitted there is cached in calvalorBusinessAddress, which is used both
 * for the shown link and for copying it.
 */
using SyleRio.Onboarding;
using SyleRio.Tooltip;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class Coach : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private WhatsNewArticles _whatsNewArticles;

    [Header("Referral Link")]
    [SerializeField] private Button _referralCopy;
    [SerializeField] private TMP_InputField _referralEmail;
    [SerializeField] private Button _referralEmailSend;
    [SerializeField] private Button _papSignOn;

    [Header("Calvalor Referral Link")]
    [SerializeField] private GameObject _formRegular;
    [SerializeField] private GameObject _formCalvalor;
    [SerializeField] private Button _ogfBack;
    [SerializeField] private TextMeshProUGUI _ogfLink;
    [SerializeField] private GameObject _ogfLinkField;
    [SerializeField] private TMP_InputField _ogfBusinessAddress;
    [SerializeField] private Button _ogfChange;
    [SerializeField] private Button _ogfSubmit;
    [SerializeField] private Button _ogfCopyLink;

    /// <summary>
    /// Holds the address behind the current business-address link. It is set only by
    /// SetCalvalorRefLink.
    /// </summary>
    private string calvalorBusinessAddress;

    [Header("My Network")]
    [SerializeField] private TableCoachUsers _tableCoachUsers;

    void Start()
    {
        // Event Sequence
        EventSequence eventSequence = new EventSequence(SequenceTrigger.LoadPage);
        // The "name" parameter identifies this page to the event-sequence system, which fires
        // sequences tied to loading the coach page.
        eventSequence.Parameters = new System.Collections.Generic.Dictionary<string, object>() { { "name", "coach" } };
        EventSequenceManager.TriggerEvent(eventSequence);

        SetupReferralLink();
        SetupNetwork();
        SetupWhatsNew();
    }

    private void SetupReferralLink()
    {
        _referralCopy.onClick.AddListener(CopyReferralLink);
        _referralEmailSend.onClick.AddListener(SendReferralEmail);
        _papSignOn.onClick.AddListener(PAPSignOn);

        // Any org id that starts with "calvalor", in any letter case, gets the business-address
        // form instead of the regular referral form.
        bool isCalvalor = DataManager.Instance.AllUserInfo.Data.sOrgId.ToLower().StartsWith("calvalor");

        _formRegular.SetActive(!isCalvalor);
        _formCalvalor.SetActive(isCalvalor);

        // A saved address opens the form straight at the link state (1). Without one, the user
        // starts at the entry state (0).
        if (isCalvalor)
        {
            if (!string.IsNullOrWhiteSpace(DataManager.Instance.AllUserInfo.Data.CalvalorBusinessSiteAddress))
            {
                SetCalvalorRefLink(DataManager.Instance.AllUserInfo.Data.CalvalorBusinessSiteAddress);
                SetCalvalorReferralState(1);
            }
            else
            {
                SetCalvalorReferralState(0);
            }

            _ogfSubmit.onClick.AddListener(SubmitCalvalorBusinessAddress);
            // Back returns to the link display without saving, and Change opens the entry field
            // again (state 2).
            _ogfBack.onClick.AddListener(() => SetCalvalorReferralState(1));
            _ogfChange.onClick.AddListener(() => SetCalvalorReferralState(2));
            // The copy button reuses CopyReferralLink, which checks the org id again to choose the
            // business-address link.
            _ogfCopyLink.onClick.AddListener(CopyReferralLink);
        }
    }

    private void SetCalvalorRefLink(string businessAddress)
    {
        calvalorBusinessAddress = businessAddress;
        // The address becomes the subdomain of a fixed URL, which is why
        // SubmitCalvalorBusinessAddress limits its length.
        _ogfLink.text = "https://" + calvalorBusinessAddress + ".myobnonor.com/en/cts-90/";
    }

    /// <summary>
    /// State 0 shows only the entry field and Submit. State 1 shows the link with Change and Copy.
    /// State 2 is state 0 plus a Back button. Any other value hides every control.
    /// </summary>
    private void SetCalvalorReferralState(int step)
    {
        _ogfBack.gameObject.SetActive(step == 2);
        _ogfLink.gameObject.SetActive(step == 1);
        _ogfLinkField.gameObject.SetActive(step == 0 || step == 2);
        _ogfChange.gameObject.SetActive(step == 1);
        _ogfSubmit.gameObject.SetActive(step == 0 || step == 2);
        _ogfCopyLink.gameObject.SetActive(step == 1);
    }

    private void SubmitCalvalorBusinessAddress()
    {
        var sBusinessAddress = _ogfBusinessAddress.text;

        // Accepts 1 to 50 characters. The text is not trimmed, so an address of only spaces passes
        // this check.
        if (sBusinessAddress.Length == 0 || sBusinessAddress.Length > 50) // check length is 50
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Please enter a valid Business Site Address.");
            return;
        }

        // The link, the displayed state and the cached user data change before the request is
        // sent, and the request passes no callback. The page therefore shows the new link whatever
        // the server answers.
        SetCalvalorRefLink(sBusinessAddress);
        SetCalvalorReferralState(1);
        DataManager.Instance.AllUserInfo.Data.CalvalorBusinessSiteAddress = sBusinessAddress;

        // The address goes into the query string, so it is URL-escaped there. The link shown to
        // the user uses it unescaped.
        StartCoroutine(APIUtils.POST_API_Call<GenericIntResponse>(DataManager.Instance, "Coach/UpdateOgBusinessAddress&address=" + UnityWebRequest.EscapeURL(sBusinessAddress), JsonUtility.ToJson(""), null, null, null, false, true));
    }

    private void CopyReferralLink()
    {
        // The org check is repeated here because the Calvalor form reuses this handler. It copies
        // the cached address, which is set only after an address is loaded or submitted.
        if (DataManager.Instance.AllUserInfo.Data.sOrgId.ToLower().StartsWith("calvalor"))
        {
            ClipboardHelper.CopyToClipboard("https://" + calvalorBusinessAddress + ".myobnonor.com/en/cts-90/");
        }
        else
        {
            ClipboardHelper.CopyToClipboard(DataManager.Instance.AllUserInfo.Data.CoachReferralLink);
        }

        NotificationsManager.ShowNotification(NotificationType.SUCCESS, "Your referral link has been copied to the clipboard");
    }

    private void SendReferralEmail()
    {
        // Both controls are disabled before validation so the same address cannot be sent twice.
        // Each exit path below turns them back on.
        _referralEmail.interactable = false;
        _referralEmailSend.interactable = false;

        // Trimmed before validation, so leading or trailing spaces do not fail an otherwise valid
        // address.
        var email = _referralEmail.text.Trim();

        if (!ValidationUtils.ValidateEmail(email))
        {
            _referralEmail.interactable = true;
            _referralEmailSend.interactable = true;

            NotificationsManager.ShowNotification(NotificationType.ERROR, "Please enter a valid email.");
            return;
        }

        StartCoroutine(APIUtils.POST_API_Call<GenericIntResponse>(DataManager.Instance, "Coach/SendReferralEmail&email=" + UnityWebRequest.EscapeURL(email), JsonUtility.ToJson(""), null, (response) =>
        {
            _referralEmail.interactable = true;
            _referralEmailSend.interactable = true;

            // Success is read from the response's Result string. Any other value shows the generic
            // error.
            if (response.Result == "Success")
            {
                NotificationsManager.ShowNotification(NotificationType.SUCCESS, "An email has been sent.");
            }
            else
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "Oops, something went wrong. Please try again later.");
            }
        }));
    }

    private void PAPSignOn()
    {
        // The button stays disabled until DataManager.PAPSignOn calls back.
        _papSignOn.interactable = false;

        DataManager.Instance.PAPSignOn(() =>
        {
            _papSignOn.interactable = true;
        });
    }

    private void SetupNetwork()
    {
        _tableCoachUsers.Init();
    }

    private void SetupWhatsNew()
    {
        // Started through DataManager's coroutine runner rather than on this component. The
        // articles are passed to the panel only when the callback runs.
        DataManager.Instance.RunCoroutine(APIUtils.GET_API_Call<NewsArticleData>(DataManager.Instance, "Coach/GetNewsArticles", (result) =>
        {
            _whatsNewArticles.SetupArticles(result.Data.Articles);
        }));
    }
}
