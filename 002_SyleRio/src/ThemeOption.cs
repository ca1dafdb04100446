/*
 * Sets up a theme button that invokes a caller's click callback, loads its icon asynchronously and
 * shows selection by switching the icon's tint.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class ThemeOption : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private Button Button;
    [SerializeField] private Image Icon;

    [SerializeField] private Color SelectedColor = new Color(1f, 1f, 1f, 1f);
    [SerializeField] private Color UnselectedColor = new Color(1f, 1f, 1f, 0.5f);
    public TargetSetting Theme { get; private set; }

    public void Init(TargetSetting theme, Action onClick)
    {
        Theme = theme;

        Button.onClick.AddListener(() => { onClick?.Invoke(); });

        // The fetch runs as a coroutine on the data manager, so the sprite is assigned later, when
        // the callback fires; with a null theme, the icon keeps its current sprite.
        if (theme != null) Singleton<DataManager>.Instance.RunCoroutine(MediaHelper.FetchAndCacheSprite(theme.MediaURL.Icon, "/Themes", "/Media/Themes", (sprite) => Icon.sprite = sprite));

        // Each option starts dimmed (alpha 0.5) until the caller selects it.
        SetSelected(false);
    }

    public void SetSelected(bool isSelected)
    {
        Icon.color = (isSelected) ? SelectedColor : UnselectedColor;
    }
}
