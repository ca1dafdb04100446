using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// This class handles the popup to switch between different training themes (using the "Inherited Class" method)
/// </summary>
public class PopupTargetSetting : PopupManager
{
	/// <summary>
	/// Applied only when both the target and the background are shown, to space the two previews
	/// apart.
	/// </summary>
	[SerializeField] private int _targetLeftPadding = 40;
	[SerializeField] private int _backgroundRightPadding = 40;

	[Header("Setup")]
	[SerializeField] private TMPro.TMP_Text _headerText              = null;

	[Header("Target")]
	[SerializeField] private VerticalLayoutGroup _targetLayout       = null;
	[SerializeField] private ToggleSwitch _targetSwitch              = null;
	[SerializeField] private Image _targetPreview                    = null;

	/// <summary>
	/// This header marks the background fields.
	/// </summary>
	[Header("Target")]
	[SerializeField] private VerticalLayoutGroup _backgroundLayout   = null;
	[SerializeField] private ToggleSwitch _backgroundSwitch          = null;
	[SerializeField] private Image _backgroundPreview                = null;

	private TargetSetting _theme = null;

	public Action<TargetSetting, bool, bool> OnSubmit { get; set; }

	/// <summary>
	/// Shows the target theme popup
	/// </summary>
	/// <param name="theme">The target theme to show</param>
	/// <param name="isTargetSelected">True if the target is enabled</param>
	/// <param name="isBackgroundSelected">True if the background is enabled</param>
	public void ShowPopup(TargetSetting theme, bool isTargetSelected = true, bool isBackgroundSelected = true)
	{
		// Show everything first to fit the popup to content properly when displaying next line
		base.ShowPopup();

		_theme = theme;
		_headerText.text = _theme.sTitle.GetCurrentLangText() + " Theme";

		// Set background toggle
		_backgroundSwitch.SetValue(true);

		// Set target toggle
		bool isTargetShown = !string.IsNullOrWhiteSpace(_theme.sIcon) && !string.IsNullOrWhiteSpace(_theme.MediaURL.Icon);
		// A theme without an icon always reports its target as off, whatever was passed in.
		_targetSwitch.SetValue(isTargetShown && isTargetSelected);
		_targetLayout.gameObject.SetActive(isTargetShown);
		// The preview stays hidden until the download finishes, so a stale sprite from an earlier
		// theme never shows.
		_targetPreview.gameObject.SetActive(false);
		if (isTargetShown)
		{
			StartCoroutine(MediaHelper.FetchAndCacheSprite(_theme.sIcon, "/Themes", "/Media/Themes", (Sprite sprite) =>
			{
				_targetPreview.sprite = sprite;
				_targetPreview.gameObject.SetActive(true);
			}));
		}

		// Set background toggle
		bool isBackgroundShown = !string.IsNullOrWhiteSpace(_theme.BackgroundURL.Url) && !string.IsNullOrWhiteSpace(_theme.MediaURL.BackgroundPreview);
		_backgroundSwitch.SetValue(isBackgroundShown && isBackgroundSelected);
		_backgroundLayout.gameObject.SetActive(isBackgroundShown);
		// Black is a placeholder until the preview loads; white then shows the sprite with no
		// tint.
		_backgroundPreview.color = Color.black;
		if (isBackgroundShown)
		{
			StartCoroutine(MediaHelper.FetchAndCacheSprite(_theme.MediaURL.BackgroundPreview, "/Themes", "/Media/Themes", (Sprite sprite) =>
			{
				_backgroundPreview.sprite = sprite;
				_backgroundPreview.color = Color.white;
			}));
		}

		// Add padding to target for spacing in between both scenes
		_targetLayout.padding.left = (isTargetShown && isBackgroundShown) ? _targetLeftPadding : 0;

		// Add padding to background for spacing in between both scenes
		_backgroundLayout.padding.right = (isTargetShown && isBackgroundShown) ? _backgroundRightPadding : 0;
	}

	public override void Submit()
	{
		// Hidden switches count as off, so an unavailable target or background is never submitted
		// as selected.
		OnSubmit?.Invoke(_theme, _targetSwitch.gameObject.activeInHierarchy && _targetSwitch.IsOn, _backgroundSwitch.gameObject.activeInHierarchy && _backgroundSwitch.IsOn);
		HidePopup();
	}
}
