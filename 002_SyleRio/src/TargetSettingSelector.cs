/*
 * Builds a list of theme options from the user's target-setting choices and tracks which one is
 * selected, along with its skin and background flags. Init must be called first. It clones the
 * container's first child as a template for each theme, keyed by Instance. It can also reuse that
 * child as a "Default" entry. Clicking an option opens the popup, and the popup's submit goes
 * through UpdateThemeSelection. That method moves the selected highlight and then calls the
 * onSubmit callback. Disabling the section dims it and clears the selection.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class TargetSettingSelector : MonoBehaviour
{
    public TargetSetting SelectedTheme { get; private set; }

    public bool IsShowTargetSkin { get; private set; }

    public bool IsShowBackground { get; private set; }

    [SerializeField]
    private float _themesDisabledOpacity = 0.3f;

    [Header("Setup")]
    [SerializeField]
    private bool _isShowDefaultTarget;

    [SerializeField]
    private Transform _themesContainer;

    [SerializeField]
    private PopupTargetSetting _themesPopup;

    [Header("Setup")]
    [SerializeField]
    private CanvasGroup _themesCanvasGroup;

    /// <summary>
    /// Callback from Init. It runs after every change to the selection.
    /// </summary>
    private System.Action _onSubmit;
    /// <summary>
    /// Maps each theme's Instance to its option, plus "Default" when the default target is shown.
    /// Duplicate Instance values make Dictionary.Add throw.
    /// </summary>
    private Dictionary<string, ThemeOption> _themeOptions = new Dictionary<string, ThemeOption>();

    public void Init(System.Action onSubmit)
    {
        _onSubmit = onSubmit;
        _themesPopup.OnSubmit = UpdateThemeSelection;

        foreach (var theme in Singleton<DataManager>.Instance.AllUserInfo.Data.ExerciseTargetSettingOptions)
        {
            AddTheme(theme);
        }

        if (_isShowDefaultTarget)
        {
            // The template child itself becomes the Default option. The clones were made earlier,
            // so they copy its state before this Init.
            _themesContainer.GetChild(0).gameObject.SetActive(true);
            var themeOption = _themesContainer.GetChild(0).GetComponent<ThemeOption>();
            themeOption.Init(null, () => UpdateThemeSelection(null, false, false));
            _themeOptions.Add("Default", themeOption);
        }
        else
        {
            _themesContainer.GetChild(0).gameObject.SetActive(false);
        }
    }

    public void SelectTheme(ThemeSetting themeSetting)
    {
        if (themeSetting != null
            && !string.IsNullOrWhiteSpace(themeSetting.Instance)
            && _themeOptions.ContainsKey(themeSetting.Instance))
        {
            // A known theme is applied with the skin and background flags stored in themeSetting.
            UpdateThemeSelection(_themeOptions[themeSetting.Instance].Theme, themeSetting.IsShowTargetSkin, themeSetting.IsShowBackground);
        }
        else if (_isShowDefaultTarget)
        {
            // An unknown or missing theme falls back to the default target when one is available.
            UpdateThemeSelection(null, false, false);
        }
        else
        {
            Debug.LogWarning($"Missing theme {themeSetting?.Instance}");
        }
    }

    private void ClearSelection()
    {
        if (SelectedTheme == null)
        {
            return;
        }

        _themeOptions[SelectedTheme.Instance].SetSelected(false);
        SelectedTheme = null;
        IsShowTargetSkin = false;
        IsShowBackground = false;
        
        // With a default option present, this marks Default as selected and fires onSubmit.
        // Without one, onSubmit is not called here.
        if (_isShowDefaultTarget)
        {
            UpdateThemeSelection(null, false, false);
        }
    }

    private void AddTheme(TargetSetting theme)
    {
        var newOption = Instantiate(_themesContainer.GetChild(0).gameObject, _themesContainer).GetComponent<ThemeOption>();
        newOption.Init(theme, () =>
        {
            // Clicking the theme that is already selected opens the popup with the current flags.
            // Any other theme opens it with the popup's own defaults.
            if (SelectedTheme != null && SelectedTheme.Instance == theme.Instance)
            {
                _themesPopup.ShowPopup(theme, IsShowTargetSkin, IsShowBackground);
            }
            else
            {
                _themesPopup.ShowPopup(theme);
            }
        });

        _themeOptions.Add(theme.Instance, newOption);
    }

    private void UpdateThemeSelection(TargetSetting theme, bool isShowTargetSkin, bool isShowBackground)
    {
        if (SelectedTheme != null)
        {
            _themeOptions[SelectedTheme.Instance].SetSelected(false);
        }

        IsShowTargetSkin = isShowTargetSkin;
        IsShowBackground = isShowBackground;
        // A theme only counts as selected if it shows the skin or the background. For example,
        // submitting theme X with both flags false leaves SelectedTheme null and highlights
        // Default if it exists.
        var isValidTheme = IsShowTargetSkin || IsShowBackground;
        SelectedTheme = isValidTheme ? theme : null;

        if (isValidTheme)
        {
            _themeOptions[SelectedTheme.Instance].SetSelected(true);
            
            if (_isShowDefaultTarget)
            {
                _themeOptions["Default"].SetSelected(false);
            }
        }
        else if (_isShowDefaultTarget && SelectedTheme == null)
        {
            _themeOptions["Default"].SetSelected(true);
        }

        _onSubmit?.Invoke();
    }

    public void ToggleThemesSection(bool isActive)
    {
        if (_themesCanvasGroup == null)
        {
            Debug.LogError($"_themesCanvasGroup not assigned");
            return;
        }

        // The current enabled state is read from blocksRaycasts, so asking for the state the
        // section is already in does nothing.
        if (_themesCanvasGroup.blocksRaycasts == isActive)
        {
            return;
        }

        _themesCanvasGroup.blocksRaycasts = isActive;
        _themesCanvasGroup.alpha = isActive ? 1f : _themesDisabledOpacity;
        if (!isActive)
        {
            ClearSelection();
        }
    }
}
