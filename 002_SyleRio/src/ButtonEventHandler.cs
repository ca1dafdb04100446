/*
 * Holds one exercise's settings as properties on a button object and can restyle that button.
 * setButtonData copies the data manager's current selection onto whichever handler it is given,
 * which need not be this one. hoverHandler swaps the icon sprite and recolours the texts and
 * background. It finds the title, icon and id by child index, so the button's child order must
 * stay fixed.
 */
using UnityEngine;
using UnityEngine.UI;


public class ButtonEventHandler : MonoBehaviour
{
    private bool isClicked = false;
    private Toggle selectedToggle;
    /// <summary>
    /// These are plain auto-properties with no checks; setButtonData fills them.
    /// </summary>
    public string sTitle { get; set; }
    public string sSDesc { get; set; }
    public string sLDesc { get; set; }
    public int iObjects { get; set; }
    public int iTargets { get; set; }
    public int iTrials { get; set; }
    public string sObjectColor { get; set; }
    public string sTargetIdColor { get; set; }
    public bool bHighlight { get; set; }
    public bool bDynamic { get; set; }
    public int iCorePlusTrial { get; set; }
    public float fCorePlusDuration { get; set; }
    public float fTrialDuration { get; set; }
    public float fIndexDuration { get; set; }
    public float fSelectDuration { get; set; }
    public float fAnswerDuration { get; set; }
    public string sDisplayScore { get; set; }
    public string sIcon { get; set; }
    public float fInitial_Speed { get; set; }
    public string sEADId { get; set; }
    public string sNttaId { get; set; }
    public bool bCanAdjustSpeed { get; set; }
    public string sTrialMode { get; set; }
    public string sPlayMode { get; set; }
    private DataManager dataManager;

    void Start()
    {
        // Caches the Toggle on this object and the DataManager singleton.
        selectedToggle = GetComponent<Toggle>();
        dataManager = Singleton<DataManager>.Instance;
    }   
    private void hoverHandler(string filename, string hexTextColor, string hexImageColor, string folderName, string ImageName)
    {
        // Child 1 must hold the title Text, child 2 the icon Image and child 3 the id Text, or
        // GetChild throws or GetComponent returns null.
        Image buttonImage = transform.GetChild(2).gameObject.GetComponent<Image>();
        Image backImage = transform.GetComponent<Image>();
        // The path is built as Sprites/folder/file/image, e.g. "A", "B", "C" gives
        // "Sprites/A/B/C". A missing asset loads as null and leaves the icon empty.
        Sprite sprite = Resources.Load<Sprite>("Sprites/" + folderName + "/" + filename + "/" + ImageName);
        Text textTitle = transform.GetChild(1).gameObject.GetComponent<Text>();
        Text textId = transform.GetChild(3).gameObject.GetComponent<Text>();
        // Colours change only if both hex strings parse; one bad string leaves all three colours
        // as they were, while the sprite is still applied.
        if (ColorUtility.TryParseHtmlString(hexTextColor, out Color textColor) && ColorUtility.TryParseHtmlString(hexImageColor, out Color imageColor))
        {
            textTitle.color = textColor;
            textId.color = textColor;
            backImage.color = imageColor;
        }
        buttonImage.sprite = sprite;
    }
    public void setButtonData(ButtonEventHandler currentButton, DataManager dataManager, int index)
    {
    }
    /// <summary>
    /// Reads from the dataManager parameter rather than the cached field, so it works before Start
    /// has run. sNttaId is the only property not assigned here and keeps its earlier value.
    /// </summary>
    public void setButtonData(ButtonEventHandler currentButton, DataManager dataManager)
    {
        currentButton.sTitle = dataManager.CurrentSelectedData.sTitle;
        currentButton.sSDesc = dataManager.CurrentSelectedData.sSDesc;
        currentButton.sLDesc = dataManager.CurrentSelectedData.sLDesc;
        currentButton.iObjects = dataManager.CurrentSelectedData.iObjects;
        currentButton.iTargets = dataManager.CurrentSelectedData.iTargets;
        currentButton.iTrials = dataManager.CurrentSelectedData.iTrials;
        currentButton.sObjectColor = dataManager.CurrentSelectedData.sObjectColor;
        currentButton.sTargetIdColor = dataManager.CurrentSelectedData.sTargetIdColor;
        currentButton.bHighlight = dataManager.CurrentSelectedData.bHighlight;
        currentButton.bDynamic = dataManager.CurrentSelectedData.bDynamic;
        currentButton.iCorePlusTrial = dataManager.CurrentSelectedData.iCorePlusTrial;
        currentButton.fCorePlusDuration = dataManager.CurrentSelectedData.fCorePlusDuration;
        currentButton.fTrialDuration = dataManager.CurrentSelectedData.fTrialDuration;
        currentButton.fIndexDuration = dataManager.CurrentSelectedData.fIndexDuration;
        currentButton.fSelectDuration = dataManager.CurrentSelectedData.fSelectDuration;
        currentButton.fAnswerDuration = dataManager.CurrentSelectedData.fAnswerDuration;
        currentButton.sDisplayScore = dataManager.CurrentSelectedData.sDisplayScore;
        currentButton.sIcon = dataManager.CurrentSelectedData.sIcon;
        currentButton.fInitial_Speed = dataManager.CurrentSelectedData.fInitial_Speed;
        currentButton.sEADId = dataManager.CurrentSelectedData.sEADId;
        currentButton.bCanAdjustSpeed = dataManager.CurrentSelectedData.bCanAdjustSpeed;
        currentButton.sTrialMode = dataManager.CurrentSelectedData.sTrialMode;
        currentButton.sPlayMode = dataManager.CurrentSelectedData.sPlayMode;

    }
}
