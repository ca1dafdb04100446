/*
 * Collects a support inquiry from the user and posts it as JSON to the contact form endpoint.
 * Start pre-fills name and email from the cached user info and builds both dropdowns, wiring their
 * change events to show the sales section and the quantity field. Submit first runs
 * HasInputErrors, which outlines each failing field and fills the error label; only when that
 * passes is SupportFormData built and sent. ResetFields clears the outlines, selections and
 * free-text fields but leaves the pre-filled name and email as they are.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// This class handles the support form popup (using the "Inherited Class" method)
/// </summary>
public class PopupSupportForm : PopupManager
{
    /// <summary>
    /// Payload serialized by JsonUtility in Submit; the Serializable attribute is what lets
    /// JsonUtility write its public fields, and the field names become the JSON keys.
    /// </summary>
    [System.Serializable]
    private class SupportFormData
    {
        public string FirstName;
        public string LastName;
        public string Email;
        public string Type;
        public string Description;
        /// <summary>
        /// PlatformId and OS carry the numeric codes returned by GetPlatformId and GetOS rather
        /// than text.
        /// </summary>
        public int PlatformId;
        public int OS;
        /// <summary>
        /// PurchaseOption and Quantity are sent as empty strings unless their controls were active
        /// in the hierarchy when the form was submitted.
        /// </summary>
        public string PurchaseOption;
        public string Quantity;
    }

    [SerializeField] private TMP_InputField _firstName = null;
    [SerializeField] private TMP_InputField _lastName = null;
    [SerializeField] private TMP_InputField _email = null;
    [SerializeField] private TMP_Dropdown _inquiry = null;
    [SerializeField] private TMP_Dropdown _purchase = null;
    [SerializeField] private TMP_InputField _quantity = null;
    [SerializeField] private TMP_InputField _comment = null;
    [SerializeField] private GameObject _salesSection = null;
    [SerializeField] private TMP_Text _error = null;

    // Inquiry options - Key is the API value, Value is the UI text to display
    private List<KeyValuePair<string, string>> _inquiryOptions = null;
    /// <summary>
    /// Same key/value layout as the inquiry options; the dropdown index is used directly as an
    /// index into this list, so its order must match what FillOptions added.
    /// </summary>
    private List<KeyValuePair<string, string>> _purchaseOptions = null;

    public override void Start()
    {
        // Base setup runs first, then the fields are pre-filled; since Start runs once per
        // component, the dropdown listeners added below are registered only once.
        base.Start();

        // Pre-populate fields
        UserInfo userInfo = Singleton<DataManager>.Instance.AllUserInfo.Data;
        _firstName.text = userInfo.sFirstName;
        _lastName.text  = userInfo.sLastName;
        _email.text     = userInfo.sEmail;

        SetupTypeDropdown();
        SetupPurchaseDropdown();
    }

    public override void Submit()
    {
        // HasInputErrors has already set the outlines and error text, so this early exit only
        // calls PostSubmit, as every path that keeps the popup open does.
        if (HasInputErrors())
        {
            PostSubmit();
            return;
        }

        // Indexing _inquiryOptions with _inquiry.value is only reached after HasInputErrors has
        // confirmed the value is 0 or more.
        SupportFormData submitData = new SupportFormData
        {
            FirstName       = _firstName.text.Trim(),
            LastName        = _lastName.text.Trim(),
            Email           = _email.text.Trim(),
            Type            = _inquiryOptions[_inquiry.value].Key,
            Description     = _comment.text.Trim(),
            PlatformId      = GetPlatformId(),
            OS              = GetOS(),
            PurchaseOption  = (_purchase.gameObject.activeInHierarchy) ? _purchaseOptions[_purchase.value].Key : "",
            Quantity        = (_quantity.gameObject.activeInHierarchy) ? _quantity.text.Trim() : ""
        };

        // Runs through DataManager's coroutine runner and posts the JSON body; the callbacks split
        // the outcome into a Success result, any other result, and a failed request.
        Singleton<DataManager>.Instance.RunCoroutine(APIUtils.POST_API_Call<GenericResponse>(Singleton<DataManager>.Instance, "Account/SubmitContactForm", JsonUtility.ToJson(submitData), null,
            (GenericResponse response) =>
            {
                // Only the exact string "Success" counts; any other result shows the error and
                // keeps the popup open.
                if (response.Result == "Success")
                {
                    NotificationsManager.ShowNotification(NotificationType.SUCCESS, "Your inquiry has been submitted.");
                    HidePopup();
                }
                else
                {
                    NotificationsManager.ShowNotification(NotificationType.ERROR, "Oops, something went wrong. Please try again later.");
                    PostSubmit();
                }
            },
            (UnityWebRequest request) =>
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "Oops, something went wrong. Please try again later.");
                PostSubmit();
            }, false, false));
    }

    /// <summary>
    /// Reset the input fields back to their default states
    /// </summary>
    public override void ResetFields()
    {
        // Outlines are reset on every input, including the purchase and quantity controls even
        // when the sales section is hidden.
        _firstName.GetComponent<InputErrorOutline>().ChangeToDefault();
        _lastName.GetComponent<InputErrorOutline>().ChangeToDefault();
        _email.GetComponent<InputErrorOutline>().ChangeToDefault();
        _inquiry.GetComponent<InputErrorOutline>().ChangeToDefault();
        _purchase.GetComponent<InputErrorOutline>().ChangeToDefault();
        _quantity.GetComponent<InputErrorOutline>().ChangeToDefault();
        _comment.GetComponent<InputErrorOutline>().ChangeToDefault();
        // -1 is the unselected state that HasInputErrors rejects and that both dropdown listeners
        // check for before indexing their option lists.
        _inquiry.value = -1;
        _purchase.value = -1;
        _quantity.text = "";
        _comment.text = "";
        _error.text = "";
    }

    /// <summary>
    /// Validates all fields, highlights all incorrect/empty fields, and sets the error text field
    /// </summary>
    /// <returns>True if one or more fields failed to validate, otherwise false</returns>
    private bool HasInputErrors()
    {
        // Each failing check overwrites error, so its text is only shown when exactly one check
        // failed.
        string error = "";
        _error.text = "";

        // Check for empty/invalid fields
        int fieldErrorCount = 0;
        if (string.IsNullOrWhiteSpace(_firstName.text))
        {
            fieldErrorCount++;
            error = "Please enter your first name.";
            _firstName.GetComponent<InputErrorOutline>().ChangeToError();
        }
        if (string.IsNullOrWhiteSpace(_lastName.text))
        {
            fieldErrorCount++;
            error = "Please enter your last name.";
            _lastName.GetComponent<InputErrorOutline>().ChangeToError();
        }
        // Unlike the name checks, the email goes through ValidationUtils, so an empty value is
        // judged by that validator.
        if (!ValidationUtils.ValidateEmail(_email.text))
        {
            fieldErrorCount++;
            error = "Please enter a valid email.";
            _email.GetComponent<InputErrorOutline>().ChangeToError();
        }
        // When no inquiry is chosen the sales and comment checks are skipped, so at most the four
        // checks up to here can count.
        if (_inquiry.value < 0)
        {
            fieldErrorCount++;
            error = "Please select an inquiry.";
            _inquiry.GetComponent<InputErrorOutline>().ChangeToError();
        }
        else
        {
            // Check for sales validation
            if (_purchase.gameObject.activeInHierarchy)
            {
                // Purchase is only validated while its dropdown is active in the hierarchy, the
                // same condition Submit uses when reading PurchaseOption.
                if (_purchase.value < 0)
                {
                    fieldErrorCount++;
                    error = "Please specify what you would like to purchase.";
                    _purchase.GetComponent<InputErrorOutline>().ChangeToError();
                }
                else
                {
                    // Check for quantity validation
                    if (_quantity.gameObject.activeInHierarchy)
                    {
                        // A failed parse leaves quantity at 0, so "abc", "0" and "-3" all fail
                        // while "5" passes.
                        int.TryParse(_quantity.text, out int quantity);
                        if (quantity <= 0)
                        {
                            fieldErrorCount++;
                            error = "Please enter a valid quantity.";
                            _quantity.GetComponent<InputErrorOutline>().ChangeToError();
                        }
                    }
                    // Check for comment validation
                    else if (string.IsNullOrWhiteSpace(_comment.text) && !_quantity.gameObject.activeInHierarchy)
                    {
                        // With a purchase chosen but no quantity field shown, a comment becomes
                        // the required detail instead.
                        fieldErrorCount++;
                        error = "Please leave a comment about your inquiry.";
                        _comment.GetComponent<InputErrorOutline>().ChangeToError();
                    }
                }
            }
            // Check for input for non-sales inquiry
            else if (string.IsNullOrWhiteSpace(_comment.text))
            {
                // Non-sales inquiries always require a comment.
                fieldErrorCount++;
                error = "Please leave a comment about your inquiry.";
                _comment.GetComponent<InputErrorOutline>().ChangeToError();
            }
        }

        if (fieldErrorCount > 0)
        {
            // Example: an empty first name plus an invalid email give a count of 2, so the generic
            // message replaces the last specific one; a lone empty last name shows "Please enter
            // your last name.".
            _error.text = (fieldErrorCount == 1) ? error : "Please fill in the required fields.";
            return true;
        }
        return false;
    }

    /// <summary>
    /// Handles setting up the inquiry dropdown
    /// </summary>
    private void SetupTypeDropdown()
    {
        // Keys are sent to the API and values are shown in the UI; in this list they are
        // identical.
        _inquiryOptions = new List<KeyValuePair<string, string>>()
        {
            new KeyValuePair<string, string>("Feature Request", "Feature Request"),
            new KeyValuePair<string, string>("Bug", "Bug"),
            new KeyValuePair<string, string>("General Question", "General Question"),
            new KeyValuePair<string, string>("Sales", "Sales"),
            new KeyValuePair<string, string>("Comment", "Comment")
        };
        _inquiry.FillOptions(_inquiryOptions);

        // Showing or hiding the sales section when a new selection is made
        _inquiry.onValueChanged.AddListener((int value) =>
        {
            // value >= 0 guards the -1 unselected state before indexing; the scroll size is
            // refreshed because showing or hiding the section changes the popup's content height.
            _salesSection.SetActive(value >= 0 && _inquiryOptions[value].Key == "Sales");
            _popupScrollScaler.RefreshPopupScrollSize();
        });
    }

    private void SetupPurchaseDropdown()
    {
        _purchaseOptions = new List<KeyValuePair<string, string>>()
        {
            new KeyValuePair<string, string>("Glasses", "Glasses"),
            new KeyValuePair<string, string>("1-month remote licenses", "1-month remote licenses"),
            new KeyValuePair<string, string>("Upgrade Plan", "Upgrade Plan"),
            new KeyValuePair<string, string>("Other", "Other (see comments)")
        };
        _purchase.FillOptions(_purchaseOptions);

        // Showing or hiding the quantity field when a new selection is made
        _purchase.onValueChanged.AddListener((int value) =>
        {
            // Toggles the quantity field's parent so the whole row appears only for the first two
            // purchase options; picking "Upgrade Plan" hides it, which also drops quantity from
            // validation and from the payload.
            _quantity.transform.parent.gameObject.SetActive(value >= 0 && 
                (_purchaseOptions[value].Key == "Glasses" || _purchaseOptions[value].Key == "1-month remote licenses"));
            _popupScrollScaler.RefreshPopupScrollSize();
        });
    }

    /// <summary>
    /// Gets the current platform ID based off the current runtime platform
    /// </summary>
    /// <returns>100000001 when running in WebGL, otherwise 100000000</returns>
    private int GetPlatformId()
    {
        // Only the WebGL player gets the second code; every other runtime platform shares the
        // first.
        if (Application.platform != RuntimePlatform.WebGLPlayer)
            return 100000000;
        return 100000001;
    }

    /// <summary>
    /// Gets the current operating system based off the reported system info
    /// </summary>
    /// <returns>100000000 if not found, otherwise a matching ID</returns>
    private int GetOS()
    {
        // Lower-casing makes the matches case-insensitive, and the checks run in order so the
        // first match wins; a string matching none returns the default code.
        string lowerSystemInfo = SystemInfo.operatingSystem.ToLower();
        if (lowerSystemInfo.Contains("mac"))
            return 100000001;
        if (lowerSystemInfo.Contains("iphone") || lowerSystemInfo.Contains("ipad"))
            return 100000002;
        if (lowerSystemInfo.Contains("android"))
            return 100000003;
        return 100000000;
    }
}
