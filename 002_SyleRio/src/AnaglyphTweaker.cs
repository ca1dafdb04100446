/*
 * Runs the settings screen for the anaglyph effect. On Start it fills the preset dropdown from the
 * render-camera component's shader list, sets the colour and wall sliders from the current
 * material values, and wires the Cancel, Apply and Restore buttons. The slider and dropdown
 * handlers write straight to the shared materials or switch the shader, so every change shows live
 * before anything is saved. Apply sends the chosen preset's label to the server and, on success,
 * stores it in the user data and loads the dashboard scene. Cancel asks for confirmation and then
 * loads the dashboard without saving.
 */
using UnityEngine;
using UnityEngine.UI;

public class AnaglyphTweaker : MonoBehaviour
{
    [Header("Presets")]
    [SerializeField] private SwitchRenderCamera switchRenderCamera;

    /// <summary>
    /// When set, a "None" entry takes index 0 and every shader moves up one index;
    /// OnAnaglyphTypeChanged removes that offset again.
    /// </summary>
    [SerializeField] private bool _addNoneOption;

    [Header("Dropdown")]
    [SerializeField] private Dropdown    _presetDropdown;

    [Header("Buttons")]
    [SerializeField] protected Button _cancelBtn;
    [SerializeField] protected Button _applyBtn;
    [SerializeField] protected Button _restoreDefault;

    [Header("Sliders")]
    [SerializeField] private Slider      _redSlider;
    [SerializeField] private Slider      _greenSlider;
    [SerializeField] private Slider      _blueSlider;
    [SerializeField] private Slider      _wallsSlider;

    [Header("Popup")]
    [SerializeField] private PopupConfirm _popupConfirm;
    [SerializeField] private GameObject   _blackFade;
    [SerializeField] private GameObject   _overlay;
    [Header("Exercise")]
    [SerializeField] private GameObject _exercise;

    // Start is called before the first frame update
    private void Start()
    {
        if (_overlay != null)
        {
            _overlay.SetActive(true);
        }

        // get shaders and add them to dropdown options
        var options = new System.Collections.Generic.List<Dropdown.OptionData>();
        if (_addNoneOption)
        {
            options.Add(new Dropdown.OptionData("None"));
        }
        foreach (var shader in switchRenderCamera.AnaglyphShaders)
        {
            // Only the part after the last '/' is shown, e.g. a shader named "A/B/C" is listed as
            // "C"; the saved preset is this label, not the full shader name.
            string[] name = shader.name.Split('/');
            string nameToDisplay = name[name.Length - 1];
            options.Add(new Dropdown.OptionData(nameToDisplay));
        }

        _presetDropdown.options = options;
        // The listener is registered before SelectUserSettings sets the saved index, so that
        // deferred selection goes through OnAnaglyphTypeChanged.
        _presetDropdown.onValueChanged.AddListener(OnAnaglyphTypeChanged);

        // set slider values according to current settings;
        if (_redSlider != null)
        { 
            // Material channels run 0–1 while the sliders run 0–255, e.g. a red of 0.5 shows as
            // 127.5.
            _redSlider.value = switchRenderCamera.TargetMaterial.color.r * 255f;
        }
        if (_greenSlider != null)
        {
            _greenSlider.value = switchRenderCamera.TargetMaterial.color.g * 255f;
        }
        if (_blueSlider != null)
        {
            _blueSlider.value = switchRenderCamera.TargetMaterial.color.b * 255f;
        }

        // Only the brightness of the wall rim colour is exposed, scaled to 0–100; hue and
        // saturation are read here only to split the colour, and OnWallChanged keeps them.
        Color.RGBToHSV(switchRenderCamera.WallMaterial.GetColor("_RimColour"), out float h, out float s, out float v);
        
        if (_wallsSlider != null)
        {
            _wallsSlider.value = v * 100f;
        }

        if (_cancelBtn != null)
        {
            _cancelBtn.onClick.AddListener(CancelSetting);
        }

        if (_applyBtn != null)
        {
            _applyBtn.onClick.AddListener(ApplySettings);
        }

        if (_restoreDefault != null)
        {
            _restoreDefault.onClick.AddListener(RestoreDefaultSettings);
        }
        if(_exercise != null)
        {
            _exercise.SetActive(true);
        }

        if(_blackFade != null)
        { 
            _blackFade.SetActive(false);
        }

        // FindIndex gives -1 when no label equals the saved preset, and SelectUserSettings turns
        // that into 0.
        var index=_presetDropdown.options.FindIndex(a => a.text == DataManager.Instance.AllUserInfo.Data.AnaglyphPreset);

        StartCoroutine(SelectUserSettings(index));
        
    }

