/*
 * Builds the help panel from JSON. SetSquares parses the JSON into HelpSquaresData and removes
 * earlier squares. For each square that passes the role and payment-type filters, it clones the
 * container's first child as a template and fills in the icon, the label and a button that opens
 * the square's URL. Finally the support button is wired either to a mail link or to the support
 * form popup.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

[Serializable]
public class HelpSquaresData
{
    /// <summary>
    /// When this is null, empty or whitespace, the support button opens the popup form instead.
    /// </summary>
    public string email;
    public HelpSquareData[] squares;
}
[Serializable]
public class HelpSquareData
{
    /// <summary>
    /// Matched case-insensitively by GetIcon; unknown names give the book sprite.
    /// </summary>
    public string icon;
    public string url;
    public string name;
    /// <summary>
    /// When set, the square appears only if this equals the helpRole passed to SetSquares.
    /// </summary>
    public string role;
    /// <summary>
    /// When set, the square appears only if this equals the payment type of the full license held
    /// by DataManager.
    /// </summary>
    public string orgPaymentType;
}
public class HelpSquares : MonoBehaviour
{
    [Header("Setup")]
    public PopupSupportForm PopupSupportForm;
    public Button SupportButton;
    public Transform ContentParent;

    [Header("Sprites")]
    public Sprite UserSprite;
    public Sprite EmailSprite;
    public Sprite WebsiteSprite;
    public Sprite BullhornSprite;
    public Sprite BookSprite;

    void Start()
    {
    }

    public void SetSquares(string json, string helpRole)
    {
        HelpSquaresData HelpInfo;
        try
        {
            // A parse failure is logged with the raw JSON and returns before anything is cleared,
            // so the current squares stay.
            HelpInfo = JsonUtility.FromJson<HelpSquaresData>(json);
        }
        catch (Exception ex)
        {
            Debug.LogError("Error parsing help squares: " + ex.Message + " -- " + json);
            return;
        }
        //Clear Old Squares
        for (int i = 1; i < ContentParent.childCount; i++)
        {
            // Index 0 is the template and is kept. Destroy is deferred to the end of the frame, so
            // childCount does not shrink while this loop runs.
            UnityEngine.Object.Destroy(ContentParent.GetChild(i).gameObject);
        }

        //Disable the empty one
        (ContentParent.GetChild(0)).gameObject.SetActive(false);

        foreach (HelpSquareData square in HelpInfo.squares)
        {
            //check for special cases if role or payment type is specified 
            //role - if an organization is owned by a partner
            if (square.role != null && square.role != helpRole)
            {
                continue;
            }
            if (square.orgPaymentType != null)
            {
                //orgPaymentType
                //online org is the default as its not sent usually 
                if (square.orgPaymentType != Singleton<DataManager>.Instance?.Licenses?.Full?.PaymentType)
                {
                    // If DataManager, its licenses or the full license is missing, the comparison
                    // is against null, so any square that names a payment type is skipped.
                    continue;
                }
            }

            //Generate new square for each
            Transform newFAQSquare = (Instantiate(ContentParent.GetChild(0).gameObject, ContentParent)).transform;
            newFAQSquare.Find("Icon").GetComponent<Image>().sprite = GetIcon(square.icon);
            newFAQSquare.Find("Text").GetComponent<TextMeshProUGUI>().text = square.name;

            //Recreate the button, keeping its transition
            GameObject buttonObject = newFAQSquare.Find("Button").gameObject;
            // The cloned Button is replaced so that no listeners copied from the template,
            // including persistent ones that RemoveAllListeners would not clear, come along. Only
            // the transition setting carries over.
            Selectable.Transition transition = buttonObject.GetComponent<Button>().transition;
            // Selectable disallows multiple components on one object, so the old Button must be
            // gone immediately, not at the end of the frame, before AddComponent.
            DestroyImmediate(buttonObject.GetComponent<Button>());
            Button newButton = buttonObject.AddComponent(typeof(Button)) as Button;
            newButton.transition = transition;
            newButton.onClick.RemoveAllListeners();
            // The listener captures this string, so each square opens its own URL.
            string url = square.url;
            newButton.onClick.AddListener(() => { OpenURL.OpenStatic(url); });

            //Enable
            newFAQSquare.gameObject.SetActive(true);
        }

        //Handling of support button:
        HandleSupportButton(HelpInfo.email);
    }

    void HandleSupportButton(string email)
    {
        // A null, empty or whitespace email selects the popup; otherwise the button opens a mailto
        // link built from the address.
        if (string.IsNullOrWhiteSpace(email))
        {
            SupportButton.onClick.AddListener(()=> { PopupSupportForm.ShowPopup(); } );
        } else
        {
            SupportButton.onClick.AddListener(() => { OpenURL.OpenStatic("mailto:" + email); });
        }
    }

    /// <summary>
    /// Gets the sprite for a square based on the string given
    /// </summary>
    /// <param name="icon"></param>
    /// <returns></returns>
    Sprite GetIcon(string icon)
    {
        // "book" and any unrecognised name fall through to BookSprite, e.g. "Video" gives the book
        // icon.
        switch (icon.ToLower())
        {
            case "user":
                return UserSprite;
            case "email":
                return EmailSprite;
            case "bullhorn":
                return BullhornSprite;
            case "website":
                return WebsiteSprite;
            case "book":
            default:
                return BookSprite;
        }
    }
}
