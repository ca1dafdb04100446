/*
 * Drives an exercise selection screen in which each toggle in a toggle group carries a
 * ButtonEventHandler that a CurrentExerciseData is built from. Choosing a toggle restyles the
 * toggles, fills a description panel and stores the choice on the shared DataManager as
 * CurrentSelectedData. A render-mode dropdown switches between the main camera and a 3D camera.
 * RunExercise loads the training scene and falls back to the group's first child when nothing was
 * chosen. At start the canvas is scaled so one canvas unit matches one screen pixel at the
 * canvas's distance from the camera.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class UIManager : MonoBehaviour
{
    private DataManager dataManager;
    public CurrentExerciseData CurrentData{ get; set; }

    /// <summary>
    /// Filled once in Start, so toggles added later are not restyled by handleInactiveToggles.
    /// </summary>
    private Toggle[] Toggles;
    private string _sceneName;
    private string exerciseName;
    private string mode;

    [SerializeField] ToggleGroup _toggleGroup;
    [SerializeField] GameObject _descriptionPanel;
    [SerializeField] Text _optionTitleText;
    [SerializeField] Text _description;
    [SerializeField] Image _loadedImageIcon;
    [SerializeField] GameObject OptionButtonPrefab;
    [SerializeField] Dropdown RenderMode_Dropdown;
    [SerializeField] GameObject mainCamera;
    [SerializeField] Canvas ui_canvas;
    [SerializeField] GameObject Active3DCamera;

    // Start is called before the first frame update
    void Start()
    {
        dataManager = Singleton<DataManager>.Instance;
        createButtonObject();
        Toggles = GetComponentsInChildren<Toggle>();
        fit_UI_to_Camera(mainCamera.GetComponent<Camera>(), ui_canvas);
    }
    public void RenderModeDropdownValueChanged()
    {
        // Only dropdown index 2 activates the 3D camera and hides the main one; indexes 0 and 1
        // leave the main camera active.
        if(RenderMode_Dropdown.value == 0)
        {
            _sceneName = null;
            Active3DCamera.SetActive(false);
            mainCamera.SetActive(true);
        }

        if (RenderMode_Dropdown.value == 1)
        {
            _sceneName = null;
            Active3DCamera.SetActive(false);
            mainCamera.SetActive(true);
        }

        if (RenderMode_Dropdown.value == 2)
        {
            _sceneName = null;
            Active3DCamera.SetActive(true);
            mainCamera.SetActive(false);
        }
    }
    public void ToggleValueChanged()
    {
        _descriptionPanel.SetActive(true);
        GetActiveToggle(_toggleGroup, _loadedImageIcon, _optionTitleText, _description);
    }

    Toggle GetActiveToggle(ToggleGroup group, Image loadedIcon, Text titleText, Text description)
    {
        Toggle toggle = null;

        // Get Active Toggles and update the UI and CurrentData accordingly
        handleInactiveToggles(group, titleText);
        // Stops at the first active toggle; if none is on, the method returns null after only the
        // reset above.
        foreach (Toggle t in group.ActiveToggles())
        {
            var x = t.GetComponent<ButtonEventHandler>();
            CurrentData = new CurrentExerciseData(x);
            description.text = CurrentData.sSDesc;

            // Child indexes follow the toggle prefab layout: child 1 is the header text, child 2
            // the icon image and child 3 the description text.
            var img_text = t.transform.GetChild(2).gameObject.GetComponent<Image>();
            // The same sIcon name is looked up in the Normal and Clicked folders; the clicked
            // sprite goes on the toggle and the normal one on the description panel's icon.
            Sprite normalIcon = Resources.Load<Sprite>("Sprites/LoadedIcons/Normal/" + CurrentData.sIcon); ;
            Sprite clickedIcon = Resources.Load<Sprite>("Sprites/LoadedIcons/Clicked/" + CurrentData.sIcon); ;


            var text_header = t.transform.GetChild(1).gameObject.GetComponent<Text>();
            var text_description = t.transform.GetChild(3).gameObject.GetComponent<Text>();


            dataManager.CurrentSelectedData = CurrentData;

            Color bluecolor;

            if (ColorUtility.TryParseHtmlString("#313339", out bluecolor))
            {
                text_header.color = bluecolor;
                text_description.color = bluecolor;
            }
            titleText.text = CurrentData.sTitle.ToUpper();
            img_text.sprite = clickedIcon;
            loadedIcon.sprite = normalIcon;
            toggle = t;
            break;

        }

        return toggle;

    }

    void handleInactiveToggles(ToggleGroup group, Text titleText)
    {
        for (int i = 0; i < Toggles.Length; i++)
        {
            if (!Toggles[i].isOn)
            {
                Image image_text = Toggles[i].transform.GetChild(2).gameObject.GetComponent<Image>();
                // Reloads the Normal sprite by the current sprite's name, so a toggle showing its
                // clicked icon returns to the normal one only when both sprites share a name.
                Sprite normalIcon = Resources.Load<Sprite>("Sprites/LoadedIcons/Normal/" + Toggles[i].transform.GetChild(2).gameObject.GetComponent<Image>().sprite.name);
                var text_header = Toggles[i].transform.GetChild(1).gameObject.GetComponent<Text>();
                var text_description = Toggles[i].transform.GetChild(3).gameObject.GetComponent<Text>();

                Color graycolor;
                if (ColorUtility.TryParseHtmlString("#7C7C7D", out graycolor))
                {
                    text_header.color = graycolor;
                    text_description.color = graycolor;
                }
                image_text.sprite = normalIcon;
            }
        }
    }

    // Close Button at the bottom
    public void CloseDescription()
    {
        if (_toggleGroup.AnyTogglesOn())
        {
            _toggleGroup.SetAllTogglesOff();
        }
        _descriptionPanel.SetActive(false);
    }

    public void HiddenButton()
    {
        SceneManager.LoadScene("DeveloperCustomizeScene");
    }

    void createButtonObject()
    {
       
    }

    public void RunExercise()
    {
        // Without a selection, the first child of the toggle group becomes the default exercise
        // and is also stored on the DataManager.
        if(CurrentData == null)
        {
            CurrentData = new CurrentExerciseData(_toggleGroup.transform.GetChild(0).GetComponent<ButtonEventHandler>());
            dataManager.CurrentSelectedData = CurrentData;
        }
        if (_sceneName == "StereoCopicTrainingScene 1")
        {
            SceneManager.LoadScene("StereoCopicTrainingScene 1");
        }
        else
        {
            // Any other case loads the scene at build index 3.
            SceneManager.LoadScene(3);
        }


    }

    public void fit_UI_to_Camera(Camera mainCamera, Canvas canvas)
    {
        // The distance is used only for perspective cameras; orthographic height does not depend
        // on it.
        float distance = Vector3.Distance(mainCamera.transform.position, canvas.transform.position); // Distance from Camera to Canvas

        float ScreenHeight; // Total height of Screen (px) at given distance(m)

        if (mainCamera.orthographic)
        {
            ScreenHeight = mainCamera.orthographicSize * 2f;
        }
        else
        {
            ScreenHeight = 2f * distance * Mathf.Tan(mainCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        }
        // Example: a perspective camera with a 60° field of view, a canvas 10 units away and a
        // 1080-pixel-high screen give ScreenHeight = 2 × 10 × tan(30°) ≈ 11.55 and unitsPerPixel ≈
        // 0.0107, while an orthographic size of 5 gives 10 / 1080 ≈ 0.0093. The z scale is then
        // set to 0.
        float unitsPerPixel = ScreenHeight / Screen.height; // Multiplier for scale


        //Changing transform values
        canvas.GetComponent<RectTransform>().localScale = new Vector3(unitsPerPixel, unitsPerPixel, 0);

    }
}