    public System.Collections.IEnumerator SelectUserSettings(int index)
    {
        // to force ui update
        yield return 0;

        // An out-of-range index, including -1 from a failed lookup, falls back to the first entry,
        // which is "None" when that option is on.
        if (index < 0 || index >= _presetDropdown.options.Count)
        {
            index = 0;
        }
        
        // Unity's Dropdown raises onValueChanged only when the value actually changes, so picking
        // the index already shown does not call OnAnaglyphTypeChanged.
        _presetDropdown.value = index;
    }

    public void OnAnaglyphTypeChanged(int index)
    {
        // With the "None" option, index 0 turns the effect off and the shaders start at index 1.
        if (_addNoneOption && index == 0)
        {
            // Only the main camera's AnaglyphEffect component is switched off; the shader choice
            // on switchRenderCamera is left as it was.
            Camera.main.GetComponent<AnaglyphEffect>().enabled = false;
        }
        else
        {
            // Example: with "None" enabled, dropdown index 2 selects shader 1; without it, index 2
            // selects shader 2.
            switchRenderCamera.ChangeAnaglyphMode(_addNoneOption ? index - 1 : index);
        }
    }

    public void OnRedChanged(float value)
    {
        // Color is a value type, so the copy must be changed and assigned back for the material to
        // see the new channel; the green and blue handlers follow the same pattern.
        var color = switchRenderCamera.TargetMaterial.color;
        color.r = value / 255f;
        switchRenderCamera.TargetMaterial.color = color;
    }

    public void OnGreenChanged(float value)
    {
        var color = switchRenderCamera.TargetMaterial.color;
        color.g = value / 255f;
        switchRenderCamera.TargetMaterial.color = color;
    }

    public void OnBlueChanged(float value)
    {
        var color = switchRenderCamera.TargetMaterial.color;
        color.b = value / 255f;
        switchRenderCamera.TargetMaterial.color = color;
    }

    public void OnWallChanged(float value)
    {
        Color.RGBToHSV(switchRenderCamera.WallMaterial.GetColor("_RimColour"), out float h, out float s, out float v);

        // Example: a slider value of 50 gives brightness 0.5 with the rim's current hue and
        // saturation.
        var newColor = Color.HSVToRGB(h, s, value/100);
        
        switchRenderCamera.WallMaterial.SetColor("_RimColour", newColor);
    }

    private void CancelSetting()
    {
        var cancelMessage = "Are you sure you want to cancel? Your settings revert back to how they were before.";

        _popupConfirm.ShowPopup(cancelMessage, WarningColor.Yellow, "YES", "No", false, true);
        // Clearing old listeners first stops repeated Cancel clicks from stacking several
        // ReturnToDashboard handlers on the shared popup.
        _popupConfirm.OnContinue.RemoveAllListeners();
        _popupConfirm.OnContinue.AddListener(() => { 
            ReturnToDashboard(); 
        });
    }

    private void ApplySettings()
    { 
        // The label is what gets saved and what Start later matches against the dropdown options.
        string selectedPreset = _presetDropdown.options[_presetDropdown.value].text;
        StartCoroutine(DataEditManager.Instance.EditUserAnaglyphPreset(selectedPreset, result =>
        {
            // Any result other than the exact string "Success" shows the returned message for 8
            // seconds and leaves this screen open with nothing stored locally.
            if (result.Result == "Success") 
            {                
                DataManager.Instance.AllUserInfo.Data.AnaglyphPreset = selectedPreset;
                ReturnToDashboard();
                return;
            }
            NotificationsManager.ShowNotification(NotificationType.ERROR, result.Message, 8f);
        }));
    }

    private void RestoreDefaultSettings()
    {
        // Goes back to index 0, which is "None" or the first shader; the sliders are not reset and
        // nothing is saved until Apply.
        _presetDropdown.value = 0;
    }

    private void ReturnToDashboard()
    {
        // Time.timeScale is global and survives scene loads, so it is restored to normal speed
        // before leaving.
        Time.timeScale = 1;
        UnityEngine.SceneManagement.SceneManager.LoadScene("EndUserDashBoardScene");
    }
}
